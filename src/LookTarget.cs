/*
 * Searches the scene's live network instances rather than using physics queries, so objects
 * without colliders can still be picked.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tractor;

// Finds an object in front of the player by searching a sphere that touches the eye and is pushed
// out along the look direction. The radius doubles over up to three stages; the first stage that
// finds anything wins. Within a sphere the nearest object with a renderer is preferred, then one
// with neither renderer nor collider, then one with a collider.
public static class LookTarget
{
    private const int MaxStages = 3;

    private readonly static FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
    /// <summary>
    /// Ensures the missing-field error is logged once, not every time a search runs.
    /// </summary>
    private static bool _reportedMissingField;

    private static Dictionary<ZDO, ZNetView> GetInstances(ZNetScene scene)
    {
        if (InstancesField == null)
        {
            if (!_reportedMissingField)
            {
                _reportedMissingField = true;
                Tractor.LogError("Look target disabled, cannot find ZNetScene.m_instances.");
            }
            return null;
        }
        // Returns null if the field holds something other than this dictionary type, which
        // FindInFront treats as no target.
        return InstancesField.GetValue(scene) as Dictionary<ZDO, ZNetView>;
    }

    public static ZNetView FindInFront(Player player, float baseRadius)
    {
        if (!player || !ZNetScene.instance) return null;

        // Without an eye transform, the eye is taken to be 1.5 m above the player's origin.
        Vector3 eye = player.m_eye ? player.m_eye.position : player.transform.position + Vector3.up * 1.5f;
        Vector3 dir = player.GetLookDir();
        // A near-zero look direction cannot be normalized meaningfully, so no search is made.
        if (dir.sqrMagnitude < 0.001f) return null;
        dir.Normalize();

        Dictionary<ZDO, ZNetView> instances = GetInstances(ZNetScene.instance);
        if (instances == null) return null;
        for (int stage = 0; stage < MaxStages; stage++)
        {
            // The radius doubles each stage while the center moves out by the same amount, so the
            // sphere always touches the eye: a base of 2 gives radii 2, 4 and 8, centered 2, 4 and
            // 8 m ahead.
            float radius = baseRadius * (1 << stage);
            ZNetView hit = FindInSphere(instances, eye + dir * radius, radius, player);
            if (hit) return hit;
        }
        return null;
    }

    private static ZNetView FindInSphere(Dictionary<ZDO, ZNetView> instances, Vector3 center, float radius, Player player)
    {
        float rangeSq = radius * radius;
        Transform playerTransform = player.transform;
        ZNetView bestWithCollider = null;
        float bestWithColliderDistance = float.MaxValue;
        ZNetView bestWithRenderer = null;
        float bestWithRendererDistance = float.MaxValue;
        ZNetView bestAny = null;
        float bestAnyDistance = float.MaxValue;

        foreach (ZNetView view in instances.Values)
        {
            if (!view || !view.IsValid()) continue;

            Transform viewTransform = view.transform;
            // Excludes the player and anything parented under it, such as held or attached
            // objects.
            if (viewTransform == playerTransform || viewTransform.IsChildOf(playerTransform)) continue;

            float distanceSq = (viewTransform.position - center).sqrMagnitude;
            if (distanceSq > rangeSq) continue;

            // An object with any collider, even an inactive one, lands in the collider bucket
            // regardless of whether it also has a renderer.
            if (view.GetComponentInChildren<Collider>(true))
            {
                if (distanceSq >= bestWithColliderDistance) continue;
                bestWithCollider = view;
                bestWithColliderDistance = distanceSq;
            }
            else if (view.GetComponentInChildren<Renderer>(true))
            {
                if (distanceSq >= bestWithRendererDistance) continue;
                bestWithRenderer = view;
                bestWithRendererDistance = distanceSq;
            }
            else if (distanceSq < bestAnyDistance)
            {
                bestAny = view;
                bestAnyDistance = distanceSq;
            }
        }

        // Picks renderer-only first, then objects with neither component, and an object with a
        // collider only when nothing else is in range.
        return bestWithRenderer ?? bestAny ?? bestWithCollider;
    }
}
