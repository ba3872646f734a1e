/*
 * Status effect shown while the local player pulls a sled, which it reads from
 * SledController.LocalPulled. Ensure and Remove add or drop it by its stable hash, and IsDone ends
 * it once no sled is pulled. While active it scales the player's speed by a factor taken from the
 * sled's shown surface and cargo, raises run stamina drain on ground, and shows the surface name
 * as icon text.
 */
using UnityEngine;

namespace WinterSled.Older
{
    internal class SledHaulEffect : StatusEffect
    {
        public const string EffectName = "SE_WinterSledHaul";
        /// <summary>
        /// Player status effects are looked up by this hash, so it must stay tied to EffectName.
        /// </summary>
        public static readonly int Hash = EffectName.GetStableHashCode();

        public static StatusEffect Create(Sprite icon)
        {
            SledHaulEffect effect = ScriptableObject.CreateInstance<SledHaulEffect>();
            effect.name = EffectName;
            effect.m_name = "$se_wintersled";
            effect.m_tooltip = "$se_wintersled_tooltip";
            effect.m_icon = icon;
            effect.m_ttl = 0f;
            return effect;
        }

        public static void Ensure(Player player)
        {
            SEMan seMan = player.GetSEMan();
            if (!seMan.HaveStatusEffect(Hash))
            {
                seMan.AddStatusEffect(Hash);
            }
        }

        public static void Remove(Player player)
        {
            player.GetSEMan().RemoveStatusEffect(Hash, true);
        }

        private static Surface CurrentSurface()
        {
            SledController sled = SledController.LocalPulled;
            // With no pulled sled it reports Snow, which adds no extra stamina drain.
            return sled != null ? sled.ShownSurface : Surface.Snow;
        }

        public static float SpeedFactor()
        {
            SledController sled = SledController.LocalPulled;
            return sled != null ? SpeedFactorFor(sled.ShownSurface, sled.CargoWeight()) : 1f;
        }

        /// <summary>
        /// Ground slows the player more as cargo nears full load, never below 0.2. Example: pull
        /// speed 0.7, penalty 0.3, half load gives 0.7 - 0.15 = 0.55. Snow and any other surface
        /// give 1, no change.
        /// </summary>
        public static float SpeedFactorFor(Surface surface, float cargoWeight)
        {
            SledConfig config = Plugin.Cfg;
            switch (surface)
            {
                case Surface.Ground:
                    return Mathf.Max(0.2f, config.GroundPullSpeed.Value - config.LoadPenalty.Value * Mathf.Clamp01(cargoWeight / config.FullLoadWeight.Value));
                case Surface.FrozenGround:
                    return config.FrozenPullSpeed.Value;
                case Surface.Wood:
                case Surface.Stone:
                    return config.FloorPullSpeed.Value;
                default:
                    return 1f;
            }
        }

        // Subtracts from the current speed rather than overwriting it, so other effects still apply.
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Example: a factor of 0.6 takes 40% of the base speed off the current speed.
            speed -= baseSpeed * (1f - SpeedFactor());
        }

        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            // Example: a drain setting of 1.5 adds half the base drain. 1 leaves it unchanged.
            if (CurrentSurface() == Surface.Ground)
            {
                drain += baseDrain * (Plugin.Cfg.GroundStaminaDrain.Value - 1f);
            }
        }

        public override string GetIconText() => Localization.instance.Localize(SurfaceProbe.LocalizationKey(CurrentSurface()));
        public override bool IsDone() => SledController.LocalPulled == null;
    }

}
