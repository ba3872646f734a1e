using HarmonyLib;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// On sleds, a contact counts as a crash only when the speed along the contact normal
/// reaches the minimum crash speed; sliding and scraping along surfaces don't.
/// Other objects keep the vanilla behaviour.
/// </summary>
[HarmonyPatch(typeof(ImpactEffect), nameof(ImpactEffect.OnCollisionEnter))]
internal static class CrashOnlyHeadOn
{
    private static bool Prefix(ImpactEffect __instance, Collision info)
    {
        // Without contacts, or on anything but a sled, vanilla runs unchanged.
        if (info.contactCount == 0 || !__instance.TryGetComponent(out SledController _)) return true;

        // The largest speed along any contact normal.
        var impact = 0f;
        // Sliding at (8,0,0) along a wall with normal (0,0,1) gives 0; driving straight into it
        // gives 8. Abs ignores which way the normal faces.
        for (int i = 0; i < info.contactCount; ++i)
            impact = Mathf.Max(impact, Mathf.Abs(
                Vector3.Dot(info.relativeVelocity, info.GetContact(i).normal)));
        // True lets the original run with its own checks; false drops the contact.
        return impact >= __instance.m_minVelocity;
    }
}
