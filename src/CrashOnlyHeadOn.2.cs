using HarmonyLib;

namespace WinterSled.Older;

// Only a head-on hit crashes the sled: a glancing contact doesn't reach the impact threshold.
[HarmonyPatch(typeof(ImpactEffect), nameof(ImpactEffect.OnCollisionEnter))]
static class CrashOnlyHeadOn
{
    /// <summary>
    /// Returning true runs the game's own handler; returning false drops the hit entirely, so only
    /// sled hits at or above m_minVelocity go on to the crash effect.
    /// </summary>
    static bool Prefix(ImpactEffect __instance, UnityEngine.Collision info)
    {
        if (info.contactCount == 0 || !__instance.TryGetComponent<SledController>(out _))
        {
            return true;
        }
        // For the sled, the hit is how hard it struck along the contact normals.
        var impact = 0f;
        // Keeps the strongest contact: one head-on corner is enough, however many glancing ones
        // come with it.
        for (var i = 0; i < info.contactCount; ++i)
        {
            impact = UnityEngine.Mathf.Max(impact,
                UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(info.relativeVelocity, info.GetContact(i).normal)));
        }

        // Example: sliding at 10 along a wall whose normal is almost side-on gives a dot near 0,
        // so no crash.
        return impact >= __instance.m_minVelocity;
    }
}
