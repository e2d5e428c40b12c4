using System.Collections.Generic;
using UnityEngine;

namespace RenriTro
{
    /// <summary>Keeps the statue pieces out of the house support rules.</summary>
    /// <remarks>
    /// The statue value of WearNTear.m_noSupportWear is taken from a vanilla reference piece
    /// instead of being hard-coded. Statues use the inverse of that piece's flag.
    /// </remarks>
    public static class SupportWear
    {
        // First present entry wins.
        private static readonly string[] s_reference =
        {
            "woodwall",
            "wood_wall_half",
            "wood_floor",
            "stone_wall_1x1"
        };

        /// <summary>
        /// Stays null until a reference piece resolves.
        /// </summary>
        private static bool? s_off;
        private static string s_referenceName = "woodwall";

        private static WearNTear Reference()
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            foreach (string name in s_reference)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                WearNTear wear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
                if (wear != null)
                {
                    // Kept only for the log line in Off.
                    s_referenceName = name;
                    return wear;
                }
            }
            return null;
        }

        /// <summary>
        /// Desired m_noSupportWear for statues: the inverse of the vanilla reference piece's flag.
        /// Falls back to false, without caching, when no reference piece resolved.
        /// </summary>
        public static bool Off()
        {
            if (s_off.HasValue)
            {
                return s_off.Value;
            }
            bool vanilla;
            try
            {
                WearNTear reference = Reference();
                if (reference != null)
                {
                    vanilla = reference.m_noSupportWear;
                }
                else
                {
                    // False is returned without caching, so a later call retries once ZNetScene is
                    // ready.
                    return false;
                }
            }
            catch
            {
                return false;
            }
            s_off = !vanilla;
            Plugin.Note("support wear: vanilla " + s_referenceName + " m_noSupportWear=" + vanilla + " -> statues use " + s_off.Value + " (off)");
            return s_off.Value;
        }

        /// <summary>Stamps the value onto loaded statue prefabs, leaving everything else alone.</summary>
        public static void Recheck(IEnumerable<GameObject> prefabs)
        {
            // The cache is cleared to force a fresh read from the reference piece.
            s_off = null;
            bool off = Off();
            // Still null means the fallback was used; the prefabs are then left as they are.
            if (s_off == null)
            {
                Plugin.Warn("support wear: no reference piece (woodwall...) in ZNetScene; keeping fallback " + off);
                return;
            }
            int corrected = 0;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // Only prefabs whose value differs are changed and counted.
                if (wear != null && wear.m_noSupportWear != off)
                {
                    wear.m_noSupportWear = off;
                    corrected++;
                }
            }
            if (corrected > 0)
            {
                Plugin.Note("support wear: corrected " + corrected + " statue prefab(s) to " + off + ".");
            }
        }
    }

    /// <summary>
    /// Replaces the removal of nearby terrain modifiers: statue modifiers are left alone, and
    /// matching non-statue neighbours are claimed and destroyed directly.
    /// </summary>
    internal static class TerrainModifierGuard
    {
        private static readonly System.Reflection.MethodInfo s_getModifiers =
            HarmonyLib.AccessTools.Method(typeof(TerrainModifier), "GetModifiers");

        private static readonly System.Reflection.FieldInfo s_nview =
            HarmonyLib.AccessTools.Field(typeof(TerrainModifier), "m_nview");

        /// <summary>
        /// A Harmony prefix: returning false skips the original method, true runs it. A statue's
        /// modifier removes nothing.
        /// </summary>
        internal static bool RemoveOthers(TerrainModifier __instance, Vector3 point, float range)
        {
            if (Plugin.IsStatue(__instance))
            {
                return false;
            }
            if (s_getModifiers == null || s_nview == null)
            {
                // If either member could not be found by reflection, the original removal runs
                // instead.
                return true;
            }
            List<TerrainModifier> list = new List<TerrainModifier>();
            try
            {
                // Any failure of the reflected call also falls back to the original method.
                s_getModifiers.Invoke(null, new object[] { point, range, list, __instance });
            }
            catch
            {
                return true;
            }
            foreach (TerrainModifier modifier in list)
            {
                // Only neighbours of the same kind are removed: same level, cleared paint and
                // paint type. The modifier itself and statues are kept.
                if (modifier == null || modifier == __instance || Plugin.IsStatue(modifier)
                    || modifier.m_level != __instance.m_level
                    || modifier.m_paintCleared != __instance.m_paintCleared
                    || modifier.m_paintType != __instance.m_paintType)
                {
                    continue;
                }
                ZNetView nview = s_nview.GetValue(modifier) as ZNetView;
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                // Destroying requires owning the ZDO.
                nview.ClaimOwnership();
                nview.Destroy();
            }
            // The original method is skipped because the removal has already been done here.
            return false;
        }
    }
}
