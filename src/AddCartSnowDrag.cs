using HarmonyLib;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// Every wheeled cart gets the snow drag; the sled is left out.
/// </summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Awake))]
internal static class AddCartSnowDrag
{
    private static void Postfix(Vagon __instance)
    {
        // Without wheels it isn't a cart, and the sled is told apart by its SledController; the
        // last check keeps one drag per cart.
        if (__instance.m_wheels == null || __instance.m_wheels.Length == 0) return;
        if (__instance.GetComponent<SledController>()) return;
        if (__instance.GetComponent<CartSnowDrag>()) return;

        __instance.gameObject.AddComponent<CartSnowDrag>();
    }
}
