using HarmonyLib;

namespace WinterSled.Older;

// Carts slow down when you are towing them through snow or powder. Every wheeled cart that
// isn't a sled gets a CartSnowDrag, and the CartSnowEffect status effect carries the speed
// penalty while the local player pulls it.
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Awake))]
static class AddCartSnowDrag
{
    static void Postfix(Vagon __instance)
    {
        // Only wheeled carts are dragged, and a cart never gets a second component.
        if (__instance.m_wheels is { Length: > 0 } &&
            !__instance.GetComponent<SledController>() &&
            !__instance.GetComponent<CartSnowDrag>())
        {
            __instance.gameObject.AddComponent<CartSnowDrag>();
        }
    }
}

internal class CartSnowDrag : UnityEngine.MonoBehaviour
{
    private const float ProbeInterval = 0.25f;
    private Vagon m_vagon;
    private float m_probeTimer;

    /// <summary>
    /// Only one cart at a time is the one the local player pulls; CartSnowEffect reads its surface
    /// from here.
    /// </summary>
    public static CartSnowDrag LocalPulled { get; private set; }
    public Surface Surface { get; private set; }

    private void Awake()
    {
        m_vagon = GetComponent<Vagon>();
    }

    private void OnDestroy()
    {
        // Clears the static so the effect doesn't keep reading a destroyed cart.
        if (LocalPulled == this)
        {
            LocalPulled = null;
        }
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_vagon == null)
        {
            return;
        }

        // Disabled, or not pulled by the local player: drop the effect if this cart held it.
        if (!Plugin.Cfg.SlowCartsInSnow.Value || !m_vagon.IsAttached(player))
        {
            if (LocalPulled == this)
            {
                LocalPulled = null;
                CartSnowEffect.Remove(player);
            }
            return;
        }

        // The ground is probed at most every 0.25 s; the first update probes at once because the
        // timer starts at 0.
        if ((m_probeTimer -= UnityEngine.Time.deltaTime) < 0f)
        {
            m_probeTimer = ProbeInterval;
            Surface = Probe();
        }

        LocalPulled = this;
        // Ice counts as snowy for the probe but doesn't slow carts.
        if (SurfaceProbe.IsSnowy(Surface) && Surface != Surface.Ice)
        {
            CartSnowEffect.Ensure(player);
        }
        else
        {
            CartSnowEffect.Remove(player);
        }
    }

    private Surface Probe()
    {
        // Casts from 1.5 m above the cart over 3 m, so it reaches 1.5 m below its position.
        SurfaceProbe.ProbeBelow(transform, transform.position + UnityEngine.Vector3.up * 1.5f,
            3f, out var surface);
        return surface;
    }

    public float SpeedFactor()
    {
        return Surface switch
        {
            Surface.Snow => Plugin.Cfg.CartSnowPullSpeed.Value,
            Surface.Powder => Plugin.Cfg.CartPowderPullSpeed.Value,
            _ => 1f
        };
    }
}
