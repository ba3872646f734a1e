using HarmonyLib;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// While someone rides the sled, the load visuals behind the rider's front are hidden
/// so they don't show through the rider.
/// </summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateLoadVisualization))]
internal static class HideLoadUnderRider
{
    /// <summary>
    /// Measured forward along the sled's local z from its origin.
    /// </summary>
    private const float FrontOfRider = 0.3f;

    private static void Postfix(Vagon __instance)
    {
        var seat = __instance.GetComponentInChildren<SledSeat>();
        if (seat == null || !seat.HaveValidRider()) return;

        // This runs after the original has set each visual, so it only turns more of them off.
        foreach (var load in __instance.m_loadVis)
        {
            // Visuals behind this plane in the sled's own space are hidden.
            if (__instance.transform.InverseTransformPoint(load.m_gameobject.transform.position).z < FrontOfRider)
                load.m_gameobject.SetActive(false);
        }
    }
}
