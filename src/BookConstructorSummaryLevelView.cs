/*
 * Lays out one book level summary as a single column of rows copied from a template, with an
 * empty-state text. ClearRows destroys the rows and shows emptyText, and each CreateRow hides it,
 * so a column that is cleared and given no rows shows only the placeholder.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
   /// <summary>Stable summary contract for one book level column.</summary>
   public sealed class BookConstructorSummaryLevelView : MonoBehaviour
   {
      private const float RowHeight = 40f;

      [SerializeField] private int level;
      [SerializeField] private Text totalText;
      [SerializeField] private RectTransform viewport;
      [SerializeField] private RectTransform rowsContent;
      [SerializeField] private BookConstructorSummaryRowView rowTemplate;
      [SerializeField] private Text emptyText;
      [SerializeField] private Button editButton;

      public int Level => level;
      public Text TotalText => totalText;
      public Button EditButton => editButton;
      /// <summary>
      /// Requires a level from 1 to 3, a configured row template and the empty-state text.
      /// </summary>
      public bool IsConfigured => level >= 1 && level <= 3 &&
                                 totalText != null && viewport != null &&
                                 rowsContent != null && rowTemplate != null &&
                                 rowTemplate.IsConfigured && emptyText != null &&
                                 editButton != null;

      public void Configure(
          int bookLevel,
          Text total,
          RectTransform rowsViewport,
          RectTransform content,
          BookConstructorSummaryRowView template,
          Text empty,
          Button edit)
      {
         level = bookLevel;
         totalText = total;
         viewport = rowsViewport;
         rowsContent = content;
         rowTemplate = template;
         emptyText = empty;
         editButton = edit;
      }

      public void ClearRows()
      {
         for (int index = rowsContent.childCount - 1; index >= 0; index--)
         {
            GameObject child = rowsContent.GetChild(index).gameObject;
            child.SetActive(false);
            // Destroy is deferred to the end of the frame, so deactivating first hides the row
            // immediately.
            Destroy(child);
         }
         emptyText.gameObject.SetActive(true);
      }

      public BookConstructorSummaryRowView CreateRow(int index, int rowCount)
      {
         emptyText.gameObject.SetActive(false);
         BookConstructorSummaryRowView row = Instantiate(rowTemplate, rowsContent);
         row.name = "Unit " + (index + 1);
         row.gameObject.SetActive(true);
         RectTransform rowRect = row.transform as RectTransform;
         rowRect.anchorMin = new Vector2(0.5f, 1f);
         rowRect.anchorMax = new Vector2(0.5f, 1f);
         rowRect.pivot = new Vector2(0.5f, 0.5f);
         // Rows stack down from the top centre in 40-unit steps at a height of 34; index 2 sits at
         // y = -100.
         rowRect.anchoredPosition = new Vector2(0f, -RowHeight * (index + 0.5f));
         // Width follows the viewport less 12 units but never drops below 260.
         rowRect.sizeDelta = new Vector2(Mathf.Max(260f, viewport.rect.width - 12f), 34f);
         // Content height is max(viewport height, rowCount × 40), for example 160 for four rows,
         // so a short list still fills the viewport.
         rowsContent.sizeDelta = new Vector2(0f, Mathf.Max(viewport.rect.height, rowCount * RowHeight));
         return row;
      }
   }
}
