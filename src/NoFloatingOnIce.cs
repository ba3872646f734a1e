using HarmonyLib;

namespace WinterSled;

/// <summary>
/// A sled on solid ground skips Floating's update and turns its surface effect off, so
/// water beneath the ice doesn't make it float.
/// </summary>
[HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate))]
internal static class NoFloatingOnIce
{
    private static bool Prefix(Floating __instance)
    {
        if (__instance.TryGetComponent(out SledController sled) && sled.OnSolidGround)
        {
            // The skipped update can't switch the effect off, so it is done here.
            __instance.SetSurfaceEffect(false);
            // Returning false skips the whole original update for this step, buoyancy included.
            return false;
        }
        return true;
    }
}
