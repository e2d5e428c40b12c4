/*
 * Walks the static methods the patch class declares itself and reads the Harmony attributes on
 * each. It looks up the named target and hands the method to Harmony as a prefix or a postfix.
 * Skips and failures go to warn, and successes go to note when it is not null.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace RenriTro
{
    // Applies each [HarmonyPatch] method of a patch class on its own, so that a game update that
    // renames one target, or a patch that fails, costs that patch only.
    internal static class SafePatch
    {
        internal static void Apply(Harmony harmony, Type patches, Action<string> warn, Action<string> note)
        {
            foreach (MethodInfo patch in patches.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                HarmonyMethod info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(patch));
                // A method whose attributes name no target type or no method, such as a plain
                // helper, is passed over without a warning.
                if (info.declaringType == null || info.methodName == null) continue;
                string what = patches.Name + "." + patch.Name + " on " + info.declaringType.Name + "." + info.methodName;
                try
                {
                    MethodInfo target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                    if (target == null) { warn(what + ": target not found, skipped."); continue; }
                    var method = new HarmonyMethod(patch, info.priority);
                    // Any method without [HarmonyPrefix], whether marked [HarmonyPostfix] or not,
                    // goes in as a postfix.
                    bool prefix = patch.IsDefined(typeof(HarmonyPrefix), false);
                    harmony.Patch(target, prefix: prefix ? method : null, postfix: prefix ? null : method);
                    if (note != null) note("patched " + what + (prefix ? " (prefix)" : " (postfix)"));
                }
                catch (Exception e) { warn(what + " failed, skipped: " + e.Message); }
            }
        }
    }
}
