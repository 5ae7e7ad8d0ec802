using System;
using System.Reflection;
using HarmonyLib;

namespace TelneRex
{
    /// <summary>
    /// Apply Harmony patches robustly so that a single game update (a renamed method, a
    /// changed field) cannot take every patch in a class down with one exception.
    ///
    /// Apply() patches one class from its attributes ([HarmonyPatch] and
    /// [HarmonyPriority]/[HarmonyBefore]/[HarmonyAfter]), but resolves each target
    /// separately, skips the ones that don't resolve, and reports them. Nested classes
    /// are separate calls.
    /// </summary>
    public static class SafePatch
    {
        public delegate void Logger(string message);

        /// <summary>
        /// Apply every method patch on patchClass. Failures are logged and leave that one
        /// target unpatched rather than throwing. Returns how many did not apply (0 = all).
        /// </summary>
        public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
        {
            // A null name falls back to the patch class name, which prefixes every warning.
            name = name ?? patchClass.Name;
            int missing = 0;
            // DeclaredOnly keeps inherited static methods out, so a base class's patches are not
            // applied again through a subclass.
            var flags = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            foreach (var method in patchClass.GetMethods(flags))
            {
                // The class-level attributes come first, so the method's own values win in Merge.
                var attrs = HarmonyMethodExtensions.GetFromType(patchClass);
                attrs.AddRange(HarmonyMethodExtensions.GetFromMethod(method));
                // Methods with no Harmony attributes, on them or their class, are helpers and are
                // skipped silently.
                if (attrs == null || attrs.Count == 0) continue;
                // Merge folds the class-level and method-level attributes into one target
                // description; method-level values win where both are set.
                var info = HarmonyMethod.Merge(attrs);
                bool prefix = method.GetCustomAttribute<HarmonyPrefix>() != null;
                bool postfix = method.GetCustomAttribute<HarmonyPostfix>() != null;
                bool finalizer = method.GetCustomAttribute<HarmonyFinalizer>() != null;
                // A method must be marked prefix, postfix or finalizer explicitly; a patch picked
                // up only by its name is not applied here.
                if (!prefix && !postfix && !finalizer) continue;

                // "?" stands in for a missing type or method name so the warning can still be
                // written.
                string target = (info.declaringType != null ? info.declaringType.Name : "?") + "." + (info.methodName ?? "?");
                try
                {
                    // Resolve returns null for anything unresolvable or ambiguous; that counts as
                    // missing, not as an error.
                    var original = Resolve(info);
                    if (original == null)
                    {
                        missing++;
                        warn(name + ": " + target + " not found (game update?) - " + method.Name + " is OFF.");
                        continue;
                    }
                    var processor = harmony.CreateProcessor(original);
                    // A fresh HarmonyMethod for this one method keeps the class's priority and
                    // ordering but drops its target data, which the processor already has.
                    var one = new HarmonyMethod(method) { priority = info.priority, before = info.before, after = info.after };
                    if (prefix) processor.AddPrefix(one);
                    if (postfix) processor.AddPostfix(one);
                    if (finalizer) processor.AddFinalizer(one);
                    // A throw here leaves only this target unpatched; the loop goes on with the
                    // next method.
                    processor.Patch();
                }
                catch (Exception ex)
                {
                    missing++;
                    warn(name + ": " + target + " could not be patched (" + ex.GetType().Name + ": " + ex.Message + ") - " + method.Name + " is OFF.");
                }
            }
            // Zero means every marked patch method was applied.
            return missing;
        }

        // --- fields ----------------------------------------------------------------

        /// <summary>Instance field accessor, or null if the field is gone (game update).</summary>
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
        {
            // FieldRefAccess throws when the field is absent, so a null return is the only failure
            // signal callers get.
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception ex)
            {
                if (warn != null) warn(typeof(T).Name + "." + field + " not found (game update?): " + ex.Message);
                return null;
            }
        }

        /// <summary>Static field getter, or null if gone (game update).</summary>
        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
        {
            try
            {
                var f = AccessTools.Field(type, field);
                // AccessTools.Field returns null rather than throwing for a missing field, so that
                // case is checked before building the ref.
                if (f == null) { if (warn != null) warn(type.Name + "." + field + " not found (game update?)."); return null; }
                return AccessTools.StaticFieldRefAccess<F>(f);
            }
            catch (Exception ex)
            {
                if (warn != null) warn(type.Name + "." + field + ": " + ex.Message);
                return null;
            }
        }

        private static System.Reflection.MethodBase Resolve(HarmonyMethod info)
        {
            if (info.declaringType == null) return null;
            // A methodType left unset is treated as a normal method.
            switch (info.methodType ?? MethodType.Normal)
            {
                case MethodType.Constructor: return AccessTools.Constructor(info.declaringType, info.argumentTypes, false);
                // Static constructors take no arguments, so any declared argumentTypes are
                // ignored.
                case MethodType.StaticConstructor: return AccessTools.Constructor(info.declaringType, null, true);
                case MethodType.Getter: return info.methodName == null ? null : AccessTools.PropertyGetter(info.declaringType, info.methodName);
                case MethodType.Setter: return info.methodName == null ? null : AccessTools.PropertySetter(info.declaringType, info.methodName);
                default:
                    if (info.methodName == null) return null;
                    // An explicit argument list picks one overload exactly, so overloading is no
                    // problem here.
                    if (info.argumentTypes != null) return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes, null);
                    // No exact signature declared: take the bare name, but if it is overloaded
                    // that is ambiguous, so treat it as not found.
                    try { return AccessTools.Method(info.declaringType, info.methodName); }
                    catch (System.Reflection.AmbiguousMatchException) { return null; }
            }
        }

    }

}
