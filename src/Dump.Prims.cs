using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TelneRex
{
    internal static partial class Dump
    {
        /// <summary>
        /// The object's plain-valued instance fields as a JSON object: every field, public or
        /// not, declared on its type or a base below Component, whose type is a number, bool,
        /// enum or string and whose name passes the filter. A null object gives "{}".
        /// </summary>
        internal static string Prims(object o, Func<string, bool> filter)
        {
            if (o == null) return "{}";
            var j = new StringBuilder("{");
            bool first = true;
            var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The walk stops at Component, so the engine's own base fields are left out.
            for (var t = o.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(flags))
                {
                    var ft = f.FieldType;
                    if (!(ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) || !filter(f.Name)) continue;
                    var v = f.GetValue(o);
                    string text;
                    // Enums are checked first, because their type code is that of the number
                    // underneath. Primitives that are not numbers (char, pointers) are left out.
                    if (ft.IsEnum || ft == typeof(string)) text = Q(v != null ? v.ToString() : null);
                    else if (ft == typeof(bool)) text = (bool)v ? "true" : "false";
                    else if (Type.GetTypeCode(ft) >= TypeCode.SByte && Type.GetTypeCode(ft) <= TypeCode.Double) text = N(Convert.ToSingle(v, CultureInfo.InvariantCulture));
                    else continue;
                    if (!first) j.Append(',');
                    first = false;
                    j.Append(Q(f.Name)).Append(':').Append(text);
                }
            }
            return j.Append('}').ToString();
        }
    }
}
