/*
 * Binds every sled setting to a BepInEx ConfigFile under six numbered sections, and gives each
 * entry ConfigurationManager attributes. Entries are admin-only when synced, and advanced in the
 * runner friction and physics sections. Their display order falls by one with each bind, so the
 * form lists them in the order the constructor binds them. Numeric entries carry a min/max range,
 * while strings and bools take any value. After construction, ActiveRecipe picks the build cost
 * string, using the seasonal one when a seasons mod is detected, and ParseRecipe turns a cost
 * string into item/amount pairs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace WinterSled
{
  // Settings, shown in the ConfigurationManager form. Synced entries are admin-only;
  // groups 5 and 6 are marked advanced.
  internal class SledConfig
  {
    /// <summary>
    /// Default build cost, read through ActiveRecipe, which falls back to it when no seasons mod is
    /// detected or SeasonalRecipe is blank.
    /// </summary>
    public readonly ConfigEntry<string> Recipe;
    // Build cost while Seasons or Seasonality is installed, where snow reaches the
    // Meadows and Black Forest before the mountains: the sled then unlocks with
    // bronze, like the cart. Empty keeps Recipe.
    public readonly ConfigEntry<string> SeasonalRecipe;
    public readonly ConfigEntry<float> BaseMass;
    public readonly ConfigEntry<float> SnowFriction;
    public readonly ConfigEntry<float> PowderFriction;
    public readonly ConfigEntry<float> IceFriction;
    public readonly ConfigEntry<float> WoodFriction;
    public readonly ConfigEntry<float> StoneFriction;
    public readonly ConfigEntry<float> GroundFriction;
    public readonly ConfigEntry<float> FrozenGroundFriction;
    public readonly ConfigEntry<float> RunnerGrip;
    public readonly ConfigEntry<float> IceGrip;
    public readonly ConfigEntry<float> MaxSpeed;
    public readonly ConfigEntry<float> AirDrag;
    public readonly ConfigEntry<float> Stability;
    public readonly ConfigEntry<float> StaticFrictionSpeed;
    public readonly ConfigEntry<float> CliffAngle;
    public readonly ConfigEntry<float> PowderDepth;
    /// <summary>
    /// CrashMinSpeed and CrashMaxSpeed are bound separately with their own ranges (1 to 40 and 1 to
    /// 60), so each range check ignores the other value.
    /// </summary>
    public readonly ConfigEntry<float> CrashMinSpeed;
    public readonly ConfigEntry<float> CrashMaxSpeed;
    public readonly ConfigEntry<float> GroundPullSpeed;
    public readonly ConfigEntry<float> FloorPullSpeed;
    public readonly ConfigEntry<float> FrozenPullSpeed;
    public readonly ConfigEntry<float> LoadPenalty;
    public readonly ConfigEntry<float> FullLoadWeight;
    public readonly ConfigEntry<float> GroundStaminaDrain;
    /// <summary>
    /// Bound with Bind rather than BindNumber, like every bool and string here, so it has no range.
    /// </summary>
    public readonly ConfigEntry<bool> SureFootedPulling;
    // Draft Animals: how hard a harnessed sled is held back from running into its animal, and
    // whether the hitch point follows the ground.
    public readonly ConfigEntry<float> AnimalHoldBack;
    public readonly ConfigEntry<bool> LevelAnimalHitch;
    // Wheeled vehicles (the vanilla cart) are slower than the sled in snow and in
    // Deep North powder. Off: vanilla.
    public readonly ConfigEntry<bool> SlowCartsInSnow;
    public readonly ConfigEntry<float> CartSnowPullSpeed;
    public readonly ConfigEntry<float> CartPowderPullSpeed;
    // The vanilla cart as a seat too. A passenger does not steer or brake.
    public readonly ConfigEntry<bool> CartSeat;
    public readonly ConfigEntry<float> SteerStrength;
    public readonly ConfigEntry<float> BrakeFriction;
    // Pedalling: one push-off per W press adds PushImpulse to the speed while it is
    // under PushMaxSpeed along it; on a sled that has stopped, S pushes it back the
    // same way, for a backward ride.
    public readonly ConfigEntry<float> PushImpulse;
    public readonly ConfigEntry<float> PushStamina;
    public readonly ConfigEntry<float> PushMaxSpeed;
    public readonly ConfigEntry<float> SteerResponse;
    // Animator flag on the rider while sitting: "emote_sit" sits on the deck with legs
    // forward, "attach_chair" sits upright.
    public readonly ConfigEntry<string> SeatAnimation;
    // Snow kicked up behind the runners at speed.
    public readonly ConfigEntry<bool> SnowSpray;
    public readonly ConfigEntry<float> SoundVolume;
    public readonly ConfigEntry<bool> DebugLog;

    /// <summary>
    /// Section names are also the section headers saved in the config file. Renaming one moves its
    /// entries to a new section, where they start again at their defaults. Attributes compares
    /// against Surfaces and Physics by value, so the advanced flag follows these two constants.
    /// </summary>
    private const string General = "1 - General";
    private const string Effects = "2 - Sound and effects";
    private const string Hauling = "3 - Hauling";
    private const string Riding = "4 - Riding";
    private const string Surfaces = "5 - Advanced: runner friction";
    private const string Physics = "6 - Advanced: physics";

    /// <summary>
    /// The file every entry is bound into. Bind and BindNumber read it, so it must be set before
    /// the first bind.
    /// </summary>
    private readonly ConfigFile m_config;
    /// <summary>
    /// Display order counter, lowered once per bind. Requirements gets 1000, SeasonalRequirements
    /// 999, and so on down to 958 for DebugLog, the 43rd entry. ConfigurationManager puts higher
    /// Order values first, so entries appear as bound.
    /// </summary>
    private int m_order = 1000;

    public SledConfig(ConfigFile config)
    {
      m_config = config;

      // The order of these calls is the order in the form, so moving a call moves its entry. The
      // key strings are the names saved in the file, and renaming one starts a fresh entry at its
      // default.
      Recipe =                    Bind(
        General,
        "Requirements",
        "Wood:20,FineWood:10,Iron:4,WolfPelt:2",
        "Build cost, ItemName:amount pairs separated by commas. Applies right away.");
      SeasonalRecipe =            Bind(
        General,
        "SeasonalRequirements",
        "Wood:20,LeatherScraps:8,BronzeNails:10",
        "Build cost used instead when Seasons or Seasonality is installed: their winter " +
        "brings snow to the Meadows and Black Forest long before the Mountains, so the " +
        "sled unlocks with bronze, like the cart. Leave it empty to always use " +
        "Requirements. Applies right away.");
      SlowCartsInSnow =           Bind(
        General,
        "SlowCartsInSnow",
        true,
        "Wheeled vehicles (the vanilla cart) slow you down in snow, where the sled glides.");
      // BindNumber's last two numbers are the accepted range. Values outside it, whether typed in
      // the form or read from the file, are clamped by BepInEx's AcceptableValueRange.
      CartSnowPullSpeed =         BindNumber(
        General,
        "CartSnowPullSpeed",
        0.8f,
        "Speed multiplier while pulling a cart over snow.",
        0f, 2f);
      CartPowderPullSpeed =       BindNumber(
        General,
        "CartPowderPullSpeed",
        0.6f,
        "Speed multiplier while pulling a cart through Deep North powder.",
        0f, 2f);
      CartSeat =                  Bind(
        General,
        "CartSeat",
        true,
        "Players can sit in the vanilla cart too, as passengers (no steering or brakes: " +
        "someone pulls, or it rolls).");

      // The trailing false makes this entry not admin-only, so each player keeps their own value.
      // SnowSpray, SeatAnimation and DebugLog do the same, and every other entry takes the synced
      // default.
      SoundVolume =               BindNumber(
        Effects,
        "SoundVolume",
        0.6f,
        "Volume of the runners' sound (snow hiss, ice song, ground scrape) and the wind " +
        "when riding.",
        0f, 1f,
        false);
      SnowSpray =                 Bind(
        Effects,
        "SnowSpray",
        true,
        "Kick up snow behind the runners when moving fast on snow.",
        false);
      // Any string is accepted, since Bind sets no value list, so a mistyped flag is stored as
      // written.
      SeatAnimation =             Bind(
        Effects,
        "SeatAnimation",
        "emote_sit",
        "Animator flag used while riding: emote_sit sits on the deck with legs forward, " +
        "attach_chair sits upright.",
        false);

      // These multipliers range from 0 to 2, so a value above 1 makes pulling faster than walking
      // freely.
      GroundPullSpeed =           BindNumber(
        Hauling,
        "GroundPullSpeed",
        0.8f,
        "Walk/run speed multiplier while dragging an empty sled over bare ground, on top " +
        "of the runners' own drag.",
        0f, 2f);
      FrozenPullSpeed =           BindNumber(
        Hauling,
        "FrozenPullSpeed",
        0.9f,
        "Speed multiplier while dragging the sled over frozen bare ground, on top of the " +
        "runners' own drag.",
        0f, 2f);
      FloorPullSpeed =            BindNumber(
        Hauling,
        "FloorPullSpeed",
        0.9f,
        "Speed multiplier while dragging the sled over wood or stone floors.",
        0f, 2f);
      LoadPenalty =               BindNumber(
        Hauling,
        "LoadPenalty",
        0.1f,
        "Extra speed lost on bare ground with a fully loaded sled (cargo already makes " +
        "the runners drag harder).",
        0f, 2f);
      FullLoadWeight =            BindNumber(
        Hauling,
        "FullLoadWeight",
        400f,
        "Cargo weight that counts as fully loaded for LoadPenalty.",
        50f, 2000f);
      // The lower bound of 1 means this multiplier can only raise run stamina drain, never lower
      // it below normal.
      GroundStaminaDrain =        BindNumber(
        Hauling,
        "GroundStaminaDrain",
        1.5f,
        "Run stamina drain multiplier while dragging the sled over bare ground.",
        1f, 5f);
      SureFootedPulling = Bind(
        Hauling,
        "SureFootedPulling",
        true,
        "Pulling a sled, you keep your footing where the game takes it away on ice " +
        "(Deep North ice, and with Seasons frozen water shallower than 4 m), as in ice " +
        "shoes: you run with the sled there as on other ice. More than vanilla allows: " +
        "there the vanilla cart can't be pulled at all. Off: vanilla rules, the sled " +
        "drags you to a crawl there.");
      // At 0 or less the hold-back is off.
      AnimalHoldBack =            BindNumber(
        Hauling,
        "AnimalHoldBack",
        3f,
        "With Draft Animals: the most (m/s per second) a harnessed sled is slowed so it " +
        "doesn't run into its animal downhill, or eased along when it falls behind on a " +
        "slope. 0 = off.",
        0f, 10f);
      LevelAnimalHitch =          Bind(
        Hauling,
        "LevelAnimalHitch",
        true,
        "With Draft Animals: the harness point follows the ground under it, so the sled " +
        "isn't lifted or pressed down on uneven ground.");

      // Bounded from 4 to 40 m/s, unlike the friction values, which share the 0 to 2 default
      // range.
      MaxSpeed =                  BindNumber(
        Riding,
        "MaxSpeed",
        16f,
        "Speed (m/s) above which air drag grows steeply.",
        4f, 40f);
      SteerStrength =             BindNumber(
        Riding,
        "SteerStrength",
        1f,
        "How hard A/D turn the sled when you ride it downhill.",
        0f, 4f);
      BrakeFriction =             BindNumber(
        Riding,
        "BrakeFriction",
        0.2f,
        "Extra runner friction while you hold S to brake.",
        0f, 2f);
      // PushImpulse, PushStamina and PushMaxSpeed have separate ranges. A PushMaxSpeed of 0 leaves
      // no speed below which a push-off works.
      PushImpulse =               BindNumber(
        Riding,
        "PushImpulse",
        1f,
        "Speed (m/s) one push-off adds, at low speed: one push per press of W, like a " +
        "kick; on a sled that has stopped, S kicks back the same way.",
        0f, 3f);
      PushStamina =               BindNumber(
        Riding,
        "PushStamina",
        6f,
        "Stamina one push-off costs.",
        0f, 30f);
      PushMaxSpeed =              BindNumber(
        Riding,
        "PushMaxSpeed",
        3f,
        "Pushing off works below this speed (m/s), in the direction of the push.",
        0f, 15f);
      CrashMinSpeed =             BindNumber(
        Riding,
        "CrashMinSpeed",
        6f,
        "Impact speed (m/s) from which hitting something damages the sled and what it hits.",
        1f, 40f);
      CrashMaxSpeed =             BindNumber(
        Riding,
        "CrashMaxSpeed",
        14f,
        "Impact speed (m/s) of full crash damage.",
        1f, 60f);

      // Every friction and grip entry in this group uses the 0 to 2 range and shows as advanced,
      // because Attributes flags the Surfaces section.
      SnowFriction =              BindNumber(
        Surfaces,
        "SnowFriction",
        0.06f,
        "Runner friction along the sled on packed snow (mountains, Deep North).",
        0f, 2f);
      PowderFriction =            BindNumber(
        Surfaces,
        "PowderFriction",
        0.15f,
        "Runner friction in deep Deep North powder.",
        0f, 2f);
      IceFriction =               BindNumber(
        Surfaces,
        "IceFriction",
        0.012f,
        "Runner friction on ice.",
        0f, 2f);
      FrozenGroundFriction =      BindNumber(
        Surfaces,
        "FrozenGroundFriction",
        0.25f,
        "Runner friction on frozen bare ground: snow-free (dirt-cleared) ground in the " +
        "cold biomes, or anywhere a seasons mod has winter.",
        0f, 2f);
      WoodFriction =              BindNumber(
        Surfaces,
        "WoodFriction",
        0.22f,
        "Runner friction on wooden floors and ramps.",
        0f, 2f);
      StoneFriction =             BindNumber(
        Surfaces,
        "StoneFriction",
        0.35f,
        "Runner friction on stone and metal floors, rock, and paved roads in the cold biomes.",
        0f, 2f);
      GroundFriction =            BindNumber(
        Surfaces,
        "GroundFriction",
        0.55f,
        "Runner friction on bare, unfrozen ground: grass, dirt, sand.",
        0f, 2f);
      RunnerGrip =                BindNumber(
        Surfaces,
        "RunnerGrip",
        0.6f,
        "Sideways friction of the runners: how well the sled holds its line on slopes and in turns.",
        0f, 2f);
      IceGrip =                   BindNumber(
        Surfaces,
        "IceGrip",
        0.15f,
        "Sideways friction of the runners on ice.",
        0f, 2f);

      // The 10 to 200 range keeps the empty sled's mass above zero.
      BaseMass =                  BindNumber(
        Physics,
        "BaseMass",
        40f,
        "Empty sled mass. Cargo adds 10% of its weight, like the cart.",
        10f, 200f);
      // The saved key is AirResistance, not the field name. By its unit the force is AirDrag times
      // speed squared: the default 0.12 at 10 m/s gives 0.12 × 100 = 12 N, and at 16 m/s about
      // 30.7 N.
      AirDrag =                   BindNumber(
        Physics,
        "AirResistance",
        0.12f,
        "Air drag (N per (m/s)²) of a sled with a rider. MaxSpeed tops out a downhill run; " +
        "this is what a sled coasting on the flat loses.",
        0f, 5f);
      Stability =                 BindNumber(
        Physics,
        "Stability",
        1f,
        "How hard the sled keeps itself level with the ground under it (and flat in the " +
        "air), against tipping over on bumps. 0 = none.",
        0f, 3f);
      StaticFrictionSpeed =       BindNumber(
        Physics,
        "StaticFrictionSpeed",
        1.5f,
        "Below this speed (m/s) a sled nobody pulls or rides is held by the runners' " +
        "static friction (they settle into the snow), so it stays put on a slope; not on ice.",
        0f, 10f);
      SteerResponse =             BindNumber(
        Physics,
        "SteerResponse",
        20f,
        "How quickly the sled answers A/D (turn rate gain); the runners' grip fights it.",
        1f, 60f);
      // Limited to 20 to 89 degrees, so a slope of 90 degrees always counts as steeper than
      // CliffAngle.
      CliffAngle =                BindNumber(
        Physics,
        "CliffAngle",
        52f,
        "Slopes steeper than this (degrees) in the cold biomes are bare rock, not snow.",
        20f, 89f);
      PowderDepth =               BindNumber(
        Physics,
        "PowderDepth",
        0.3f,
        "Deep North snow deeper than this (m) is powder.",
        0f, 2f);
      // Shown as advanced because it sits in the Physics section, though it changes logging, not
      // physics.
      DebugLog =                  Bind(
        Physics,
        "DebugLog",
        false,
        "Log the surface and forces under the sled once a second.",
        false);
    }

    /// <summary>
    /// Called once per bind, so each entry takes the current m_order and lowers it for the next.
    /// IsAdvanced is true only for the Surfaces and Physics sections, and IsAdminOnly mirrors the
    /// synced argument.
    /// </summary>
    private ConfigurationManagerAttributes Attributes(string section, bool synced)
    {
      return new ConfigurationManagerAttributes
      {
        IsAdminOnly = synced,
        IsAdvanced = section == Surfaces || section == Physics,
        Order = m_order--
      };
    }

    /// <summary>
    /// Defaults to the 0 to 2 range and synced, so the friction entries only pass section, key,
    /// value and description. Callers that pass synced must also pass min and max, since they come
    /// before it.
    /// </summary>
    private ConfigEntry<float> BindNumber(string section, string key, float value, string description, float min = 0f, float max = 2f, bool synced = true)
    {
      return m_config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), Attributes(section, synced)));
    }

    /// <summary>
    /// T comes from the default value, so a string default makes a string entry and true makes a
    /// bool entry. The null value list means any value of T is accepted.
    /// </summary>
    private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, bool synced = true)
    {
      return m_config.Bind(section, key, value, new ConfigDescription(description, null, Attributes(section, synced)));
    }

    // With Seasons or Seasonality installed, a non-empty SeasonalRecipe replaces Recipe.
    public string ActiveRecipe(out bool seasonal)
    {
      // A whitespace-only SeasonalRecipe counts as empty. For example, with Seasons installed and
      // SeasonalRecipe set to spaces, seasonal is false and Recipe is returned. The out flag tells
      // the caller which of the two strings it got.
      seasonal = (SeasonsCompat.Installed || SeasonalityCompat.Installed) &&
                  !string.IsNullOrWhiteSpace(SeasonalRecipe.Value);
      return seasonal ? SeasonalRecipe.Value : Recipe.Value;
    }

    /// <summary>
    /// A lazy iterator: nothing is split or logged until a caller enumerates it, and each
    /// enumeration splits and warns again. A null recipe throws at Split once enumeration starts.
    /// Repeated item names are yielded separately, not merged.
    /// </summary>
    public IEnumerable<KeyValuePair<string, int>> ParseRecipe(string recipe)
    {
      foreach (string part in recipe.Split(','))
      {
        // Entries may carry spaces around names and amounts. For example, "Wood:20, Iron :4"
        // yields ("Wood", 20) and ("Iron", 4), and item names are not checked against the game
        // here.
        string[] pair = part.Split(':');
        // A part is used only with exactly one colon and a whole amount above zero. "Iron:0",
        // "Iron:-1", "Iron:4:2" and "Iron" are skipped with a warning. A blank part, as from an
        // empty recipe or a trailing comma, is skipped silently, and no warning is logged while
        // Plugin.Log is null.
        if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out int amount) && amount > 0)
          yield return new KeyValuePair<string, int>(pair[0].Trim(), amount);
        else if (part.Trim().Length > 0)
          Plugin.Log?.LogWarning($"Ignoring recipe entry '{part}', expected ItemName:amount");
      }
    }
  }
}
