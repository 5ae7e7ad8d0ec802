/*
 * Turns JSON text into plain .NET objects by recursive descent, then reads typed values out of the
 * resulting dictionaries. Parse starts one cursor at 0 and passes it by ref to Value, which looks
 * at the first non-blank character and hands off to the object, array, string, number or literal
 * reader. The object and array readers call Value again for each member, so nesting follows the
 * text. Each reader starts with the cursor on its first character and leaves it just past what it
 * consumed, so the caller can check for the next ',' or closing bracket. The accessors S, F, B,
 * Floats and Objects do not throw on a missing key or a wrong type; they fall back to null, 0,
 * false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelneRex
{
    /// <summary>
    /// Small JSON reader for the sidecars. Objects come back as Dictionary&lt;string, object&gt;
    /// with ordinal keys, arrays as List&lt;object&gt;, numbers as double, and strings, bools and
    /// null as themselves. Bad text throws FormatException naming the position.
    /// </summary>
    internal static class Json
    {
        internal static object Parse(string text)
        {
            var i = 0;
            var value = Value(text, ref i);
            // Trailing blanks are allowed, but nothing else may follow the value: for "1 2", Value
            // stops at 1, Skip moves to 2, and the check throws at position 2. Empty text already
            // throws "unexpected end of text" at position 0 inside Value.
            Skip(text, ref i);
            if (i < text.Length) throw Error("unexpected text after the value", i);
            return value;
        }

        /// <summary>The string under key, or null when the key, the dictionary or a string is missing.</summary>
        internal static string S(Dictionary<string, object> o, string key)
        {
            // A number or bool under the key also gives null, because the cast to string fails.
            return Get(o, key) as string;
        }

        /// <summary>The number under key as a float; 0 when absent or not a number.</summary>
        internal static float F(Dictionary<string, object> o, string key)
        {
            return Num(Get(o, key));
        }

        /// <summary>True only for a JSON true under key.</summary>
        internal static bool B(Dictionary<string, object> o, string key)
        {
            var v = Get(o, key);
            // Only the bool true counts, so a number 1 or the string "true" reads as false.
            return v is bool && (bool)v;
        }

        /// <summary>
        /// The array under key as floats, or null when absent or not an array. Elements that are
        /// not numbers read as 0.
        /// </summary>
        internal static float[] Floats(Dictionary<string, object> o, string key)
        {
            var list = Get(o, key) as List<object>;
            if (list == null) return null;
            var r = new float[list.Count];
            // Nested arrays, strings and nulls inside the array each become 0 through Num.
            for (var k = 0; k < list.Count; k++) r[k] = Num(list[k]);
            return r;
        }

        /// <summary>
        /// The object elements of the array under key; other elements are left out, and an absent
        /// key or a non-array gives an empty list.
        /// </summary>
        internal static List<Dictionary<string, object>> Objects(Dictionary<string, object> o, string key)
        {
            var r = new List<Dictionary<string, object>>();
            var list = Get(o, key) as List<object>;
            if (list == null) return r;
            foreach (var e in list)
            {
                var d = e as Dictionary<string, object>;
                if (d != null) r.Add(d);
            }
            return r;
        }

        private static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            // A null dictionary gives null, so F gives 0, B false and S null when a whole optional
            // object is absent.
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }

        private static float Num(object v)
        {
            // Every number from ReadNumber is a double. Narrowing loses precision, and a value
            // beyond float range such as 1e39 becomes infinity.
            return v is double ? (float)(double)v : 0f;
        }

        // --- reader ----------------------------------------------------------------

        private static FormatException Error(string what, int at)
        {
            return new FormatException("JSON: " + what + " at position " + at + ".");
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Error("unexpected end of text", i);
            var c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            // A leading '+' or '.' is not a number start here, so it falls through the word checks
            // and throws "unexpected character".
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            throw Error("unexpected character '" + c + "'", i);
        }

        private static bool Word(string s, ref int i, string word)
        {
            // Only the word's own characters are compared, so "trueish" reads as true and leaves
            // "ish" for the caller, which then throws.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            // Keys compare ordinally and case-sensitively, so "Name" and "name" are separate
            // members.
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;                                                   // past '{'
            Skip(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(s, ref i);
                // A trailing comma, as in {"a":1,}, reaches here with '}' and throws "expected a
                // member name".
                if (i >= s.Length || s[i] != '"') throw Error("expected a member name", i);
                var key = ReadString(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ':') throw Error("expected ':'", i);
                i++;
                // A repeated name keeps the last value.
                d[key] = Value(s, ref i);
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw Error("expected ',' or '}'", i);
            }
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var list = new List<object>();
            i++;                                                   // past '['
            Skip(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true)
            {
                // A trailing comma, as in [1,], makes Value meet ']' and throw "unexpected
                // character".
                list.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return list; }
                throw Error("expected ',' or ']'", i);
            }
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;                                                   // past the opening quote
            while (true)
            {
                if (i >= s.Length) throw Error("unterminated string", i);
                var c = s[i++];
                if (c == '"') return sb.ToString();
                // Raw control characters must be escaped. The position given is i - 1 because i
                // has already moved past the character.
                if (c < 0x20) throw Error("control character in string", i - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Error("unterminated string", i);
                var e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits; surrogate pairs arrive as two escapes and join
                        // up in the string.
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Error("bad \\u escape", i - 2);
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: throw Error("bad escape '\\" + e + "'", i - 2);
                }
            }
        }

        private static double ReadNumber(string s, ref int i)
        {
            // -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
            var start = i;
            if (s[i] == '-') i++;
            // A leading zero takes just the 0, so in [01] the number ends at position 2 and the
            // array reader throws "expected ',' or ']'" there.
            if (i < s.Length && s[i] == '0') i++;
            else if (!Digits(s, ref i)) throw Error("bad number", start);
            if (i < s.Length && s[i] == '.')
            {
                i++;
                if (!Digits(s, ref i)) throw Error("bad number", start);
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                if (!Digits(s, ref i)) throw Error("bad number", start);
            }
            // The checks above accept only the JSON number shape, and the invariant culture makes
            // '.' the decimal point whatever the machine's culture.
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Digits(string s, ref int i)
        {
            var start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // True only when at least one digit was consumed; this is how "1." and "1e" are
            // rejected.
            return i > start;
        }
    }
}
