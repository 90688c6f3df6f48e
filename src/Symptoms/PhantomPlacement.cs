using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Sanity.Symptoms;

/// <summary>
///     Helpers for placing phantom actors: nav mesh sampling, walkable distance, and where
///     a point lies relative to the player's view.
/// </summary>
internal static class PhantomPlacement
{
    /// <summary>
    /// The lower edge of the rear arc. RandomBehindDirection uses 100 to 260 degrees, a 160-degree
    /// arc centred straight behind.
    /// </summary>
    internal const float BehindMinAngle = 100f;

    /// <summary>
    ///     Where "ahead" is: the camera's heading, falling back to the body's. Vertical tilt
    ///     is dropped, so a player staring at the floor still places the phantom forward and level.
    /// </summary>
    internal static Vector3 LookDirection(PlayerControllerB player)
    {
        var heading = Flat(player.gameplayCamera.transform.forward);
        return heading != Vector3.zero ? heading : Flat(player.transform.forward);
    }

    /// <summary>
    ///     A heading 100-260 degrees off the look direction: rear and rear diagonals.
    /// </summary>
    internal static Vector3 RandomBehindDirection(Vector3 lookDirection)
    {
        var angle = Random.Range(BehindMinAngle, 260f);
        return Quaternion.AngleAxis(angle, Vector3.up) * lookDirection;
    }

    /// <summary>
    ///     Snaps a candidate onto the nav mesh and rejects it if the snap landed on another
    ///     level or too close to the origin.
    /// </summary>
    internal static bool TrySample(Vector3 origin, Vector3 point, float heightTolerance, float minFlatDistance, out Vector3 floor)
    {
        floor = Vector3.zero;
        // A candidate farther than 3 m from any nav mesh is rejected.
        if (!NavMesh.SamplePosition(point, out var hit, 3f, NavMesh.AllAreas)) return false;
        // Sampling can snap to a floor above or below. The height check keeps the result on the
        // origin's level.
        if (Mathf.Abs(hit.position.y - origin.y) > heightTolerance) return false;
        if (FlatDistance(origin, hit.position) < minFlatDistance) return false;
        floor = hit.position;
        return true;
    }

    /// <summary>
    ///     Walkable distance from a floor point along a direction: the whole distance when
    ///     the nav mesh is clear, the distance to the edge when the nav mesh raycast hits one.
    /// </summary>
    internal static float ClearWalk(Vector3 floor, Vector3 direction, float maxDistance)
    {
        var end = floor + direction * maxDistance;
        // On a hit, the distance to the first nav mesh edge or blocked point. Otherwise the full
        // length is walkable.
        return NavMesh.Raycast(floor, end, out var hit, NavMesh.AllAreas) ? hit.distance : maxDistance;
    }

    /// <summary>The nav mesh point under the player's feet, within 2 m, or not.</summary>
    internal static bool TryFloorUnder(PlayerControllerB player, out Vector3 floor)
    {
        floor = Vector3.zero;
        if (!NavMesh.SamplePosition(player.transform.position, out var hit, 2f, NavMesh.AllAreas)) return false;
        floor = hit.position;
        return true;
    }

    internal static float FlatDistance(Vector3 a, Vector3 b)
    {
        var delta = b - a;
        delta.y = 0f;
        return delta.magnitude;
    }

    internal static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        // A near-vertical or zero vector returns zero instead of a normalized noise direction.
        // Callers test for zero.
        return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.zero;
    }

    /// <summary>
    ///     Offset from the player's looking direction, for telemetry: 0 dead ahead,
    ///     up to 180 strictly behind. Flat, so vertical doesn't count.
    /// </summary>
    internal static float AngleFromLook(PlayerControllerB player, Vector3 position)
    {
        var toward = Flat(position - player.transform.position);
        // A point directly above or below the player counts as dead ahead.
        if (toward == Vector3.zero) return 0f;
        return Vector3.Angle(LookDirection(player), toward);
    }

    /// <summary>
    ///     "behind", "left" or "right" of the player's camera heading.
    /// </summary>
    internal static string Side(PlayerControllerB player, Vector3 position)
    {
        var sign = Vector3.SignedAngle(Flat(player.gameplayCamera.transform.forward),
            Flat(position - player.transform.position), Vector3.up);
        // Past 150 degrees either way counts as behind, a 60-degree rear wedge. Everything else is
        // split into left and right by sign.
        if (Mathf.Abs(sign) > 150f) return "behind";
        return sign > 0f ? "right" : "left";
    }
}
