/*
 * On clients that don't own a character, runs after the game syncs animator parameters. It reads
 * the seat pose bools from the character's ZDO and sets them on the character's animator. The pose
 * list holds two built-in seat animations plus the configured one, and it is rebuilt when that
 * setting changes. A weak table per ZSyncAnimation caches whether it belongs to a Player and which
 * poses are on, so SetBool runs only on a change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace WinterSled;

/// <summary>
/// After ZSyncAnimation.SyncParameters, the seated poses stored in the ZDO are applied to
/// remote players, who would otherwise show standing on a sled. Only the poses a sled
/// seat may set are driven, and only when their value changes.
/// </summary>
[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SyncParameters))]
internal static class RemoteSeatPose
{
    /// ZDO.Set(int, bool) stores under the key plus this salt.
    internal const int ZdoSalt = 438569;

    private const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.Instance | BindingFlags.Static |
                                             BindingFlags.DeclaredOnly;

    private static int[] s_known;
    private static string s_configured;
    private static int[] s_poses;

    private static bool Prepare()
    {
        string problem;
        try { problem = typeof(ZSyncAnimation).GetMethod(nameof(ZSyncAnimation.SyncParameters), AllDeclared) != null ? null : "not found"; }
        catch (AmbiguousMatchException) { problem = "overloaded"; }
        if (problem == null) return true;

        Plugin.Log?.LogWarning($"ZSyncAnimation.SyncParameters {problem} (game update?): " +
                               "other players on a sled will show standing");
        return false;
    }

    private static int[] Poses()
    {
        var configured = Plugin.Cfg?.SeatAnimation.Value;
        if (s_poses == null || configured != s_configured)
        {
            s_known ??= new[] { ZSyncAnimation.GetHash("emote_sit"), ZSyncAnimation.GetHash("attach_chair") };
            s_configured = configured;
            var extra = string.IsNullOrEmpty(configured) ? 0 : ZSyncAnimation.GetHash(configured);
            // An empty name, a name hashing to 0, or a name already known reuses s_known. Any
            // other name yields a three-entry array.
            s_poses = extra == 0 || Array.IndexOf(s_known, extra) >= 0 ? s_known : new[] { s_known[0], s_known[1], extra };
        }
        return s_poses;
    }

    private sealed class Shown
    {
        public readonly bool IsPlayer;
        public readonly HashSet<int> On = new();

        public Shown(bool isPlayer) => IsPlayer = isPlayer;
    }

    /// <summary>
    /// Weak keys let entries vanish with their ZSyncAnimation, so destroyed characters need no
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<ZSyncAnimation, Shown> s_shown = new();

    private static void Postfix(ZSyncAnimation __instance)
    {
        var nview = __instance.m_nview;
        var zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null || nview.IsOwner()) return;

        // Only players get the pose.
        var shown = s_shown.GetValue(__instance, z => new Shown(z.GetComponent<Player>() != null));
        if (!shown.IsPlayer) return;

        var animator = __instance.m_animator;
        foreach (var pose in Poses())
        {
            var wanted = zdo.GetInt(ZdoSalt + pose) != 0;
            // Poses never turned on stay untouched, so animator values set elsewhere aren't
            // overwritten with false.
            if (wanted != shown.On.Contains(pose))
            {
                if (wanted) shown.On.Add(pose); else shown.On.Remove(pose);
                animator.SetBool(pose, wanted);
            }
        }
    }
}
