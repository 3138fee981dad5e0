/*
 * Holds the name and count texts for one summary row; it counts as configured only when both are
 * set, which the summary column's IsConfigured also requires of its template.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
   /// <summary>Stable text contract for one saved unit total.</summary>
   public sealed class BookConstructorSummaryRowView : MonoBehaviour
   {
      [SerializeField] private Text unitNameText;
      [SerializeField] private Text countText;

      public Text UnitNameText => unitNameText;
      public Text CountText => countText;

      public bool IsConfigured => unitNameText != null && countText != null;

      public void Configure(Text unitName, Text count)
      {
         unitNameText = unitName;
         countText = count;
      }
   }
}
