using HarmonyLib;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// While pulling a sled over ground that loses footing, the puller walks as with ice
/// shoes; the flag is set only for the walking update and cleared right after.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
internal static class SureFootedWhilePulling
{
    private static void Prefix(Character __instance, ref bool __state)
    {
        // Characters already wearing ice shoes are skipped, so the Postfix never clears a flag
        // they set themselves.
        __state = !__instance.m_iceShoes && Plugin.Cfg.SureFootedPulling.Value
            && LosesFooting(__instance.m_lastGroundCollider)
            && (__instance == Player.m_localPlayer
                ? SledController.LocalPulled != null
                : SledController.IsHauledBy(__instance));
        if (__state) __instance.m_iceShoes = true;
    }

    private static void Postfix(Character __instance, bool __state)
    {
        // True only when the Prefix set the flag.
        if (__state) __instance.m_iceShoes = false;
    }

    /// <summary>
    /// Loses footing means a collider named IceSurface, or zero friction on a slippery layer.
    /// </summary>
    private static bool LosesFooting(Collider ground) => ground != null
        && (ground.name == "IceSurface"
            || (ground.sharedMaterial is { } material && material.dynamicFriction <= 0f
                && (Character.s_slipperyStuffMask & (1 << ground.gameObject.layer)) != 0));
}
