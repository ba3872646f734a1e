using HarmonyLib;

namespace WinterSled.Older;

// A sled on solid ground doesn't float: its floating update is skipped and the water
// surface effect is switched off.
[HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate))]
static class NoFloatingOnIce
{
    static bool Prefix(Floating __instance)
    {
        if (__instance.TryGetComponent<SledController>(out var sled) && sled.OnSolidGround)
        {
            __instance.SetSurfaceEffect(false);
            // Skipping the update also skips the buoyancy it would apply.
            return false;
        }
        return true;
    }
}
