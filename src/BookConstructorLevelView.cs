/*
 * Lays out one book level column as a scrolling grid of unit rows copied from a template. A caller
 * clears the column with ClearRows, then calls CreateRow for index 0 to rowCount-1; each call
 * places its row and resizes rowsContent to fit all rowCount rows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
   /// <summary>Stable table contract for one book level column.</summary>
   public sealed class BookConstructorLevelView : MonoBehaviour
   {
      private const float RowHeight = 42f;

      [SerializeField] private int level;
      [SerializeField] private Text totalText;
      [SerializeField] private RectTransform viewport;
      [SerializeField] private RectTransform rowsContent;
      [SerializeField] private BookConstructorUnitRowView rowTemplate;
      [SerializeField] private Button addButton;
      [SerializeField, Min(1)] private int columnCount = 1;

      public int Level => level;
      public Text TotalText => totalText;
      public RectTransform Viewport => viewport;
      public RectTransform RowsContent => rowsContent;
      public BookConstructorUnitRowView RowTemplate => rowTemplate;
      public Button AddButton => addButton;

      /// <summary>
      /// Requires a level from 1 to 3 and a configured row template; columnCount is not part of the
      /// check.
      /// </summary>
      public bool IsConfigured => level >= 1 && level <= 3 &&
                                 totalText != null && viewport != null &&
                                 rowsContent != null && rowTemplate != null &&
                                 rowTemplate.IsConfigured && addButton != null;

      public void Configure(
          int bookLevel,
          Text total,
          RectTransform rowsViewport,
          RectTransform content,
          BookConstructorUnitRowView template,
          Button add,
          int columns = 1)
      {
         level = bookLevel;
         totalText = total;
         viewport = rowsViewport;
         rowsContent = content;
         rowTemplate = template;
         addButton = add;
         columnCount = Mathf.Max(1, columns);
      }

      /// <summary>
      /// Destroy takes effect at the end of the frame, so each child is deactivated first to
      /// disappear at once; until then it stays under rowsContent and in childCount.
      /// </summary>
      public void ClearRows()
      {
         for (int index = rowsContent.childCount - 1; index >= 0; index--)
         {
            GameObject child = rowsContent.GetChild(index).gameObject;
            child.SetActive(false);
            Destroy(child);
         }
      }

      public BookConstructorUnitRowView CreateRow(int index, int rowCount)
      {
         BookConstructorUnitRowView row = Instantiate(rowTemplate, rowsContent);
         row.name = "Unit Row " + (index + 1);
         row.gameObject.SetActive(true);

         RectTransform rowRect = row.transform as RectTransform;
         rowRect.anchorMin = new Vector2(0.5f, 1f);
         rowRect.anchorMax = new Vector2(0.5f, 1f);
         rowRect.pivot = new Vector2(0.5f, 0.5f);

         int columns = Mathf.Max(1, columnCount);
         // Cells share the viewport width minus the 16-unit gaps but never shrink below 280; for
         // example, 2 columns in a 600-wide viewport give (600 - 16) / 2 = 292, while in a
         // 400-wide viewport the result of 192 is raised to 280.
         float cellWidth = Mathf.Max(280f, (viewport.rect.width - 16f * (columns - 1)) / columns);
         int columnIndex = index % columns;
         int gridRowIndex = index / columns;
         float contentWidth = cellWidth * columns + 16f * (columns - 1);
         // With top-centre anchors and a centre pivot, x is an offset from the middle; with
         // cellWidth 292 and 2 columns, contentWidth is 600, so index 3 lands in column 1 of grid
         // row 1 at x = -300 + 146 + 308 = 154 and y = -63.
         float x = -contentWidth * 0.5f + cellWidth * 0.5f + columnIndex * (cellWidth + 16f);
         rowRect.anchoredPosition = new Vector2(x, -RowHeight * (gridRowIndex + 0.5f));
         rowRect.sizeDelta = new Vector2(cellWidth, 36f);

         // Recomputed on every call from rowCount, not from the rows made so far: 5 rows in 2
         // columns need 3 grid rows, giving a height of max(viewport height, 126).
         int rows = Mathf.CeilToInt(rowCount / (float)columns);
         float contentHeight = Mathf.Max(viewport.rect.height, rows * RowHeight);
         rowsContent.sizeDelta = new Vector2(0f, contentHeight);
         return row;
      }
   }
}
