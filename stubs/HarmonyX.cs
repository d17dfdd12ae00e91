// Stand-in for HarmonyX's PatchAll(Type) over Lib.Harmony: every [HarmonyPatch(type, name)] on a
// patch method is a target of its own, where Lib.Harmony's own PatchAll would merge them into one.
// Written from what RunSaves calls, not from HarmonyX's own source.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        private const BindingFlags DeclaredMethods =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Applies the patch methods declared in type. Each [HarmonyPatch(typeof(X), "Name")] on a
        /// method patches X.Name with that method, as a prefix or postfix by its [HarmonyPrefix] /
        /// [HarmonyPostfix] attribute (or its name). All targets are looked up before anything is
        /// patched, so a missing one throws and leaves the class unapplied.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (type == null) throw new ArgumentNullException(nameof(type));

            var planned = new List<(MethodBase original, MethodInfo patch, bool isPrefix)>();
            // Declaration order, so patches are applied in the order they are written.
            foreach (MethodInfo method in type.GetMethods(DeclaredMethods).OrderBy(m => m.MetadataToken))
            {
                foreach (HarmonyPatch attribute in method.GetCustomAttributes(typeof(HarmonyPatch), false))
                {
                    HarmonyMethod target = attribute.info;
                    // An attribute that doesn't name both a type and a method is no target.
                    if (target == null || target.declaringType == null || string.IsNullOrEmpty(target.methodName)) continue;
                    string targetName = target.declaringType.FullName + "." + target.methodName;
                    string patchName = type.FullName + "." + method.Name;
                    planned.Add((FindOriginal(target, targetName, patchName), method, IsPrefix(method, targetName, patchName)));
                }
            }

            foreach ((MethodBase original, MethodInfo patch, bool isPrefix) in planned)
            {
                var patchMethod = new HarmonyMethod(patch);
                HarmonyPriority priority = patch.GetCustomAttribute<HarmonyPriority>(false);
                if (priority != null) patchMethod.priority = priority.info.priority;
                harmony.Patch(original, prefix: isPrefix ? patchMethod : null, postfix: isPrefix ? null : patchMethod);
            }
        }

        // The method declared on the type comes first; failing that, one from a base type.
        private static MethodBase FindOriginal(HarmonyMethod target, string targetName, string patchName)
        {
            MethodInfo original;
            try
            {
                original = AccessTools.DeclaredMethod(target.declaringType, target.methodName, target.argumentTypes)
                           ?? AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                // Harmony only patches a method as seen from the type that declares it, so an
                // inherited one is swapped for that type's own MethodInfo.
                if (original != null && original.ReflectedType != original.DeclaringType)
                {
                    MethodInfo found = original;
                    original = found.DeclaringType.GetMethods(DeclaredMethods)
                        .FirstOrDefault(m => m.MetadataToken == found.MetadataToken && m.Module == found.Module) ?? found;
                }
            }
            catch (AmbiguousMatchException)
            {
                throw new AmbiguousMatchException($"{targetName} (patched by {patchName}) has overloads; name its argument types");
            }
            if (original == null)
                throw new MissingMethodException($"No method {targetName} to patch (patched by {patchName})");
            return original;
        }

        private static bool IsPrefix(MethodInfo method, string targetName, string patchName)
        {
            bool prefix = method.IsDefined(typeof(HarmonyPrefix), false);
            bool postfix = method.IsDefined(typeof(HarmonyPostfix), false);
            if (!prefix && !postfix)
            {
                prefix = method.Name == "Prefix";
                postfix = method.Name == "Postfix";
            }
            if (prefix == postfix)
                throw new InvalidOperationException($"{patchName} (patching {targetName}) must be either a prefix or a postfix");
            return prefix;
        }
    }
}
