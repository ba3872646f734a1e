/*
 * Each frame, checks whether the local player is attached to this cart. If so, it samples the
 * surface below every quarter second and adds or removes CartSnowEffect to match. LocalPulled
 * publishes the pulled cart so the effect can read its Surface and SpeedFactor.
 */
using Jotunn.Extensions;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// Carts are pulled more slowly over snow. The effect is added only while the local
/// player drags one, and removed as soon as the snow or the pull ends.
/// </summary>
internal class CartSnowDrag : MonoBehaviour
{
    private const float ProbeInterval = 0.25f;
    private Vagon m_vagon;
    private float m_probeTimer;

    public static CartSnowDrag LocalPulled { get; private set; }
    public Surface Surface { get; private set; }

    private void Awake() => m_vagon = GetComponent<Vagon>();

    private void OnDestroy()
    {
        if (LocalPulled == this) LocalPulled = null;
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_vagon == null) return;

        if (!Plugin.Cfg.SlowCartsInSnow.Value || !m_vagon.IsAttached(player))
        {
            // Only the cart that set LocalPulled clears it and removes the effect, so an idle cart
            // can't cancel another cart's pull.
            if (LocalPulled == this)
            {
                LocalPulled = null;
                CartSnowEffect.Remove(player);
            }
            return;
        }

        // The timer starts at zero, so the first attached frame probes at once.
        if ((m_probeTimer -= Time.deltaTime) < 0f)
        {
            m_probeTimer = ProbeInterval;
            Surface = Probe();
        }

        LocalPulled = this;
        // Ice gets no slowdown whatever IsSnowy says about it.
        if (SurfaceProbe.IsSnowy(Surface) && Surface != Surface.Ice) CartSnowEffect.Ensure(player);
        else CartSnowEffect.Remove(player);
    }

    private Surface Probe()
    {
        SurfaceProbe.ProbeBelow(transform, transform.position + Vector3.up * 1.5f, 3f, out var surface);
        return surface;
    }

    /// <summary>
    /// A factor of 1 leaves speed unchanged. On Snow, a setting of 0.7 takes 30% of base speed off
    /// in CartSnowEffect.ModifySpeed.
    /// </summary>
    public float SpeedFactor() => Surface switch
    {
        Surface.Snow => Plugin.Cfg.CartSnowPullSpeed.Value,
        Surface.Powder => Plugin.Cfg.CartPowderPullSpeed.Value,
        _ => 1f
    };
}
