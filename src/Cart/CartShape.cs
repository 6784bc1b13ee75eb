using UnityEngine;

namespace PrivoNex.Cart;

/// <summary>
/// Dimensions of the cart, measured from its own colliders in cart-local space, so the planner
/// clears what the cart actually is.
/// </summary>
internal struct CartShape
{
    /// <summary>
    /// Extents in cart-root space. BottomY is the lowest collider point relative to the root pivot
    /// and can be negative.
    /// </summary>
    public float HalfWidth, HalfLength, Height, BottomY;
    public static CartShape Measure(Rigidbody rb)
    {
        var t = rb.transform;
        Bounds local = default;
        bool first = false;
        foreach (var col in rb.GetComponentsInChildren<Collider>())
        {
            // Triggers and colliders attached to another rigidbody are skipped, so only solid
            // colliders that move with this body shape the cart.
            if (col.isTrigger || col.attachedRigidbody != rb) continue;
            if (!TryOwnBounds(col, out var b)) continue;
            for (int i = 0; i < 8; i++)
            {
                // a Bounds corner (extents corner x local-to-root matrix)
                var corner = new Vector3((i & 1), (i >> 1 & 1), (i >> 2 & 1));
                // The corner goes from collider space to world to cart-root space, so the box
                // stays aligned to the cart even when child colliders are rotated.
                var pCart = t.InverseTransformPoint(col.transform.TransformPoint(Vector3.Scale(corner, b.size) + b.min));
                if (!first) { local = new Bounds(pCart, Vector3.zero); first = true; }
                else local.Encapsulate(pCart);
            }
        }
        if (!first)
        {
            Plugin.Log.LogWarning("Cart has no measurable colliders, using fallback size.");
            return new CartShape { HalfWidth = 0.6f, HalfLength = 0.9f, Height = 1.0f, BottomY = 0f };
        }
        // InverseTransformPoint removes the root's scale, so the result is scaled back up. For
        // example, local max.x 0.5 at scale 2 gives HalfWidth 1.0.
        var s = t.lossyScale;
        return new CartShape
        {
            HalfWidth = Mathf.Max(Mathf.Abs(local.min.x), Mathf.Abs(local.max.x)) * s.x,
            HalfLength = Mathf.Max(Mathf.Abs(local.min.z), Mathf.Abs(local.max.z)) * s.z,
            Height = local.size.y * s.y,
            BottomY = local.min.y * s.y,
        };
    }

    /// <summary>A collider's bounds in its own space, regardless of transform rotation. Analytic
    /// colliders carry their own shape; mesh colliders use their mesh bounds.</summary>
    static bool TryOwnBounds(Collider col, out Bounds b)
    {
        if (col is BoxCollider box) { b = new Bounds(box.center, box.size); return true; }
        if (col is SphereCollider sph) { b = new Bounds(sph.center, Vector3.one * sph.radius * 2f); return true; }
        if (col is CapsuleCollider cap)
        {
            var size = Vector3.one * cap.radius * 2f;
            // The long axis uses the height, but never less than the diameter, because a capsule
            // shorter than its diameter is a sphere.
            size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
            b = new Bounds(cap.center, size);
            return true;
        }
        if (col is MeshCollider mc && mc.sharedMesh != null) { b = mc.sharedMesh.bounds; return true; }
        b = default;
        return false;
    }

    public override string ToString()
        => $"halfWidth={HalfWidth:F2} halfLength={HalfLength:F2} height={Height:F2} bottomY={BottomY:F2}";
}
