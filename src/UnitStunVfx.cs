/*
 * Draws a looping stun indicator as a UI mesh rebuilt every frame: two dashed ellipses turning in
 * opposite directions above the centre of the rect, and three diamond stars orbiting along the
 * outer one, all sized from the rect so the effect scales with it. Update advances a shared phase
 * in seconds and marks the vertices dirty, which makes the canvas call OnPopulateMesh again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class UnitStunVfx : Graphic
    {
        private float phase;

        protected override void Awake()
        {
            base.Awake();
            color = Color.white;
        }

        private void Update()
        {
            phase += Time.deltaTime;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            Rect rect = rectTransform.rect;
            Vector2 center = rect.center + new Vector2(0f, rect.height * 0.32f);
            float radiusX = rect.width * 0.27f;
            float radiusY = rect.height * 0.1f;
            // Pulse swings between 0.44 and 1.0 about every 0.84 s, so the outer ring's alpha runs
            // from about 68 to 155.
            float pulse = 0.72f + (Mathf.Sin(phase * 7.5f) * 0.28f);
            Color32 gold = new Color32(255, 218, 48, Alpha(155f * pulse));
            Color32 softGold = new Color32(255, 246, 142, Alpha(85f * pulse));

            // The outer ring turns at 1.7 rad/s and the inner one at 1.1 rad/s the other way.
            AddEllipse(vh, center, radiusX, radiusY, 2.2f, gold, phase * 1.7f, 44);
            AddEllipse(vh, center, radiusX * 0.78f, radiusY * 0.72f, 1.3f, softGold, -phase * 1.1f, 44);

            for (int index = 0; index < 3; index++)
            {
                // Spaces the three stars 120 degrees apart on a path that orbits at 2.8 rad/s and
                // sits 0.07 of the rect height above the rings.
                float starPhase = index / 3f;
                float angle = phase * 2.8f + starPhase * Mathf.PI * 2f;
                Vector2 position = center + new Vector2(
                    Mathf.Cos(angle) * radiusX,
                    Mathf.Sin(angle) * radiusY + rect.height * 0.07f);
                // Star size breathes between 4% and 5.8% of the rect width, each star offset by
                // one radian of the sine so they do not pulse together.
                float size = rect.width * Mathf.Lerp(0.04f, 0.058f, Mathf.Sin(phase * 5.2f + index) * 0.5f + 0.5f);
                AddStar(vh, position, size, new Color32(255, 246, 126, 230), new Color32(255, 255, 238, 255));
            }
        }

        private static void AddEllipse(
            VertexHelper vh,
            Vector2 center,
            float radiusX,
            float radiusY,
            float thickness,
            Color32 lineColor,
            float phase,
            int segments)
        {
            for (int index = 0; index < segments; index++)
            {
                float angle = phase + (index / (float)segments) * Mathf.PI * 2f;
                // Each segment covers only 0.62 of its slot, leaving gaps that make the ring
                // dashed; with 44 segments each dash spans about 5 degrees.
                float nextAngle = phase + ((index + 0.62f) / segments) * Mathf.PI * 2f;
                Vector2 start = center + new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY);
                Vector2 end = center + new Vector2(Mathf.Cos(nextAngle) * radiusX, Mathf.Sin(nextAngle) * radiusY);
                AddLine(vh, start, end, thickness, lineColor);
            }
        }

        private static void AddStar(VertexHelper vh, Vector2 center, float radius, Color32 outerColor, Color32 innerColor)
        {
            AddDiamond(vh, center, radius, outerColor);
            AddDiamond(vh, center, radius * 0.55f, innerColor);
        }

        private static void AddDiamond(VertexHelper vh, Vector2 center, float radius, Color32 diamondColor)
        {
            // Builds a rhombus from top, right, bottom and left points, 0.65 times as wide as
            // tall, split into two triangles.
            int firstVertex = vh.currentVertCount;
            vh.AddVert(center + new Vector2(0f, radius), diamondColor, Vector2.zero);
            vh.AddVert(center + new Vector2(radius * 0.65f, 0f), diamondColor, Vector2.zero);
            vh.AddVert(center + new Vector2(0f, -radius), diamondColor, Vector2.zero);
            vh.AddVert(center + new Vector2(-radius * 0.65f, 0f), diamondColor, Vector2.zero);
            vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vh.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }

        private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color32 lineColor)
        {
            Vector2 direction = end - start;
            // Segments shorter than about 0.03 units are skipped, since they have no usable
            // direction to normalise.
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            direction.Normalize();
            // Offsetting each end by half the thickness along the perpendicular gives a quad of
            // that width around the segment.
            Vector2 normal = new Vector2(-direction.y, direction.x) * (thickness * 0.5f);
            int firstVertex = vh.currentVertCount;
            vh.AddVert(start - normal, lineColor, Vector2.zero);
            vh.AddVert(start + normal, lineColor, Vector2.zero);
            vh.AddVert(end + normal, lineColor, Vector2.zero);
            vh.AddVert(end - normal, lineColor, Vector2.zero);
            vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vh.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }

        private static byte Alpha(float value)
        {
            // Clamps to 0..255 before rounding so the byte cast cannot wrap.
            return (byte)Mathf.RoundToInt(Mathf.Clamp(value, 0f, 255f));
        }
    }
}
