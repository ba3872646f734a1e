using UnityEngine;

namespace WinterSled
{
    /// <summary>A synthetic status effect for the local player while hauling a sled: it
    /// adjusts speed and run stamina by surface and shows the surface as icon text. Added
    /// by name with a stable hash; it reads SledController.LocalPulled.</summary>
    internal class SledHaulEffect : StatusEffect
    {
        public const string EffectName = "SE_WinterSledHaul";
        /// <summary>
        /// GetStableHashCode gives the same value on every client, unlike string.GetHashCode.
        /// </summary>
        public static readonly int Hash = EffectName.GetStableHashCode();

        public static StatusEffect Create(Sprite icon)
        {
            SledHaulEffect effect = ScriptableObject.CreateInstance<SledHaulEffect>();
            effect.name = EffectName;
            effect.m_name = "$se_wintersled";
            effect.m_tooltip = "$se_wintersled_tooltip";
            effect.m_icon = icon;
            // A ttl of 0 means no timeout. IsDone ends the effect instead.
            effect.m_ttl = 0f;
            return effect;
        }

        public static void Ensure(Player player)
        {
            SEMan seMan = player.GetSEMan();
            // Only added when absent, so calling this every frame does nothing once the effect is
            // on.
            if (!seMan.HaveStatusEffect(Hash)) seMan.AddStatusEffect(Hash, false);
        }

        public static void Remove(Player player) => player.GetSEMan().RemoveStatusEffect(Hash, true);

        private static Surface CurrentSurface()
        {
            SledController sled = SledController.LocalPulled;
            // ShownSurface, not what the owner is currently voting.
            return sled != null ? sled.ShownSurface : Surface.Snow;
        }

        public static float SpeedFactor()
        {
            SledController sled = SledController.LocalPulled;
            return sled != null ? SpeedFactorFor(sled.ShownSurface, sled.CargoWeight()) : 1f;
        }

        /// <summary>Exposed so other speed estimates stay on one table.</summary>
        public static float SpeedFactorFor(Surface surface, float cargoWeight)
        {
            SledConfig cfg = Plugin.Cfg;
            switch (surface)
            {
                case Surface.Ground:
                    // The load fraction is clamped to 0..1. Example: a pull speed of 0.8 and a
                    // penalty of 0.4 at half load give 0.6, never below 0.2.
                    float load = Mathf.Clamp01(cargoWeight / cfg.FullLoadWeight.Value);
                    return Mathf.Max(0.2f, cfg.GroundPullSpeed.Value - cfg.LoadPenalty.Value * load);
                case Surface.FrozenGround:
                    return cfg.FrozenPullSpeed.Value;
                case Surface.Wood:
                case Surface.Stone:
                    return cfg.FloorPullSpeed.Value;
                // Snow is the prefab feel; ice has no traction so the sled slides itself.
                default:
                    return 1f;
            }
        }

        /// <summary>Scales the base speed by the surface's speed factor.</summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Example: a factor of 0.6 on a base of 5 lowers the speed by 2. The change is taken
            // from the base, so other effects' changes remain.
            speed -= baseSpeed * (1f - SpeedFactor());
        }

        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            // The setting works as a multiplier, so 1.5 adds half of the base drain.
            if (CurrentSurface() == Surface.Ground)
                drain += baseDrain * (Plugin.Cfg.GroundStaminaDrain.Value - 1f);
        }

        public override string GetIconText() =>
            Localization.instance.Localize(SurfaceProbe.LocalizationKey(CurrentSurface()));

        public override bool IsDone() => SledController.LocalPulled == null;
    }
}
