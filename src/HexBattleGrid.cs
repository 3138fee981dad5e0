/*
 * Draws a fixed triangle of ten flat-topped hexagons as a custom UI mesh and turns pointer input
 * over it into cell events. All geometry is recomputed from the current rect on every use.
 * CalculateSideLength scales the unit layout to fit the rect, and BuildCenters places it there.
 * Hit testing, GetCellCenter and drawing all go through that same path, so a resize or a Mirror
 * change moves them together. Callers set display state through the Set methods, which mark
 * vertices dirty. The pointer handlers track hover and right-button holds and raise enter and
 * leave events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class HexBattleGrid : Graphic, IPointerMoveHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Centers in units of the hex side. x steps 1.5 per column, and y is scaled by sqrt(3)
        /// later, so ±0.5 becomes half a hex height. The columns hold 1, 2, 3 and 4 cells, and
        /// array order is the cell index used by every event and setter.
        /// </summary>
        private readonly Vector2[] centerCoordinates =
        {
            new Vector2(0f, 0f),
            new Vector2(1.5f, -0.5f),
            new Vector2(1.5f, 0.5f),
            new Vector2(3f, -1f),
            new Vector2(3f, 0f),
            new Vector2(3f, 1f),
            new Vector2(4.5f, -1.5f),
            new Vector2(4.5f, -0.5f),
            new Vector2(4.5f, 0.5f),
            new Vector2(4.5f, 1.5f)
        };

        /// <summary>
        /// Cell drawn with the hover outline, or -1. SetHoveredCell changes it silently, and
        /// pointer movement overwrites it.
        /// </summary>
        private int hoveredCell = -1;
        /// <summary>
        /// Cell last announced through CellHoverChanged. It is kept apart from hoveredCell so enter
        /// and leave events pair up for pointer motion only.
        /// </summary>
        private int pointerHoveredCell = -1;
        /// <summary>
        /// Cell announced as held, or -1. It can stay -1 during a hold if the press landed between
        /// cells.
        /// </summary>
        private int heldCell = -1;
        /// <summary>
        /// Not range-checked when set; out-of-range values just draw nothing. activeCellIsOwn picks
        /// green over red.
        /// </summary>
        private int activeCell = -1;
        private readonly HashSet<int> availableTargetCells = new();
        private readonly HashSet<int> previewTargetCells = new();
        /// <summary>
        /// True from a right-button press inside the rect until the matching release or a pointer
        /// exit.
        /// </summary>
        private bool cellHoldActive;
        private bool activeCellIsOwn;

        /// <summary>
        /// Negates every x, so the triangle grows leftward from cell 0. The bounds offset still
        /// pins the layout's left edge 6 px inside the rect.
        /// </summary>
        public bool Mirror { get; set; }
        public bool IsOwnSide { get; set; }
        public int CellCount => centerCoordinates.Length;

        public event Action<HexBattleGrid, int, Vector2> CellClicked;
        public event Action<HexBattleGrid, int, bool> CellHoverChanged;
        public event Action<HexBattleGrid, int, bool> CellHoldChanged;

        protected override void Awake()
        {
            base.Awake();
            color = Color.white;
        }

        /// <summary>
        /// The pulse alphas in OnPopulateMesh depend on time, so the mesh must be rebuilt each
        /// frame while a pulsing element is shown. The active-cell fill does not pulse and does not
        /// keep this running.
        /// </summary>
        private void Update()
        {
            if (hoveredCell >= 0 || availableTargetCells.Count > 0 || previewTargetCells.Count > 0)
            {
                SetVerticesDirty();
            }
        }

        public void SetActiveCell(int cellIndex, bool isOwn)
        {
            if (activeCell == cellIndex && activeCellIsOwn == isOwn)
            {
                return;
            }

            activeCell = cellIndex;
            activeCellIsOwn = isOwn;
            SetVerticesDirty();
        }

        public bool IsAvailableTargetCell(int cellIndex)
        {
            return availableTargetCells.Contains(cellIndex);
        }

        /// <summary>
        /// Replaces the whole set: indexes outside 0..CellCount-1 are dropped, and an empty
        /// sequence clears it.
        /// </summary>
        public void SetPreviewTargetCells(IEnumerable<int> cellIndexes)
        {
            previewTargetCells.Clear();
            foreach (var cellIndex in cellIndexes)
            {
                if (cellIndex >= 0 && cellIndex < centerCoordinates.Length)
                {
                    previewTargetCells.Add(cellIndex);
                }
            }
            SetVerticesDirty();
        }

        /// <summary>
        /// Raises no event and leaves pointerHoveredCell alone, so the next pointer move onto
        /// another cell replaces this value. OnPopulateMesh indexes centers with it unchecked, so
        /// pass -1 or an index below CellCount.
        /// </summary>
        public void SetHoveredCell(int cellIndex)
        {
            if (hoveredCell == cellIndex)
            {
                return;
            }

            hoveredCell = cellIndex;
            SetVerticesDirty();
        }

        public void SetAvailableTargetCells(IEnumerable<int> cellIndexes)
        {
            availableTargetCells.Clear();
            foreach (var cellIndex in cellIndexes)
            {
                if (cellIndex >= 0 && cellIndex < centerCoordinates.Length)
                {
                    availableTargetCells.Add(cellIndex);
                }
            }
            SetVerticesDirty();
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            // Points that don't map onto the rect plane leave hover unchanged rather than clearing
            // it. A hover has no press, so the point maps through the camera the pointer entered by.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.enterEventCamera, out var localPoint))
            {
                return;
            }

            // Gaps between cells give -1, so moving off every cell counts as a change and raises a
            // leave event.
            var nextPointerCell = FindCell(localPoint);
            if (nextPointerCell == pointerHoveredCell)
            {
                return;
            }

            var previousPointerCell = pointerHoveredCell;
            pointerHoveredCell = nextPointerCell;
            hoveredCell = nextPointerCell;
            // Leave fires before enter, so listeners never see two hovered cells at once.
            if (previousPointerCell >= 0)
            {
                CellHoverChanged?.Invoke(this, previousPointerCell, false);
            }
            if (hoveredCell >= 0)
            {
                CellHoverChanged?.Invoke(this, hoveredCell, true);
            }

            // During a hold the held cell follows the pointer, releasing the old cell and holding
            // the new one. Moving off all cells keeps the hold active with heldCell at -1, so a
            // later move onto a cell picks it up.
            if (cellHoldActive && heldCell != hoveredCell)
            {
                if (heldCell >= 0)
                {
                    CellHoldChanged?.Invoke(this, heldCell, false);
                }
                heldCell = hoveredCell;
                if (heldCell >= 0)
                {
                    CellHoldChanged?.Invoke(this, heldCell, true);
                }
            }

            SetVerticesDirty();
        }

        /// <summary>
        /// Leaving the rect clears hover and ends any hold, so a later right-button release here
        /// finds nothing to release.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (pointerHoveredCell != -1)
            {
                var previousPointerCell = pointerHoveredCell;
                pointerHoveredCell = -1;
                hoveredCell = -1;
                CellHoverChanged?.Invoke(this, previousPointerCell, false);
                SetVerticesDirty();
            }

            cellHoldActive = false;
            ReleaseHeldCell();
        }

        /// <summary>
        /// Only the left button clicks, because the right button drives holds.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out var localPoint))
            {
                return;
            }

            // Passes the clicked cell's center in local space, measured with the same geometry
            // FindCell used.
            var side = CalculateSideLength(rectTransform.rect);
            var centers = BuildCenters(side);
            var cellIndex = FindCell(localPoint);
            if (cellIndex >= 0)
            {
                CellClicked?.Invoke(this, cellIndex, centers[cellIndex]);
            }
        }

        /// <summary>
        /// Any earlier held cell is released first, so listeners never see two held cells. The hold
        /// starts even between cells.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out var localPoint))
            {
                return;
            }

            ReleaseHeldCell();
            cellHoldActive = true;
            heldCell = FindCell(localPoint);
            if (heldCell >= 0)
            {
                CellHoldChanged?.Invoke(this, heldCell, true);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                cellHoldActive = false;
                ReleaseHeldCell();
            }
        }

        /// <summary>
        /// heldCell is reset before the event fires, so a handler that causes another release finds
        /// nothing left to release.
        /// </summary>
        private void ReleaseHeldCell()
        {
            if (heldCell < 0)
            {
                return;
            }

            var releasedCell = heldCell;
            heldCell = -1;
            CellHoldChanged?.Invoke(this, releasedCell, false);
        }

        /// <summary>
        /// No range check: cellIndex must be 0..CellCount-1.
        /// </summary>
        public Vector2 GetCellCenter(int cellIndex)
        {
            var side = CalculateSideLength(rectTransform.rect);
            return BuildCenters(side)[cellIndex];
        }

        /// <summary>
        /// Rebuilds the mesh in layers: target, preview and selected fills, then grid lines, the
        /// selected outline, the region borders and finally the hover outline. Each later layer
        /// draws over the earlier ones.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            var rect = rectTransform.rect;
            var side = CalculateSideLength(rect);
            var centers = BuildCenters(side);
            var baseLine = new Color32(190, 230, 20, 210);
            // Uses unscaled time, so the pulse keeps running when timeScale is 0. pulse 0 gives
            // alpha 120 and pulse 1 gives 255.
            var pulse = (Mathf.Sin(Time.unscaledTime * 4.2f) + 1f) * 0.5f;
            var alpha = (byte)Mathf.RoundToInt(Mathf.Lerp(120f, 255f, pulse));
            var hover = new Color32(255, 242, 52, alpha);
            var selectedFill = activeCellIsOwn
                ? new Color32(30, 210, 90, 72)
                : new Color32(235, 54, 54, 72);
            var selectedOutline = activeCellIsOwn
                ? new Color32(42, 255, 110, 255)
                : new Color32(255, 76, 76, 255);
            // Both fills share this slower pulse. At 0.5 the target alpha is Lerp(24, 58, 0.5) =
            // 41 and the preview alpha is Lerp(62, 118, 0.5) = 90.
            var targetPulse = (Mathf.Sin(Time.unscaledTime * 3.4f) + 1f) * 0.5f;
            var targetFillAlpha = (byte)Mathf.RoundToInt(Mathf.Lerp(24f, 58f, targetPulse));
            var targetFill = new Color32(255, 68, 68, targetFillAlpha);
            var targetOutline = new Color32(255, 96, 66, 218);
            var previewFillAlpha = (byte)Mathf.RoundToInt(Mathf.Lerp(62f, 118f, targetPulse));
            var previewFillWithPulse = new Color32(255, 190, 48, previewFillAlpha);
            var previewOutline = new Color32(255, 226, 82, 255);
            // Shared across all DrawHexSide calls so an edge between neighbors is drawn once.
            // Drawing it twice would stack the semi-transparent line and make inner edges look
            // heavier than outer ones.
            var drawnEdges = new HashSet<string>();
            // Edge i runs from corner i to i+1, with corner 0 at angle 0 and later corners
            // counterclockwise, so 4 is the bottom edge. Each edge index is emitted across all
            // cells before the next.
            var drawOrder = new[] { 4, 5, 0, 1, 2, 3 };

            foreach (var cellIndex in availableTargetCells)
            {
                if (cellIndex >= 0 && cellIndex < centers.Length)
                {
                    DrawHexFill(vh, centers[cellIndex], side, targetFill);
                }
            }

            foreach (var cellIndex in previewTargetCells)
            {
                if (cellIndex >= 0 && cellIndex < centers.Length)
                {
                    DrawHexFill(vh, centers[cellIndex], side, previewFillWithPulse);
                }
            }

            if (activeCell >= 0 && activeCell < centers.Length)
            {
                DrawHexFill(vh, centers[activeCell], side, selectedFill);
            }

            foreach (var edgeIndex in drawOrder)
            {
                for (var cellIndex = 0; cellIndex < centers.Length; cellIndex++)
                {
                    DrawHexSide(vh, centers[cellIndex], side, edgeIndex, baseLine, 2.6f, drawnEdges);
                }
            }

            if (activeCell >= 0 && activeCell < centers.Length)
            {
                DrawHexOutline(vh, centers[activeCell], side, selectedOutline, 4.4f);
            }

            DrawHexRegionOutline(vh, centers, side, availableTargetCells, targetOutline, 3.8f);
            DrawHexRegionOutline(vh, centers, side, previewTargetCells, previewOutline, 5f);

            if (hoveredCell >= 0)
            {
                DrawHexOutline(vh, centers[hoveredCell], side, hover, 4.2f);
            }
        }

        /// <summary>
        /// Returns the first cell whose center is within 0.92 side. That radius lies between the
        /// hex's inner radius (about 0.866 side) and its corner radius (1 side). Points near a
        /// shared edge can match two cells, and the lower index wins; points near corners may match
        /// none and give -1.
        /// </summary>
        private int FindCell(Vector2 localPoint)
        {
            var rect = rectTransform.rect;
            var side = CalculateSideLength(rect);
            var centers = BuildCenters(side);

            for (var index = 0; index < centers.Length; index++)
            {
                if (Vector2.Distance(localPoint, centers[index]) <= side * 0.92f)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Measures the layout at side 1 and scales it to the rect minus 6 px per edge, using the
        /// tighter axis. At side 1 the layout is 6.5 by about 6.93. A 200 by 150 rect gives min(188
        /// / 6.5, 138 / 6.93), about 19.9.
        /// </summary>
        private float CalculateSideLength(Rect rect)
        {
            var rawBounds = CalculateBounds(BuildCentersWithoutOffset(1f), 1f);
            return Mathf.Min((rect.width - 12f) / rawBounds.width, (rect.height - 12f) / rawBounds.height);
        }

        /// <summary>
        /// Left edge sits 6 px inside the rect and the vertical middle matches the rect's, so spare
        /// width stays on the right.
        /// </summary>
        private Vector2[] BuildCenters(float side)
        {
            var centers = BuildCentersWithoutOffset(side);
            var bounds = CalculateBounds(centers, side);
            var offset = new Vector2(
                rectTransform.rect.xMin + 6f - bounds.xMin,
                rectTransform.rect.center.y - bounds.center.y);
            for (var index = 0; index < centers.Length; index++)
            {
                centers[index] += offset;
            }
            return centers;
        }

        /// <summary>
        /// Returns a fresh array each call, which BuildCenters then offsets in place.
        /// </summary>
        private Vector2[] BuildCentersWithoutOffset(float side)
        {
            var centers = new Vector2[centerCoordinates.Length];
            var sqrtThree = Mathf.Sqrt(3f);

            for (var index = 0; index < centerCoordinates.Length; index++)
            {
                var coordinate = centerCoordinates[index];
                centers[index] = new Vector2(
                    (Mirror ? -coordinate.x : coordinate.x) * side,
                    coordinate.y * sqrtThree * side);
            }

            return centers;
        }

        /// <summary>
        /// Spans every hex corner, not just centers, so the fit covers the hexes' full extent.
        /// </summary>
        private static Rect CalculateBounds(Vector2[] centers, float side)
        {
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);

            foreach (var center in centers)
            {
                foreach (var point in GetHexPoints(center, side))
                {
                    min = Vector2.Min(min, point);
                    max = Vector2.Max(max, point);
                }
            }

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static void DrawHexOutline(
            VertexHelper vh,
            Vector2 center,
            float side,
            Color32 lineColor,
            float thickness)
        {
            var points = GetHexPoints(center, side);
            for (var index = 0; index < points.Length; index++)
            {
                AddLine(vh, points[index], points[(index + 1) % points.Length], thickness, lineColor);
            }
        }

        /// <summary>
        /// Triangle fan: the center vertex, then six corners, with each triangle joining the center
        /// to two consecutive corners. Indexes are offset by the vertex count before this call.
        /// </summary>
        private static void DrawHexFill(VertexHelper vh, Vector2 center, float side, Color32 fillColor)
        {
            var points = GetHexPoints(center, side);
            var startVertex = vh.currentVertCount;

            vh.AddVert(center, fillColor, Vector2.zero);
            for (var index = 0; index < points.Length; index++)
            {
                vh.AddVert(points[index], fillColor, Vector2.zero);
            }

            for (var index = 0; index < points.Length; index++)
            {
                vh.AddTriangle(startVertex, startVertex + 1 + index, startVertex + 1 + ((index + 1) % points.Length));
            }
        }

        /// <summary>
        /// Counts how many listed cells use each edge. An edge shared by two listed cells is
        /// interior and has count 2, so only count-1 border edges are drawn. Neighbors walk a
        /// shared edge in opposite directions, which is why EdgeKey ignores direction.
        /// </summary>
        private static void DrawHexRegionOutline(
            VertexHelper vh,
            Vector2[] centers,
            float side,
            IEnumerable<int> cellIndexes,
            Color32 lineColor,
            float thickness)
        {
            var edgeCounts = new Dictionary<string, (Vector2 Start, Vector2 End, int Count)>();
            foreach (var cellIndex in cellIndexes)
            {
                if (cellIndex < 0 || cellIndex >= centers.Length)
                {
                    continue;
                }

                var points = GetHexPoints(centers[cellIndex], side);
                for (var index = 0; index < points.Length; index++)
                {
                    var start = points[index];
                    var end = points[(index + 1) % points.Length];
                    var key = EdgeKey(start, end);
                    if (edgeCounts.TryGetValue(key, out var edge))
                    {
                        edgeCounts[key] = (edge.Start, edge.End, edge.Count + 1);
                    }
                    else
                    {
                        edgeCounts.Add(key, (start, end, 1));
                    }
                }
            }

            foreach (var edge in edgeCounts.Values)
            {
                if (edge.Count == 1)
                {
                    AddLine(vh, edge.Start, edge.End, thickness, lineColor);
                }
            }
        }

        private static void DrawHexSide(
            VertexHelper vh,
            Vector2 center,
            float side,
            int edgeIndex,
            Color32 lineColor,
            float thickness,
            HashSet<string> drawnEdges)
        {
            var points = GetHexPoints(center, side);
            var start = points[edgeIndex];
            var end = points[(edgeIndex + 1) % points.Length];
            var edgeKey = EdgeKey(start, end);
            if (!drawnEdges.Add(edgeKey))
            {
                return;
            }

            AddLine(vh, start, end, thickness, lineColor);
        }

        /// <summary>
        /// Corners of a flat-topped hexagon with circumradius side, counterclockwise from angle 0.
        /// </summary>
        private static Vector2[] GetHexPoints(Vector2 center, float side)
        {
            var points = new Vector2[6];
            for (var pointIndex = 0; pointIndex < points.Length; pointIndex++)
            {
                var angle = Mathf.Deg2Rad * (60f * pointIndex);
                points[pointIndex] = center + (new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * side);
            }

            return points;
        }

        /// <summary>
        /// Rounds to hundredths so a corner computed from two neighboring centers matches despite
        /// float error. It orders endpoints by x, then y, so both directions agree. For example,
        /// (1.5, 0.866) to (0.5, 0.866) becomes 50:87:150:87.
        /// </summary>
        private static string EdgeKey(Vector2 start, Vector2 end)
        {
            var startX = Mathf.RoundToInt(start.x * 100f);
            var startY = Mathf.RoundToInt(start.y * 100f);
            var endX = Mathf.RoundToInt(end.x * 100f);
            var endY = Mathf.RoundToInt(end.y * 100f);
            if (startX > endX || (startX == endX && startY > endY))
            {
                var swappedX = startX;
                var swappedY = startY;
                startX = endX;
                startY = endY;
                endX = swappedX;
                endY = swappedY;
            }

            return startX + ":" + startY + ":" + endX + ":" + endY;
        }

        /// <summary>
        /// Quad centered on the segment, offset half the thickness along the perpendicular. Ends
        /// are square and stop at the endpoints, so meeting lines are not joined at corners.
        /// </summary>
        private static void AddLine(
            VertexHelper vh,
            Vector2 start,
            Vector2 end,
            float thickness,
            Color32 lineColor)
        {
            var direction = (end - start).normalized;
            var normal = new Vector2(-direction.y, direction.x) * (thickness * 0.5f);
            var startVertex = vh.currentVertCount;

            vh.AddVert(start - normal, lineColor, Vector2.zero);
            vh.AddVert(start + normal, lineColor, Vector2.zero);
            vh.AddVert(end + normal, lineColor, Vector2.zero);
            vh.AddVert(end - normal, lineColor, Vector2.zero);
            vh.AddTriangle(startVertex, startVertex + 1, startVertex + 2);
            vh.AddTriangle(startVertex + 2, startVertex + 3, startVertex);
        }
    }
}
