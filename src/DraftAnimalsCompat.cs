using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// Draft Animals' <c>CartHitch</c> lets harnessed animals pull carts; when it's there,
/// the sled gets its own instance of it.
/// </summary>
internal static class DraftAnimalsCompat
{
    public const string Guid = "draftanimals";

    private const string HitchTypeName = "DraftAnimals.CartHitch";
    private const string SeatName = "da_seat";

    private static Type s_hitchType;
    private static PropertyInfo s_isHitched;

    public static bool Installed { get; private set; }

    public static void Init()
    {
        // A listed plugin without a live instance counts as absent.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;

        // Installed stays true even if the lookup below fails; Ready decides whether the hitch is
        // used.
        Installed = true;
        try
        {
            // Found by name through reflection, so this assembly needs no reference to Draft
            // Animals.
            s_hitchType = info.Instance.GetType().Assembly.GetType(HitchTypeName);
            s_isHitched = s_hitchType?.GetProperty("IsHitched",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Plugin.Log.LogInfo(s_hitchType != null && s_isHitched != null
                ? $"Draft Animals {info.Metadata.Version} found: harnessed animals pull the sled too"
                : $"Draft Animals {info.Metadata.Version} found, but its internals changed; it can't hitch the sled");
        }
        catch (Exception e)
        {
            // Clearing the type is enough to make Ready false.
            s_hitchType = null;
            Plugin.Log.LogWarning("Draft Animals support disabled: " + e.Message);
        }
    }

    private static bool Ready => s_hitchType != null && s_isHitched != null;

    public static Component HitchOf(GameObject vehicle) =>
        Ready && vehicle != null ? vehicle.GetComponent(s_hitchType) : null;

    public static bool IsHitched(Component hitch)
    {
        if (hitch == null || !Ready) return false;
        // Any failure of the getter reads as not hitched.
        try { return (bool)s_isHitched.GetValue(hitch); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Gives the sled prefab a hitch and, where the cart has one, a copy of its seat.
    /// </summary>
    public static void FitSled(ZNetScene scene)
    {
        if (!Ready || scene == null) return;
        try
        {
            var sled = PrefabManager.Instance.GetPrefab("WinterSled");
            var cart = scene.GetPrefab("Cart");
            // Fitting needs the cart to carry the hitch already, which the patch order below
            // provides.
            if (sled == null || cart == null || cart.GetComponent(s_hitchType) == null) return;
            // ZNetScene.Awake runs on every scene load; the prefab is fitted only once.
            if (sled.GetComponent(s_hitchType) != null) return; // already fitted

            // The cart's seat, copied onto the sled a little lower.
            var cartSeat = cart.transform.Find(SeatName);
            if (cartSeat != null)
            {
                // Parented to the sled prefab, keeping the cart seat's local transform before it
                // is lowered by BodyDrop, like the rest of the cart's body on the sled.
                var seat = UnityEngine.Object.Instantiate(cartSeat.gameObject, sled.transform, false);
                // Keeps the cart seat's name instead of the "(Clone)" suffix Unity adds.
                seat.name = SeatName;
                seat.transform.localPosition = cartSeat.localPosition + Vector3.down * SledBuilder.BodyDrop;
            }

            sled.AddComponent(s_hitchType);
            Plugin.Log.LogInfo("Draft Animals: the sled has a hitch" + (cartSeat != null ? " and a driver's bench" : ""));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Draft Animals: fitting the sled failed: " + e.Message);
        }
    }
}

/// <summary>
/// Runs after Draft Animals' own patch, so the cart already carries its hitch.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
[HarmonyAfter(DraftAnimalsCompat.Guid)]
internal static class FitSledForDraftAnimals
{
    private static void Postfix(ZNetScene __instance) => DraftAnimalsCompat.FitSled(__instance);
}
