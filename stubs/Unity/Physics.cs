// Stand-in for the Unity engine (UnityEngine): layers, colliders, rigidbodies and physics queries; no simulation.
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    private static readonly string[] names = new string[32];

    static LayerMask()
    {
        names[0] = "Default";
        names[1] = "TransparentFX";
        names[2] = "Ignore Raycast";
        names[4] = "Water";
        names[5] = "UI";
    }

    public int value { get; set; }
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new LayerMask { value = v };

    /// <summary>Stand-in only: names a layer.</summary>
    public static void SetName(int layer, string name) => names[layer] = name;
    public static string LayerToName(int layer) => (layer >= 0 && layer < 32 ? names[layer] : null) ?? "";
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Transform transform => collider != null ? collider.transform : null;
}

public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public abstract Bounds bounds { get; }

    /// <summary>The point of the shape nearest p; p itself when inside.</summary>
    public abstract Vector3 ClosestPoint(Vector3 p);

    /// <summary>Nearest entry of the ray (dir normalized) into the shape; no hit when it starts inside.</summary>
    internal abstract bool RayTest(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);

    internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

    /// <summary>Shape distance to the segment a–b by ternary search (it is convex along the segment).</summary>
    internal float SegmentDistance(Vector3 a, Vector3 b)
    {
        if (a == b) return Distance(a);
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 40; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (Distance(Vector3.Lerp(a, b, m1)) < Distance(Vector3.Lerp(a, b, m2))) hi = m2;
            else lo = m1;
        }
        return Distance(Vector3.Lerp(a, b, (lo + hi) * 0.5f));
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    private Vector3 Center => transform.TransformPoint(center);
    private Vector3 Half
    {
        get
        {
            var s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
    }

    public override Bounds bounds
    {
        get
        {
            var r = transform.rotation;
            var h = Half;
            Vector3 ax = r * Vector3.right * h.x, ay = r * Vector3.up * h.y, az = r * Vector3.forward * h.z;
            var e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(Center, e * 2f);
        }
    }

    public override Vector3 ClosestPoint(Vector3 p)
    {
        var r = transform.rotation;
        Vector3 c = Center, h = Half, l = Quaternion.Inverse(r) * (p - c);
        var k = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        return k == l ? p : c + r * k;
    }

    internal override bool RayTest(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = default;
        var r = transform.rotation;
        var inv = Quaternion.Inverse(r);
        Vector3 h = Half, o = inv * (origin - Center), d = inv * dir;
        float near = float.MinValue, far = float.MaxValue;
        int axis = 0;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1e-12f)
            {
                if (Mathf.Abs(o[i]) > h[i]) return false;
                continue;
            }
            float a = (-h[i] - o[i]) / d[i], b = (h[i] - o[i]) / d[i];
            if (a > b) (a, b) = (b, a);
            if (a > near) { near = a; axis = i; }
            far = Mathf.Min(far, b);
        }
        // near < 0: the box is behind or the ray starts inside it.
        if (near > far || near < 0f) return false;
        var n = Vector3.zero;
        n[axis] = d[axis] > 0f ? -1f : 1f;
        distance = near;
        normal = r * n;
        return true;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~4;
    public const int AllLayers = ~0;

    /// <summary>Enabled colliders on active objects in the mask; triggers unless q is Ignore.</summary>
    private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
    {
        // A trigger is returned for UseGlobal as for Collide; Unity instead follows
        // Physics.queriesHitTriggers, which is true by default, so they differ only once that
        // setting is turned off.
        foreach (var go in GameObject.All)
        {
            if (!go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
            foreach (var c in go.Components)
                if (c is Collider col && col.enabled && !col.IsDestroyed && !(col.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return col;
        }
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        => Raycast(origin, direction, out _, maxDistance, layerMask, query);

    /// <summary>The nearest hit within maxDistance.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var dir = direction.normalized;
        if (dir == Vector3.zero) return false;
        bool any = false;
        foreach (var c in Candidates(layerMask, query))
        {
            if (!c.RayTest(origin, dir, out float d, out Vector3 n) || d > maxDistance || any && d >= hitInfo.distance) continue;
            hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
            any = true;
        }
        return any;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        => Raycast(start, end - start, (end - start).magnitude, layerMask, query);

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        => OverlapCapsuleNonAlloc(position, position, radius, results, layerMask, query);

    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
    {
        int n = 0;
        foreach (var c in Candidates(layerMask, query))
            if (n < results.Length && c.SegmentDistance(point0, point1) <= radius) results[n++] = c;
        return n;
    }
}
