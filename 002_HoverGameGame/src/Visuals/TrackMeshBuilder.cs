using System.Collections.Generic;
using Godot;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Builds the continuous track geometry from a centreline (the road <b>deck surface</b>, its
/// underside, the centre line, guard rails and skirts) as real triangle meshes, so there are
/// <b>no per‑segment tile seams</b> and banking/slopes fall out naturally.
/// Segments flagged <c>skip</c> produce no geometry.
/// <para>
/// Colour/material is intentionally left to the caller to keep this builder math‑only and easy
/// to test headless.
/// </para>
/// </summary>
public static class TrackMeshBuilder
{
    /// <summary>Deck vertical offset above the centreline.</summary>
    private const float RoadY = 0.05f;

    /// <summary>Half-width of the centre‑line stripe across the deck.</summary>
    private const float CentreLineHalf = 0.25f;

    /// <summary>Slab depth of the road deck below the running surface.</summary>
    private const float DeckThickness = 0.6f;
    /// <summary>Upper guard‑rail stripe band.</summary>
    private const float RailTopLo = 0.66f, RailTopHi = 0.95f;
    /// <summary>Lower (Armco‑style) rail stripe band.</summary>
    private const float RailKickLo = 0.22f, RailKickHi = 0.42f;
    private const float PostEvery = 7f;
    private const float PostHalf = 0.075f;
    private const float PostTopY = 1f;

    /// <summary>Road width tapers from <see cref="EndTaperMin"/>·width up to full over this span at
    /// the open end, rather than ending in a full‑width flat deck (a square drop).</summary>
    private const float EndTaperLen = 26f, EndTaperMin = 0.06f;

    /// <summary>
    /// Running‑deck ribbon: each quad spans the full deck width, <b>per-sample conformed to the
    /// terrain</b> (<paramref name="surfaceAt"/>) when given. Conforming only per‑corner would still
    /// leave the middle of each long quad flat, so we subdivide across the width into a few strips
    /// and conform each of them.
    /// </summary>
    public static ArrayMesh Road(IReadOnlyList<Vector3> centers, float width, IReadOnlyList<bool> skip = null,
                                 System.Func<float, float, float> surfaceAt = null, bool loop = true,
                                 bool taperEnd = false, float[] widthScale = null)
    {
        var rights = Rights(centers, loop);
        float hw = width * 0.5f;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        float[] sc = Combine(taperEnd ? EndTaper(centers, loop) : null, widthScale, centers.Count);
        if (surfaceAt != null)
        {
            int subs = Mathf.Clamp(Mathf.RoundToInt(width / 4f), 1, 12);
            FillRibbonConformed(st, centers, rights, hw, RoadY, Vector3.Up, subs, skip, surfaceAt, loop, sc);
        }
        else FillRibbon(st, centers, rights, -hw, hw, RoadY, Vector3.Up, skip, null, loop, sc);
        return st.Commit();
    }

    /// <summary>Slab <b>underside</b> at the same footprint (one <see cref="DeckThickness"/> below the
    /// deck top). Reversed left→right winding compared to the top deck, pointed down.</summary>
    public static ArrayMesh Underside(IReadOnlyList<Vector3> centers, float width, bool loop = true,
                                      bool taperEnd = false, float[] widthScale = null)
    {
        var rights = Rights(centers, loop);
        float hw = width * 0.5f;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        FillRibbon(st, centers, rights, hw, -hw, RoadY - DeckThickness, Vector3.Down, null, null, loop,
                   Combine(taperEnd ? EndTaper(centers, loop) : null, widthScale, centers.Count));
        return st.Commit();
    }

    /// <summary>Thin centre line down the road, conformed per sample like <see cref="Road"/>
    /// so it rides the deck across undulations.</summary>
    public static ArrayMesh CentreLine(IReadOnlyList<Vector3> centers, IReadOnlyList<bool> skip = null,
                                       System.Func<float, float, float> surfaceAt = null, bool loop = true,
                                       bool taperEnd = false, float[] widthScale = null)
    {
        var rights = Rights(centers, loop);
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        FillRibbon(st, centers, rights, -CentreLineHalf, CentreLineHalf, RoadY + 0.02f, Vector3.Up, skip, surfaceAt, loop,
                   Combine(taperEnd ? EndTaper(centers, loop) : null, widthScale, centers.Count));
        return st.Commit();
    }

    /// <summary>Real <b>3‑D guard rails</b>: two horizontal stripes + vertical posts every ~7 m
    /// on each side of the deck.</summary>
    public static ArrayMesh GuardRail(IReadOnlyList<Vector3> centers, float width, IReadOnlyList<bool> skip = null,
                                      System.Func<float, float, float> surfaceAt = null, bool loop = true,
                                      bool taperEnd = false, float[] widthScale = null)
    {
        var rights = Rights(centers, loop);
        float off = width * 0.5f;                 // the rails sit right at the deck edge
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        float[] sc = Combine(taperEnd ? EndTaper(centers, loop) : null, widthScale, centers.Count);
        foreach (float edgeOff in new[] { off, -off })            // both shoulders
        {
            RailBand(st, centers, rights, edgeOff, RailTopLo, RailTopHi, skip, surfaceAt, loop, sc);
            RailBand(st, centers, rights, edgeOff, RailKickLo, RailKickHi, skip, surfaceAt, loop, sc);
            RailPosts(st, centers, rights, edgeOff, skip, surfaceAt, loop, sc);
        }
        return st.Commit();
    }

    /// <summary>Terrain <b>skirts</b> under the edge of an elevated deck: a sheet from each deck edge
    /// sloping outward and down to the <b>local ground</b> (<paramref name="groundAt"/> minus a small
    /// burial). Edges already flush with the ground get no skirt. Tinted with the terrain's macro
    /// tint so the sheet joins the hillside.</summary>
    public static ArrayMesh Skirt(IReadOnlyList<Vector3> centers, float width, System.Func<float, float, float> groundAt,
                                  IReadOnlyList<bool> skip = null, System.Func<float, float, float> surfaceAt = null, bool loop = true,
                                  bool taperEnd = false, float[] widthScale = null)
    {
        var rights = Rights(centers, loop);
        float off = width * 0.5f;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        int n = centers.Count;
        int segs = loop ? n : n - 1;
        float[] sc = Combine(taperEnd ? EndTaper(centers, loop) : null, widthScale, centers.Count);
        foreach (float edgeOff in new[] { off, -off })
            for (int i = 0; i < segs; i++)
            {
                if (skip != null && skip[i]) continue;
                int j = (i + 1) % n;
                float sa = sc != null ? sc[i] : 1f, sb = sc != null ? sc[j] : 1f;
                Vector3 ta = Edge(centers[i], rights[i], edgeOff * sa, RoadY, surfaceAt);   // deck edge (narrows at the ends)
                Vector3 tb = Edge(centers[j], rights[j], edgeOff * sb, RoadY, surfaceAt);
                float gaA = groundAt(ta.X, ta.Z) - 0.12f, gaB = groundAt(tb.X, tb.Z) - 0.12f; // ground under each (buried)
                if (ta.Y - gaA < 0.18f && tb.Y - gaB < 0.18f) continue;                  // already flush — no skirt
                Vector3 nrm = rights[i].Normalized() * Mathf.Sign(edgeOff);              // outward = away from deck
                Vector3 nrmB = rights[j].Normalized() * Mathf.Sign(edgeOff);
                float spillA = Mathf.Min(Mathf.Max(ta.Y - gaA, 0f) * 3.6f, 5f);
                float spillB = Mathf.Min(Mathf.Max(tb.Y - gaB, 0f) * 3.6f, 5f);
                Vector3 tao = ta + nrm * spillA, tbo = tb + nrmB * spillB;
                Vector3 ao = new Vector3(tao.X, Mathf.Min(groundAt(tao.X, tao.Z) - 0.12f, ta.Y), tao.Z);
                Vector3 bo = new Vector3(tbo.X, Mathf.Min(groundAt(tbo.X, tbo.Z) - 0.12f, tb.Y), tbo.Z);
                // A single sheet from the deck edge out and down to the ground; its normal is kept facing up.
                Vector3 wn = (bo - ao).Cross(ta - ao);
                wn = wn.LengthSquared() < 1e-6f ? Vector3.Up : wn.Normalized();
                if (wn.Y < 0f) wn = -wn;
                st.SetColor(TerrainMeshBuilder.MacroTint(ta.X, ta.Z));       // macro ground tint → hillside joins it
                Vector3 wn2 = (bo - ao).Cross(tb - ao);
                if (wn2.Dot(wn) >= 0f) Quad(st, ao, bo, tb, ta, wn, i, n);
                else Quad(st, ta, tb, bo, ao, wn, i, n);
            }
        return st.Commit();
    }

    /// <summary>Per-sample width multipliers ∈ (EndTaperMin, 1) tapering the road toward its last
    /// sample, from that multiplier up to full wherever the centreline is more than
    /// <see cref="EndTaperLen"/> m (horizontally, along the path) from the end. Null for a closed
    /// loop (no ends).</summary>
    private static float[] EndTaper(IReadOnlyList<Vector3> centers, bool loop)
    {
        float Curve(float distToEnd) =>
            Mathf.Lerp(EndTaperMin, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp(distToEnd / EndTaperLen, 0f, 1f)));

        if (loop) return null;
        int n = centers.Count;
        var s = new float[n];
        s[n - 1] = Curve(0f);
        float d = 0f;
        for (int i = n - 2; i >= 0; i--)
        {
            Vector3 a = centers[i], b = centers[i + 1];
            d += Mathf.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));   // distance to the end
            s[i] = Curve(d);
        }
        return s;
    }

    /// <summary>Combine two optional per-sample multiplier arrays (width profile × end taper)
    /// into one, or return whichever is set; null if neither is present (constant width).</summary>
    private static float[] Combine(float[] a, float[] b, int n)
    {
        if (a == null) return b;
        if (b == null) return a;
        var r = new float[n];
        for (int i = 0; i < n; i++) r[i] = a[i] * b[i];
        return r;
    }

    /// <summary>Per-vertex right vectors from the direction between the neighbouring samples; on an
    /// open path the first/last vertex uses a one-sided difference. <paramref name="loop"/> closes
    /// the index ring.</summary>
    private static Vector3[] Rights(IReadOnlyList<Vector3> centers, bool loop = true)
    {
        int n = centers.Count;
        var right = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 a = centers[loop ? (i - 1 + n) % n : System.Math.Max(i - 1, 0)];
            Vector3 b = centers[loop ? (i + 1) % n : System.Math.Min(i + 1, n - 1)];
            Vector3 f = new Vector3(b.X - a.X, 0f, b.Z - a.Z).Normalized();
            right[i] = new Vector3(-f.Z, 0f, f.X);    // perpendicular (right of travel) in XZ
        }
        return right;
    }

    /// <summary>A ribbon between left/right lateral offsets, quad per segment, with a constant
    /// normal (when looped, the last quad closes back to the first vertices, so there's no gap at
    /// the wrap‑around).</summary>
    private static void FillRibbon(SurfaceTool st, IReadOnlyList<Vector3> centers, Vector3[] rights,
                                   float offL, float offR, float yOff, Vector3 normal,
                                   IReadOnlyList<bool> skip = null, System.Func<float, float, float> surfaceAt = null,
                                   bool loop = true, float[] wscale = null)
    {
        int n = centers.Count;
        int segs = loop ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            if (skip != null && skip[i]) continue;
            int j = (i + 1) % n;
            float wi = wscale != null ? wscale[i] : 1f, wj = wscale != null ? wscale[j] : 1f;
            Vector3 aL = Edge(centers[i], rights[i], offL * wi, yOff, surfaceAt);
            Vector3 aR = Edge(centers[i], rights[i], offR * wi, yOff, surfaceAt);
            Vector3 bL = Edge(centers[j], rights[j], offL * wj, yOff, surfaceAt);
            Vector3 bR = Edge(centers[j], rights[j], offR * wj, yOff, surfaceAt);
            Quad(st, aL, aR, bR, bL, normal, i, n);
        }
    }

    /// <summary>Top-deck ribbon that subdivides <b>across the width</b> as well as along it, and
    /// conforms each strip's cross‑edges to <paramref name="surfaceAt"/> independently, so a long
    /// quad can't stay flat above a concave terrain bench.</summary>
    private static void FillRibbonConformed(SurfaceTool st, IReadOnlyList<Vector3> centers, Vector3[] rights,
                                            float hw, float yOff, Vector3 normal, int widthSubs,
                                            IReadOnlyList<bool> skip, System.Func<float, float, float> surfaceAt,
                                            bool loop, float[] wscale)
    {
        int n = centers.Count;
        int segs = loop ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            if (skip != null && skip[i]) continue;
            int j = (i + 1) % n;
            float wi = wscale != null ? wscale[i] : 1f, wj = wscale != null ? wscale[j] : 1f;
            float u0 = (float)i / n, u1 = (float)(i + 1) / n;   // UV u along the road
            for (int s = 0; s < widthSubs; s++)
            {
                float ls = (float)s / widthSubs, rs = (float)(s + 1) / widthSubs;
                float offL = Mathf.Lerp(-hw, hw, ls), offR = Mathf.Lerp(-hw, hw, rs);
                Vector3 aL = Edge(centers[i], rights[i], offL * wi, yOff, surfaceAt);
                Vector3 aRv = Edge(centers[i], rights[i], offR * wi, yOff, surfaceAt);
                Vector3 bL = Edge(centers[j], rights[j], offL * wj, yOff, surfaceAt);
                Vector3 bRv = Edge(centers[j], rights[j], offR * wj, yOff, surfaceAt);
                QuadUV(st, aL, aRv, bRv, bL, normal, u0, u1, ls, rs);
            }
        }
    }

    /// <summary>One rail band at the deck edge: a vertical stripe between <paramref name="yLo"/> and
    /// <paramref name="yHi"/> above the surface at each centreline point.</summary>
    private static void RailBand(SurfaceTool st, IReadOnlyList<Vector3> centers, Vector3[] rights, float off,
                                 float yLo, float yHi, IReadOnlyList<bool> skip,
                                 System.Func<float, float, float> surfaceAt, bool loop = true, float[] wscale = null)
    {
        int n = centers.Count;
        int segs = loop ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            if (skip != null && skip[i]) continue;
            int j = (i + 1) % n;
            float wi = wscale != null ? wscale[i] : 1f, wj = wscale != null ? wscale[j] : 1f;
            Vector3 loLo = Edge(centers[i], rights[i], off * wi, yLo, surfaceAt);
            Vector3 loHi = Edge(centers[i], rights[i], off * wi, yHi, surfaceAt);
            Vector3 hiLo = Edge(centers[j], rights[j], off * wj, yLo, surfaceAt);
            Vector3 hiHi = Edge(centers[j], rights[j], off * wj, yHi, surfaceAt);
            // normal = horizontal, facing back toward the deck
            var nrm = -rights[i].Normalized() * Mathf.Sign(off);
            Quad(st, loLo, hiLo, hiHi, loHi, nrm, i, n);
        }
    }

    /// <summary>Vertical rail posts (short boxes) at the regular spacing along each segment.</summary>
    private static void RailPosts(SurfaceTool st, IReadOnlyList<Vector3> centers, Vector3[] rights, float off,
                                   IReadOnlyList<bool> skip, System.Func<float, float, float> surfaceAt, bool loop = true,
                                   float[] wscale = null)
    {
        int n = centers.Count;
        int segs = loop ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            if (skip != null && skip[i]) continue;
            int j = (i + 1) % n;
            float wi = wscale != null ? wscale[i] : 1f, wj = wscale != null ? wscale[j] : 1f;
            Vector3 aB = Edge(centers[i], rights[i], off * wi, 0f, surfaceAt);
            Vector3 bB = Edge(centers[j], rights[j], off * wj, 0f, surfaceAt);
            Vector3 dd = bB - aB; dd.Y = 0f;
            float segLen = dd.Length();
            if (segLen < 1e-3f) continue;
            var fwd = dd / segLen;
            var across = new Vector3(-fwd.Z, 0, fwd.X);
            int posts = System.Math.Max(1, Mathf.FloorToInt(segLen / PostEvery));
            for (int p = 0; p < posts; p++)
            {
                Vector3 basePos = aB.Lerp(bB, (float)p / posts);
                // post = small box from basePos to basePos + up * PostTopY, cross‑section PostHalf
                PostBox(st, basePos, fwd, across, PostHalf, PostTopY);
            }
        }
    }

    /// <summary>A small rectangular prism centred on <paramref name="baseCtr"/>, extending up by
    /// <paramref name="height"/>, cross‑section ±<paramref name="half"/> along forward (<paramref name="fwd"/>)
    /// and across (<paramref name="across"/>). Only the four side faces are emitted.</summary>
    private static void PostBox(SurfaceTool st, Vector3 baseCtr, Vector3 fwd, Vector3 across, float half, float height)
    {
        Vector3 f = fwd * half, a = across * half;                // forward/across half‑extents
        Vector3 up = Vector3.Up * height;
        // bottom corners (baseCtr ± a ± f), top = bottom + up
        Vector3 b0 = baseCtr - a - f, b1 = baseCtr - a + f, b2 = baseCtr + a + f, b3 = baseCtr + a - f;
        Vector3 t0 = b0 + up, t1 = b1 + up, t2 = b2 + up, t3 = b3 + up;
        Quad(st, b0, b1, t1, t0, -across, 0, 1); Quad(st, b1, b2, t2, t1, fwd, 0, 1);
        Quad(st, b2, b3, t3, t2, across, 0, 1);   Quad(st, b3, b0, t0, t3, -fwd, 0, 1);
    }

    /// <summary>Lateral edge vertex <paramref name="off"/> along <paramref name="right"/> from the
    /// centreline, at the surface height (or <paramref name="center"/>.Y) + <paramref name="yOff"/>.</summary>
    private static Vector3 Edge(Vector3 center, Vector3 right, float off, float yOff,
                                System.Func<float, float, float> surfaceAt = null)
    {
        Vector3 e = center + right * off;
        e.Y = (surfaceAt != null ? surfaceAt(e.X, e.Z) : center.Y) + yOff;
        return e;
    }

    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                             Vector3 n, int i, int nTotal)
    {
        float u0 = (float)i / nTotal, u1 = (float)(i + 1) / nTotal;
        // two tris: a-b-c, a-c-d
        AddVert(st, a, n, new Vector2(u0, 0)); AddVert(st, b, n, new Vector2(u0, 1)); AddVert(st, c, n, new Vector2(u1, 1));
        AddVert(st, a, n, new Vector2(u0, 0)); AddVert(st, c, n, new Vector2(u1, 1)); AddVert(st, d, n, new Vector2(u1, 0));
    }

    private static void QuadUV(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                               Vector3 n, float u0, float u1, float v0, float v1)
    {
        AddVert(st, a, n, new Vector2(u0, v0)); AddVert(st, b, n, new Vector2(u0, v1)); AddVert(st, c, n, new Vector2(u1, v1));
        AddVert(st, a, n, new Vector2(u0, v0)); AddVert(st, c, n, new Vector2(u1, v1)); AddVert(st, d, n, new Vector2(u1, v0));
    }

    private static void AddVert(SurfaceTool st, Vector3 v, Vector3 n, Vector2 uv)
    {
        st.SetNormal(n);
        st.SetUV(uv);
        st.AddVertex(v);
    }
}
