using HarmonyLib;

namespace WinterSled.Older;

// While someone sits on the sled, the load pieces that would poke through the rider are hidden.
[HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateLoadVisualization))]
static class HideLoadUnderRider
{
    /// <summary>
    /// Local z in metres from the sled's origin; pieces behind this point sit where the rider is.
    /// </summary>
    private const float FrontOfRider = 0.3f;

    static void Postfix(Vagon __instance)
    {
        // Runs after every visualization update, which would otherwise switch hidden pieces back
        // on.
        var seat = __instance.GetComponentInChildren<SledSeat>();
        if (seat == null || !seat.HaveValidRider())
        {
            return;
        }

        foreach (var load in __instance.m_loadVis)
        {
            if (__instance.transform.InverseTransformPoint(load.m_gameobject.transform.position).z < FrontOfRider)
            {
                load.m_gameobject.SetActive(false);
            }
        }
    }
}
