/*
 * Draws a frame-shaped UI mesh in the graphic's own color, with no texture coordinates in use.
 * OnPopulateMesh always draws a 2-unit outer border, then, unless SingleBorder is set, a fainter
 * 1-unit inner border and optional diamond corner ornaments. It builds everything from quads and
 * diamonds, each indexed from the current vertex count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class GothicFrameGraphic : MaskableGraphic    {
        [SerializeField] private bool ornamentalCorners;
        [SerializeField] private bool singleBorder;

        public bool OrnamentalCorners
        {
            get => ornamentalCorners;
            // Marking vertices dirty only on a real change makes Unity rebuild the mesh without
            // extra rebuilds for repeated assignments.
            set { if (ornamentalCorners != value) { ornamentalCorners = value; SetVerticesDirty(); } }
        }

        public bool SingleBorder
        {
            get => singleBorder;
            set { if (singleBorder != value) { singleBorder = value; SetVerticesDirty(); } }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            AddBorder(vh, r, 2f, color);
            // With SingleBorder set, the inner border and the corners are skipped, so
            // OrnamentalCorners has no effect.
            if (singleBorder) return;
            // Insets 6 units per side, so a 100-wide rect gives an 88-wide inner rect starting at
            // x + 6.
            Rect inner = new(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f);
            AddBorder(vh, inner, 1f, new Color(color.r, color.g, color.b, color.a * 0.55f));
            if (!ornamentalCorners) return;
            // Diamonds of radius 5 sit 15 units inside each outer corner: top-left, top-right,
            // bottom-left, bottom-right.
            AddCorner(vh, new Vector2(r.xMin + 15f, r.yMax - 15f), 5f, color);
            AddCorner(vh, new Vector2(r.xMax - 15f, r.yMax - 15f), 5f, color);
            AddCorner(vh, new Vector2(r.xMin + 15f, r.yMin + 15f), 5f, color);
            AddCorner(vh, new Vector2(r.xMax - 15f, r.yMin + 15f), 5f, color);
        }

        private static void AddBorder(VertexHelper vh, Rect rect, float thickness, Color tint)
        {
            // The top and bottom strips span the full width and the side strips span the full
            // height, so they overlap at the four corners.
            AddQuad(vh, new Rect(rect.xMin, rect.yMax - thickness, rect.width, thickness), tint);
            AddQuad(vh, new Rect(rect.xMin, rect.yMin, rect.width, thickness), tint);
            AddQuad(vh, new Rect(rect.xMin, rect.yMin, thickness, rect.height), tint);
            AddQuad(vh, new Rect(rect.xMax - thickness, rect.yMin, thickness, rect.height), tint);
        }

        private static void AddCorner(VertexHelper vh, Vector2 center, float radius, Color tint)
        {
            // Triangle indices are offsets from the vertex count before this shape, so each
            // shape's triangles refer only to its own vertices.
            int start = vh.currentVertCount;
            vh.AddVert(center + new Vector2(0, radius), tint, Vector2.zero);
            vh.AddVert(center + new Vector2(radius, 0), tint, Vector2.zero);
            vh.AddVert(center + new Vector2(0, -radius), tint, Vector2.zero);
            vh.AddVert(center + new Vector2(-radius, 0), tint, Vector2.zero);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }

        private static void AddQuad(VertexHelper vh, Rect rect, Color tint)
        {
            int start = vh.currentVertCount;
            // The vertices run bottom-left, top-left, top-right, bottom-right, so the two
            // triangles share the 0–2 diagonal.
            vh.AddVert(new Vector2(rect.xMin, rect.yMin), tint, Vector2.zero);
            vh.AddVert(new Vector2(rect.xMin, rect.yMax), tint, Vector2.zero);
            vh.AddVert(new Vector2(rect.xMax, rect.yMax), tint, Vector2.zero);
            vh.AddVert(new Vector2(rect.xMax, rect.yMin), tint, Vector2.zero);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }
    }
}
