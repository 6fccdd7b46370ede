/*
 * Picks a navmesh spot where something can stand out of the living players' sight, scoring
 * candidates and keeping the best one. TryFind draws candidates in three stages: the level's own
 * points, points inside navmesh triangles, then spots behind each player. Each candidate goes to
 * Consider, which snaps it to the navmesh, checks for free standing room, rejects spots near
 * players and scores the rest. Cursors persist between calls, so successive searches walk
 * different points. The triangle cache is rebuilt on a scene change and retried at most once per
 * second while empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace FalseFriend;

internal sealed class NaturalSpawnLocator
{
    /// <summary>
    /// triangleCursor moves by triangleStep, which is coprime with the triangle count, so a pass
    /// touches every triangle once; trianglePassCount counts steps within the pass and
    /// triangleVariant picks which interior point is used.
    /// </summary>
    private int triangleCursor;
    private int triangleStep = 1;
    private int trianglePassCount;
    private int triangleVariant;
    private int nativeCursor;
    private Vector3[] vertices = Array.Empty<Vector3>();
    private int[] indices = Array.Empty<int>();
    /// <summary>
    /// Compared with the active scene handle in EnsureCache; a mismatch resets every cursor and the
    /// cache.
    /// </summary>
    private int scene = int.MinValue;
    private float nextCacheAttempt;
    /// <summary>
    /// Caps Consider calls per search. Earlier stages stop at 96, leaving room for the
    /// behind-player stage.
    /// </summary>
    private const int SampleBudget = 128;
    private const int BehindBudget = 32;
    private readonly Collider[] overlaps = new Collider[64];
    private readonly RaycastHit[] sightHits = new RaycastHit[32];
    /// <summary>
    /// A fixed seed makes the random triangle points repeat in the same order for each new locator.
    /// </summary>
    private readonly System.Random sampleRandom = new(0x4E6176);
    private NavMeshPath? path;
    private bool found;
    private bool bestHidden;
    private float bestScore;
    private Vector3 bestPosition;
    private bool hasPlayerFloor;
    private Vector3 playerFloor;
    private int pathBudget;

    /// <summary>
    /// Best-candidate fields are not touched here; TryFind clears them at the start of every
    /// search.
    /// </summary>
    internal void Reset()
    {
        vertices = Array.Empty<Vector3>();
        indices = Array.Empty<int>();
        scene = int.MinValue;
        triangleCursor = trianglePassCount = triangleVariant = nativeCursor = 0;
        triangleStep = 1;
        nextCacheAttempt = 0f;
        Array.Clear(overlaps, 0, overlaps.Length);
        Array.Clear(sightHits, 0, sightHits.Length);
        path?.ClearCorners();
    }

    internal bool TryFind(IList<PlayerAvatar> living, out Vector3 position)
    {
        position = Vector3.zero;
        if (living == null || living.Count == 0 || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
            return false;
        EnsureCache();
        found = false;
        bestHidden = false;
        bestScore = float.NegativeInfinity;
        hasPlayerFloor = false;
        // At most eight path calculations per search, since CalculatePath is the costliest check.
        pathBudget = 8;
        int samples = 0;
        // Up to four live players are tried, and the first within 2 units of the navmesh sets the
        // path target. These tries count toward the shared samples total.
        for (int p = 0; p < living.Count && samples < 4; p++)
            if (living[p])
            { samples++; if (NavMesh.SamplePosition(GameBridge.Position(living[p]), out NavMeshHit h, 2f, NavMesh.AllAreas)) { playerFloor = h.position; hasPlayerFloor = true; break; } }

        List<LevelPoint> nativePoints = SemiFunc.LevelPointsGetAll();
        if (nativePoints != null && nativePoints.Count > 0)
        {
            int count = nativePoints.Count;
            // With 50 points the stride is 47, so the cursor runs 0, 47, 44, 41 and so on,
            // visiting all 50 before repeating.
            int stride = Stride(count);
            nativeCursor %= count;
            int nativeTested = Math.Min(36, count);
            for (int tested = 0; tested < nativeTested && samples < 96; tested++)
            {
                LevelPoint point = nativePoints[nativeCursor];
                nativeCursor = (nativeCursor + stride) % count;
                if (!point) continue;
                bool truckPoint = point.Truck || point.Room && point.Room.Truck;
                // Truck points get a 60 penalty and other points a 25 bonus.
                Consider(point.transform.position, 0.8f, nativeBias: truckPoint ? -60f : 25f, living, ref samples);
            }
        }

        for (int tested = 0; tested < 96 && samples < 96; tested++)
        {
            if (!NextTrianglePoint(out Vector3 candidate)) break;
            Consider(candidate, 0.65f, 0f, living, ref samples);
        }

        // The behind-player stage runs only when nothing was found or the best spot is still
        // visible.
        if (!found || !bestHidden)
        {
            int behind = 0;
            for (int r = 0; r < 8 && behind < BehindBudget && samples < SampleBudget; r++)
                foreach (PlayerAvatar player in living)
                    if (player && behind < BehindBudget && samples < SampleBudget)
                    {
                        Vector3 forward = player.transform.forward;
                        if (player == PlayerAvatar.instance && Camera.main) forward = Camera.main.transform.forward;
                        forward.y = 0f;
                        if (forward.sqrMagnitude < .001f) forward = Vector3.forward;
                        forward.Normalize();
                        // Over r = 0 to 7 the angle cycles 0, -45, 45 and the distance steps 5, 3,
                        // 1.9. So r = 4 is 45 degrees left of straight behind at 3 units.
                        float angle = r % 3 == 0 ? 0f : r % 3 == 1 ? -45f : 45f;
                        float distance = r < 3 ? 5f : r < 6 ? 3f : 1.9f;
                        Vector3 direction = Quaternion.Euler(0f, angle, 0f) * -forward;
                        behind++;
                        Consider(GameBridge.Position(player) + direction * distance, r < 6 ? 1.5f : .65f, -10f, living, ref samples);
                    }
        }

        if (!found) return false;
        position = bestPosition;
        return true;
    }

    private void EnsureCache()
    {
        int activeScene = SceneManager.GetActiveScene().handle;
        if (scene != activeScene) { Reset(); scene = activeScene; }
        // The cache counts as present once it holds at least one triangle's indices and some
        // vertices.
        if ((indices.Length >= 3 && vertices.Length > 0) || Time.unscaledTime < nextCacheAttempt) return;
        nextCacheAttempt = Time.unscaledTime + 1f;
        NavMeshTriangulation tri = NavMesh.CalculateTriangulation();
        vertices = tri.vertices ?? Array.Empty<Vector3>();
        indices = tri.indices ?? Array.Empty<int>();
        int triangles = indices.Length / 3;
        if (triangles > 0) triangleStep = Stride(triangles);
    }

    private bool NextTrianglePoint(out Vector3 position)
    {
        position = Vector3.zero;
        int triangles = indices.Length / 3;
        if (triangles == 0 || vertices.Length == 0) return false;
        int baseIndex = triangleCursor * 3;
        triangleCursor = (triangleCursor + triangleStep) % triangles;
        int variant = triangleVariant;
        // After each full pass the variant advances: centroid, then points weighted toward each
        // corner in turn, then random points from variant 4 on.
        if (++trianglePassCount >= triangles) { trianglePassCount = 0; triangleVariant = Math.Min(triangleVariant + 1, 4); }
        int a = indices[baseIndex], b = indices[baseIndex + 1], c = indices[baseIndex + 2];
        // A bad index yields a NaN point instead of false, so the caller's loop continues.
        // Consider screens candidates with GameBridge.Finite before sampling.
        if ((uint)a >= (uint)vertices.Length || (uint)b >= (uint)vertices.Length || (uint)c >= (uint)vertices.Length)
        { position = new Vector3(float.NaN, 0f, 0f); return true; }
        Vector3 va = vertices[a], vb = vertices[b], vc = vertices[c];
        if (variant >= 4)
        {
            float r1 = (float)sampleRandom.NextDouble(), r2 = (float)sampleRandom.NextDouble();
            // Folding pairs whose sum exceeds 1 back into the triangle keeps random points spread
            // evenly over it.
            if (r1 + r2 > 1f) { r1 = 1f - r1; r2 = 1f - r2; }
            position = va + (vb - va) * r1 + (vc - va) * r2;
            return true;
        }
        position = variant switch
        {
            0 => (va + vb + vc) / 3f,
            1 => va * .6f + vb * .2f + vc * .2f,
            2 => va * .2f + vb * .6f + vc * .2f,
            _ => va * .2f + vb * .2f + vc * .6f,
        };
        return true;
    }

    private void Consider(Vector3 candidate, float radius, float nativeBias,
        IList<PlayerAvatar> living, ref int samples)
    {
        if (samples >= SampleBudget || !GameBridge.Finite(candidate)) return;
        samples++;
        if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, radius, NavMesh.AllAreas)) return;
        if (!GameBridge.Finite(hit.position) || !Clear(hit.position)) return;
        float nearest = float.PositiveInfinity;
        bool hasPlayer = false;
        foreach (PlayerAvatar player in living)
            if (player)
                { hasPlayer = true; float distance = Vector3.Distance(hit.position, GameBridge.Position(player)); if (distance < 1.5f) return; nearest = Mathf.Min(nearest, distance); }
        if (!hasPlayer) return;
        bool hidden = Hidden(hit.position, living);
        // A spot 10 units from the nearest player, at a non-truck level point and hidden, scores
        // 10 + 25 + 500 + 80 = 615. A complete path adds 100, so hiddenness dominates.
        float score = Mathf.Min(nearest, 45f) + nativeBias + (hidden ? 500f : 0f) + (nearest >= 7f ? 80f : 0f);
        // The budget is decremented only when a player floor exists, because of short-circuit
        // evaluation.
        if (hasPlayerFloor && pathBudget-- > 0)
            { path ??= new NavMeshPath(); if (NavMesh.CalculatePath(hit.position, playerFloor, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete) score += 100f; }
        if (!found || score > bestScore)
        {
            found = true;
            bestPosition = hit.position;
            bestScore = score;
            bestHidden = hidden;
        }
    }

    private bool Clear(Vector3 foot)
    {
        // The capsule runs from 0.05 to 1.55 above the foot.
        int n = Physics.OverlapCapsuleNonAlloc(foot + Vector3.up * .38f, foot + Vector3.up * 1.22f,
            .33f, overlaps, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        // A full buffer may hide further overlaps, so the spot is treated as blocked.
        if (n >= overlaps.Length) return false;
        for (int i = 0; i < n; i++)
        {
            Collider c = overlaps[i];
            if (!c || c.GetComponentInParent<MimicActor>()) continue;
            // Colliders whose top is within 0.08 of the foot are floor, not obstacles.
            if (c.bounds.max.y > foot.y + .08f) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true only if every player either faces away (dot 0.15 or less, about 81 degrees or
    /// more off forward) or has a sight line to 1 unit above the foot blocked by a collider not
    /// belonging to a player or MimicActor.
    /// </summary>
    private bool Hidden(Vector3 foot, IList<PlayerAvatar> living)
    {
        foreach (PlayerAvatar player in living)
        {
            if (!player) continue;
            Vector3 eye = GameBridge.Position(player) + Vector3.up * 1.3f;
            Vector3 toFoot = foot + Vector3.up - eye;
            Vector3 forward = player.transform.forward;
            if (player == PlayerAvatar.instance && Camera.main)
                forward = Camera.main.transform.forward;
            if (Vector3.Dot(forward, toFoot.normalized) <= .15f) continue;
            int n = Physics.RaycastNonAlloc(eye, toFoot.normalized, sightHits, toFoot.magnitude,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            // A full hit buffer is treated as unreliable, so the spot counts as visible.
            if (n >= sightHits.Length) return false;
            bool hit = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = sightHits[i].collider;
                if (c && !c.GetComponentInParent<PlayerAvatar>() && !c.GetComponentInParent<PlayerController>()
                        && !c.GetComponentInParent<MimicActor>())
                { hit = true; break; }
            }
            if (!hit) return false;
        }
        return true;
    }

    /// <summary>
    /// Picks 97 mod count and increases it until it is coprime with count. For example, 97 gives 1,
    /// 10 gives 7 and 50 gives 47.
    /// </summary>
    private static int Stride(int count)
    {
        if (count <= 1) return 1;
        int stride = 97 % count;
        if (stride == 0) stride = 1;
        while (GreatestCommonDivisor(stride, count) != 1) stride++;
        return stride;
    }

    private static int GreatestCommonDivisor(int a, int b)
    {
        // Euclid's remainder loop; for example, (47, 50) ends at 1.
        while (b != 0) { int r = a % b; a = b; b = r; }
        return a;
    }
}
