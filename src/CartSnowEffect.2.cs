namespace WinterSled.Older;

// The status effect that slows the player while pulling a cart through snow.
internal class CartSnowEffect : StatusEffect
{
    public const string EffectName = "SE_WinterSledCartSnow";
    public static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);

    public static StatusEffect Create(UnityEngine.Sprite icon)
    {
        var effect = CreateInstance<CartSnowEffect>();
        effect.name = EffectName;
        effect.m_name = "$se_wintersled_cart";
        effect.m_tooltip = "$se_wintersled_cart_tooltip";
        effect.m_icon = icon;
        // A ttl of 0 never expires by time; IsDone is what ends it.
        effect.m_ttl = 0f; // permanent while its owner holds it
        return effect;
    }

    // Idempotent: adds the effect only when the player doesn't have it yet.
    public static void Ensure(Player player)
    {
        var seMan = player.GetSEMan();
        if (!seMan.HaveStatusEffect(Hash))
        {
            seMan.AddStatusEffect(Hash);
        }
    }

    public static void Remove(Player player)
    {
        if (player.GetSEMan().HaveStatusEffect(Hash))
        {
            // The second argument is the game's quiet flag for removal.
            player.GetSEMan().RemoveStatusEffect(Hash, true);
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed,
        Character character, UnityEngine.Vector3 dir)
    {
        var pulled = CartSnowDrag.LocalPulled;
        if (pulled != null)
        {
            // Example: base speed 5 and factor 0.6 take off 2, whatever other effects already
            // changed speed.
            speed -= baseSpeed * (1f - pulled.SpeedFactor());
        }
    }

    public override string GetIconText()
    {
        var pulled = CartSnowDrag.LocalPulled;
        // With no cart pulled, the icon shows no text.
        return pulled == null ? "" : Localization.instance.Localize(SurfaceProbe.LocalizationKey(pulled.Surface));
    }

    // Ends the moment nobody is pulling a cart.
    public override bool IsDone()
    {
        return CartSnowDrag.LocalPulled == null;
    }
}
