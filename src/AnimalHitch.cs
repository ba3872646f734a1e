/*
 * On the owning client, each physics step takes the first joint whose connected body is a
 * non-player Character and shifts that joint's connected anchor so the hitch follows the ground.
 * Raycasts under the animal's feet and under the hitch feed LevelHeight, and the result is turned
 * back into the animal's local space before it is written to the joint. AddAnimalHitch puts the
 * component on every Vagon that lacks one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// Keeps the joint to a hitched animal following the ground: the hitch point's height
/// tracks the ground under it, shifted at most MaxShift from the ground at the animal's feet.
/// </summary>
internal class AnimalHitch : MonoBehaviour
{
    public const float MaxShift = 1.5f;

    private static int s_groundMask;

    /// <summary>
    /// Reused on each step so GetComponents fills it instead of allocating a new list.
    /// </summary>
    private readonly List<ConfigurableJoint> m_joints = new List<ConfigurableJoint>(2);
    private ZNetView m_nview;
    private ConfigurableJoint m_joint;
    /// <summary>
    /// The anchor as last set by others. Levelling always starts from it, so repeated steps don't
    /// stack their shifts.
    /// </summary>
    private Vector3 m_modAnchor;
    private Vector3 m_levelled;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void FixedUpdate()
    {
        if (!Plugin.Cfg.LevelAnimalHitch.Value || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;

        GetComponents(m_joints);
        ConfigurableJoint joint = null;
        Character animal = null;
        foreach (var candidate in m_joints)
        {
            if (candidate != null && candidate.connectedBody != null
                && candidate.connectedBody.TryGetComponent(out Character character) && !character.IsPlayer())
            {
                joint = candidate;
                animal = character;
                break;
            }
        }
        if (joint == null)
        {
            // Forgetting the joint makes a returning joint count as new, so its anchor is read
            // again.
            m_joint = null;
            return;
        }

        // A new joint, or an anchor set by someone else: that anchor is the one to level.
        if (joint != m_joint || joint.connectedAnchor != m_levelled)
        {
            m_joint = joint;
            m_modAnchor = joint.connectedAnchor;
        }

        var feet = animal.transform.position;
        var hitch = animal.transform.TransformPoint(m_modAnchor);
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        if (!GroundBelow(feet, out var groundAtFeet) || !GroundBelow(hitch, out var groundAtHitch)) return;

        // Example: feet at 10, anchor height 1, ground at 10 under the feet and 12.5 under the
        // hitch gives 10 + 1 + 1.5 = 12.5, because the 2.5 difference is clamped to MaxShift.
        hitch.y = LevelHeight(feet.y, m_modAnchor.y, groundAtFeet, groundAtHitch, MaxShift);
        m_levelled = animal.transform.InverseTransformPoint(hitch);
        joint.connectedAnchor = m_levelled;
    }

    private static bool GroundBelow(Vector3 point, out float height)
    {
        // The ray starts 3.5 above the point and reaches 5.5 below it. A miss on either cast skips
        // levelling for this step.
        var found = Physics.Raycast(point + Vector3.up * 3.5f, Vector3.down, out var hit, 9f, s_groundMask);
        height = found ? hit.point.y : 0f;
        return found;
    }

    public static float LevelHeight(float feetY, float height, float groundAtFeet, float groundAtHitch, float maxShift) =>
        feetY + height + Mathf.Clamp(groundAtHitch - groundAtFeet, -maxShift, maxShift);
}

[HarmonyPatch(typeof(Vagon), nameof(Vagon.Awake))]
internal static class AddAnimalHitch
{
    private static void Postfix(Vagon __instance)
    {
        if (!__instance.GetComponent<AnimalHitch>())
            __instance.gameObject.AddComponent<AnimalHitch>();
    }
}
