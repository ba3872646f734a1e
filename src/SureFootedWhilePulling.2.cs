using HarmonyLib;
using UnityEngine;

namespace WinterSled.Older;

// While pulling the sled, the local player keeps footing on slippery ground: ice shoes are
// switched on for this walking update only, and only on ground the player would slip on.
[HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
static class SureFootedWhilePulling
{
    /// <summary>
    /// __state records whether this call switched ice shoes on, so Postfix undoes only its own
    /// change.
    /// </summary>
    static void Prefix(Character __instance, ref bool __state)
    {
        __state = __instance == Player.m_localPlayer &&
            !__instance.m_iceShoes &&
            SledController.LocalPulled != null &&
            Plugin.Cfg.SureFootedPulling.Value &&
            LosesFooting(__instance.m_lastGroundCollider);
        if (__state)
        {
            __instance.m_iceShoes = true;
        }
    }

    static void Postfix(Character __instance, bool __state)
    {
        if (__state)
        {
            __instance.m_iceShoes = false;
        }
    }

    // Ground a player slips on: the sled's ice surface, or a frictionless slippery layer.
    private static bool LosesFooting(UnityEngine.Collider ground)
    {
        // In the air there is no ground, so nothing slips.
        if (ground == null)
        {
            return false;
        }
        if (ground.name == "IceSurface")
        {
            return true;
        }
        var material = ground.sharedMaterial;
        // Only frictionless material on the game's slippery layers counts; ordinary low-friction
        // ground doesn't.
        return material != null && material.dynamicFriction <= 0f &&
            (Character.s_slipperyStuffMask & (1 << ground.gameObject.layer)) != 0;
    }
}
