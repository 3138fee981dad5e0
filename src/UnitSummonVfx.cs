/*
 * Renders a summon circle as a UI mesh whose whole look is a function of Progress, meant to run
 * from 0 to 1: a filled glow, three outline ellipses, a spoked sigil with a six-pointed star,
 * rising energy tongues and drifting sparks, all placed below the rect centre and scaled from the
 * rect size. The effect grows in over the first 34% of progress and fades out over the last 30%.
 * Setting Progress does not mark the graphic dirty, so a new value shows only once the mesh is
 * rebuilt, for example after SetVerticesDirty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class UnitSummonVfx : Graphic
    {
        public float Progress { get; set; }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            Rect rect = rectTransform.rect;
            Vector2 center = rect.center + new Vector2(0f, -rect.height * 0.28f);
            // Progress 0.17 gives Clamp01(0.5) and SmoothStep 0.5, so intensity 0.5; from 0.34 on
            // it stays 1.
            float intensity = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Progress / 0.34f));
            // fadeOut stays 1 up to Progress 0.70 and falls to 0 at 1.0; at 0.85 it is 0.5.
            float fadeOut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Progress - 0.70f) / 0.30f));
            // Flicker ranges from 0.56 to 1.0 and only scales the outer glow ring's alpha.
            float flicker = 0.78f + (Mathf.Sin(Progress * Mathf.PI * 5.5f) * 0.22f);
            float strength = Mathf.Clamp01(intensity * fadeOut);
            // At Progress 0 or below, and at 1 or above, strength is 0 and the cleared mesh is
            // left empty, so nothing is drawn.
            if (strength <= 0.01f)
            {
                return;
            }

            // The ring widens from 30% to 46% of the rect width as intensity rises.
            float radiusX = rect.width * Mathf.Lerp(0.30f, 0.46f, intensity);
            float radiusY = rect.height * Mathf.Lerp(0.07f, 0.115f, intensity);
            byte glowAlpha = Alpha(120f * strength * flicker);
            byte lineAlpha = Alpha(245f * strength);
            Color32 outerGold = new Color32(255, 219, 42, glowAlpha);
            Color32 lineGold = new Color32(255, 232, 80, lineAlpha);
            Color32 sigilColor = new Color32(255, 255, 216, Alpha(210f * strength));
            Color32 softSigil = new Color32(255, 246, 143, Alpha(150f * strength));

            AddFilledEllipse(vh, center, radiusX * 1.08f, radiusY * 1.42f, new Color32(255, 208, 24, Alpha(42f * strength)));
            AddEllipse(vh, center, radiusX, radiusY, 3.2f, lineGold, 72);
            AddEllipse(vh, center, radiusX * 0.75f, radiusY * 0.66f, 1.9f, softSigil, 72);
            AddEllipse(vh, center, radiusX * 1.11f, radiusY * 1.28f, 1.2f, outerGold, 72);
            AddSigil(vh, center, radiusX, radiusY, sigilColor, softSigil);
            AddEnergyTongues(vh, rect, center, radiusX, radiusY, strength);
            AddSparks(vh, rect, center, radiusX, radiusY, strength, Progress);
        }

        private static void AddSigil(
            VertexHelper vh,
            Vector2 center,
            float radiusX,
            float radiusY,
            Color32 lineColor,
            Color32 softColor)
        {
            for (int index = 0; index < 8; index++)
            {
                // Eight spokes run from 18% to 88% of the radii, alternating thick bright and thin
                // soft lines.
                float angle = (index / 8f) * Mathf.PI * 2f;
                Vector2 start = center + new Vector2(Mathf.Cos(angle) * radiusX * 0.18f, Mathf.Sin(angle) * radiusY * 0.18f);
                Vector2 end = center + new Vector2(Mathf.Cos(angle) * radiusX * 0.88f, Mathf.Sin(angle) * radiusY * 0.88f);
                AddLine(vh, start, end, index % 2 == 0 ? 1.3f : 0.8f, index % 2 == 0 ? lineColor : softColor);
            }

            for (int index = 0; index < 6; index++)
            {
                float angle = (index / 6f) * Mathf.PI * 2f - (Mathf.PI * 0.5f);
                // Joining each of six points to the one two steps on draws triangles 0-2-4 and
                // 1-3-5, a six-pointed star; the -π/2 offset puts point 0 below the centre.
                float nextAngle = ((index + 2) % 6 / 6f) * Mathf.PI * 2f - (Mathf.PI * 0.5f);
                Vector2 start = center + new Vector2(Mathf.Cos(angle) * radiusX * 0.58f, Mathf.Sin(angle) * radiusY * 0.58f);
                Vector2 end = center + new Vector2(Mathf.Cos(nextAngle) * radiusX * 0.58f, Mathf.Sin(nextAngle) * radiusY * 0.58f);
                AddLine(vh, start, end, 1f, softColor);
            }
        }

        private static void AddEnergyTongues(VertexHelper vh, Rect rect, Vector2 center, float radiusX, float radiusY, float strength)
        {
            int tongueCount = 15;
            for (int index = 0; index < tongueCount; index++)
            {
                // Spreads 15 tongues evenly across 95% of the ring width; baseY puts the middle
                // tongue 0.10 radiusY below the centre and the outer ones 0.55 radiusY above it.
                float normalised = index / (tongueCount - 1f);
                float sine = Mathf.Sin((normalised * 2.7f + 0.15f) * Mathf.PI);
                float x = Mathf.Lerp(center.x - (radiusX * 0.95f), center.x + (radiusX * 0.95f), normalised);
                float baseY = center.y + (radiusY * Mathf.Lerp(-0.10f, 0.55f, Mathf.Abs(normalised - 0.5f) * 2f));
                // The first tongue has sine = sin(0.15π) ≈ 0.45, giving a length of about 0.12 +
                // 0.40 × 0.45 ≈ 0.30 of the rect height.
                float length = rect.height * Mathf.Lerp(0.12f, 0.52f, Mathf.Abs(sine));
                float width = rect.width * Mathf.Lerp(0.010f, 0.030f, Mathf.Abs(sine));
                float wander = Mathf.Sin(index * 1.73f) * rect.width * 0.025f;
                byte alpha = Alpha(150f * strength * Mathf.Lerp(0.45f, 1f, Mathf.Abs(sine)));
                Vector2 basePoint = new Vector2(x, baseY);
                Vector2 tip = basePoint + new Vector2(wander, length);
                // Each tongue is a wide faint outer beam at 62% alpha plus a narrow bright core
                // starting slightly higher, both meeting at the same tip.
                AddTaperedBeam(vh, basePoint, tip, width * 2.3f, width * 0.35f, new Color32(255, 213, 32, Alpha(alpha * 0.62f)));
                AddTaperedBeam(vh, basePoint + new Vector2(0f, radiusY * 0.20f), tip, width * 0.9f, 0.8f, new Color32(255, 255, 198, alpha));
            }
        }

        private static void AddSparks(VertexHelper vh, Rect rect, Vector2 center, float radiusX, float radiusY, float strength, float progress)
        {
            int sparkCount = 22;
            for (int index = 0; index < sparkCount; index++)
            {
                // Offsetting each spark by 0.618 of a cycle spreads their life phases apart; life
                // wraps to 0 after reaching 1 and advances 0.42 per unit of Progress.
                float seed = index * 0.6180339f;
                float life = (seed + (progress * 0.42f)) % 1f;
                float angle = index * 2.399963f + (progress * Mathf.PI * 1.4f);
                float wander = Mathf.Sin(index * 1.37f + progress * 5f);
                float x = center.x + Mathf.Cos(angle) * radiusX * Mathf.Lerp(0.20f, 1.02f, life) + wander * rect.width * 0.018f;
                // As life goes from 0 to 1 a spark rises from 4% to 58% of the rect height, moves
                // out from 20% to 102% of radiusX and shrinks from 1.8% to 0.8% of the width.
                float y = center.y + radiusY * 0.15f + rect.height * Mathf.Lerp(0.04f, 0.58f, life);
                float size = rect.width * Mathf.Lerp(0.008f, 0.018f, 1f - life);
                // Alpha holds until life 0.68 and reaches 0 at life 1, so a spark has faded out
                // when it wraps back to the bottom; at life 0.84 it is 95 × strength.
                byte alpha = Alpha(190f * strength * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((life - 0.68f) / 0.32f))));
                AddDiamond(vh, new Vector2(x, y), size, new Color32(255, 238, 82, alpha));
            }
        }

        private static void AddEllipse(VertexHelper vh, Vector2 center, float radiusX, float radiusY, float thickness, Color32 lineColor, int segments)
        {
            for (int index = 0; index < segments; index++)
            {
                float angle = (index / (float)segments) * Mathf.PI * 2f;
                // Unlike the dashed stun rings, each segment ends where the next begins, giving a
                // solid outline.
                float nextAngle = ((index + 1) / (float)segments) * Mathf.PI * 2f;
                Vector2 start = center + new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY);
                Vector2 end = center + new Vector2(Mathf.Cos(nextAngle) * radiusX, Mathf.Sin(nextAngle) * radiusY);
                AddLine(vh, start, end, thickness, lineColor);
            }
        }

        private static void AddFilledEllipse(VertexHelper vh, Vector2 center, float radiusX, float radiusY, Color32 fillColor)
        {
            // Builds a triangle fan: one centre vertex and 41 rim vertices, the last repeating the
            // first at angle 2π, so 40 triangles close the ellipse.
            int firstVertex = vh.currentVertCount;
            vh.AddVert(center, fillColor, Vector2.zero);
            int segments = 40;
            for (int index = 0; index <= segments; index++)
            {
                float angle = (index / (float)segments) * Mathf.PI * 2f;
                Vector2 point = center + new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY);
                vh.AddVert(point, fillColor, Vector2.zero);
            }
            for (int index = 1; index <= segments; index++)
            {
                vh.AddTriangle(firstVertex, firstVertex + index, firstVertex + index + 1);
            }
        }

        private static void AddTaperedBeam(VertexHelper vh, Vector2 baseCenter, Vector2 tip, float baseWidth, float tipWidth, Color32 beamColor)
        {
            Vector2 direction = tip - baseCenter;
            // Zero-length beams are skipped because their direction cannot be normalised.
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            direction.Normalize();
            // The quad is baseWidth wide at the base and tipWidth wide at the tip, tapering
            // between them.
            Vector2 side = new Vector2(-direction.y, direction.x);
            int firstVertex = vh.currentVertCount;
            vh.AddVert(baseCenter - side * (baseWidth * 0.5f), beamColor, Vector2.zero);
            vh.AddVert(baseCenter + side * (baseWidth * 0.5f), beamColor, Vector2.zero);
            vh.AddVert(tip + side * (tipWidth * 0.5f), beamColor, Vector2.zero);
            vh.AddVert(tip - side * (tipWidth * 0.5f), beamColor, Vector2.zero);
            vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vh.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }

        private static void AddDiamond(VertexHelper vh, Vector2 center, float radius, Color32 diamondColor)
        {
            int firstVertex = vh.currentVertCount;
            vh.AddVert(center + new Vector2(0f, radius), diamondColor, Vector2.zero);
            vh.AddVert(center + new Vector2(radius * 0.65f, 0f), diamondColor, Vector2.zero);
            vh.AddVert(center + new Vector2(0f, -radius), diamondColor, Vector2.zero);
            vh.AddVert(center + new Vector2(-radius * 0.65f, 0f), diamondColor, Vector2.zero);
            vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vh.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }

        private static byte Alpha(float value)
        {
            // Clamps to 0..255 before rounding so the byte cast cannot wrap.
            return (byte)Mathf.RoundToInt(Mathf.Clamp(value, 0f, 255f));
        }

        private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color32 color)
        {
            Vector2 direction = end - start;
            // Segments shorter than about 0.03 units are skipped; longer ones become a quad of the
            // given thickness around the segment.
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            direction.Normalize();
            Vector2 normal = new Vector2(-direction.y, direction.x) * (thickness * 0.5f);
            int firstVertex = vh.currentVertCount;
            vh.AddVert(start - normal, color, Vector2.zero);
            vh.AddVert(start + normal, color, Vector2.zero);
            vh.AddVert(end + normal, color, Vector2.zero);
            vh.AddVert(end - normal, color, Vector2.zero);
            vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vh.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }
    }
}
