/*
 * Defines the status effect that slows the local player while pulling a cart on snow. CartSnowDrag
 * adds and removes it, and the effect reads CartSnowDrag.LocalPulled whenever it changes speed,
 * shows icon text or is checked for being done.
 */
using UnityEngine;

namespace WinterSled;

/// <summary>
/// The local player's reduced speed while pulling a cart on snow.
/// </summary>
internal class CartSnowEffect : StatusEffect
{
    public const string EffectName = "SE_WinterSledCartSnow";
    public static readonly int Hash = EffectName.GetStableHashCode();

    public static StatusEffect Create(Sprite icon)
    {
        var effect = CreateInstance<CartSnowEffect>();
        effect.name = EffectName;
        effect.m_name = "$se_wintersled_cart";
        effect.m_tooltip = "$se_wintersled_cart_tooltip";
        effect.m_icon = icon;
        // IsDone is overridden, so the effect ends when LocalPulled clears, not on a timer.
        effect.m_ttl = 0f;
        return effect;
    }

    public static void Ensure(Player player)
    {
        var seMan = player.GetSEMan();
        // Checked first so the per-frame calls add the effect only once.
        if (!seMan.HaveStatusEffect(Hash)) seMan.AddStatusEffect(Hash);
    }

    public static void Remove(Player player)
    {
        if (player.GetSEMan().HaveStatusEffect(Hash)) player.GetSEMan().RemoveStatusEffect(Hash, true);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        var pulled = CartSnowDrag.LocalPulled;
        // Removes the lost share of base speed: a base of 4 with a factor of 0.6 takes 1.6 off.
        if (pulled != null) speed -= baseSpeed * (1f - pulled.SpeedFactor());
    }

    /// <summary>
    /// The surface the pulled cart is on.
    /// </summary>
    public override string GetIconText()
    {
        var pulled = CartSnowDrag.LocalPulled;
        return pulled == null ? "" : Localization.instance.Localize(SurfaceProbe.LocalizationKey(pulled.Surface));
    }

    public override bool IsDone() => CartSnowDrag.LocalPulled == null;
}
