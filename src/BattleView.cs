/*
 * Holds references to the battle screen's UI elements in groups (scene roots, battlefield, combat
 * log, actions, spellbook, overlays and floating panels) and exposes each through a read-only
 * property. The references come from serialized inspector fields or from the Configure methods,
 * which overwrite one group at a time without checking anything. IsConfigured and
 * ConfigurationError then run the same checks over the same groups. The first gives a yes or no
 * answer, and the second names the first group that fails. Fixed counts are part of the contract:
 * three resource texts per side, four skill buttons, and twelve spell slots with twelve icons and
 * twelve count texts.
 */
using System.Linq;
using ProjectMomentum;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
   /// <summary>Stable battle scene contract.</summary>
   public sealed class BattleView : MonoBehaviour
   {
      /// <summary>
      /// ConfigureScene replaces these three scene roots together, and ConfigurationError reports
      /// any missing one as "scene roots".
      /// </summary>
      [Header("Scene")]
      [SerializeField] private Canvas canvas;
      [SerializeField] private RectTransform safeAreaRoot;
      [SerializeField] private GameObject panel;

      [Header("Battlefield")]
      [SerializeField] private Text leftPlayerName;
      [SerializeField] private Text rightPlayerName;
      /// <summary>
      /// Each side's array must hold exactly three non-null Text entries, as HasThreeTexts checks;
      /// any other length makes both checks fail with "resource texts".
      /// </summary>
      [SerializeField] private Text[] leftResourceTexts;
      [SerializeField] private Text[] rightResourceTexts;
      [SerializeField] private RectTransform queueContent;
      [SerializeField] private Text turnLabel;
      [SerializeField] private Text timerText;
      [SerializeField] private Text roundText;
      [SerializeField] private Text elapsedTimeText;
      [SerializeField] private RectTransform leftGridRoot;
      [SerializeField] private RectTransform rightGridRoot;
      [SerializeField] private Button quitButton;
      [SerializeField] private Button optionsButton;
      [SerializeField] private Text messageText;

      [Header("Combat log")]
      [SerializeField] private Text combatLogText;
      [SerializeField] private ScrollRect combatLogScroll;

      [Header("Actions")]
      [SerializeField] private GameObject actionBar;
      /// <summary>
      /// Must hold exactly four non-null buttons; a fifth button or a null entry fails the checks
      /// as "action bar".
      /// </summary>
      [SerializeField] private Button[] skillButtons;
      [SerializeField] private Button endTurnButton;

      [Header("Spellbook")]
      [SerializeField] private Button spellbookButton;
      [SerializeField] private Image spellbookButtonImage;
      [SerializeField] private GameObject spellbookOverlay;
      [SerializeField] private Button spellbookCloseButton;
      /// <summary>
      /// spellSlots, spellSlotIcons and spellSlotRemainingTexts are each checked on their own for
      /// exactly twelve non-null entries, so their lengths match once configured, but nothing ties
      /// entry i of one array to entry i of another.
      /// </summary>
      [SerializeField] private RectTransform[] spellSlots;
      [SerializeField] private Image[] spellSlotIcons;
      [SerializeField] private Text[] spellSlotRemainingTexts;

      [Header("Battle overlays")]
      [SerializeField] private GameObject resultOverlay;
      [SerializeField] private Text resultText;
      /// <summary>
      /// resultStatisticsMessage and the three result arrays below are not covered by IsConfigured
      /// or ConfigurationError, so they can be null or of any length on a view that reports itself
      /// configured.
      /// </summary>
      [SerializeField] private Text resultStatisticsMessage;
      [SerializeField] private Text[] resultPlayerNames;
      [SerializeField] private ResourceAmountBlock[] resultResourceBlocks;
      [SerializeField] private RectTransform[] resultUnitContents;
      [SerializeField] private Button resultConfirmButton;
      [SerializeField] private GameObject bookChoiceOverlay;
      [SerializeField] private RectTransform bookChoiceContent;
      [SerializeField] private Text bookChoiceMessage;

      [Header("Floating panels")]
      [SerializeField] private GameObject unitStatsPanel;
      [SerializeField] private Text unitStatsText;
      /// <summary>
      /// unitStatsResources and skillTooltipResources are likewise outside both checks.
      /// </summary>
      [SerializeField] private ResourceAmountBlock unitStatsResources;
      [SerializeField] private RectTransform unitBuffContainer;
      [SerializeField] private GameObject skillTooltipPanel;
      [SerializeField] private Text skillTooltipText;
      [SerializeField] private ResourceAmountBlock skillTooltipResources;

      /// <summary>
      /// These properties only read the fields; the references change only through the Configure
      /// methods or the inspector.
      /// </summary>
      public Canvas Canvas => canvas;
      public RectTransform SafeAreaRoot => safeAreaRoot;
      public GameObject Panel => panel;
      public Text LeftPlayerName => leftPlayerName;
      public Text RightPlayerName => rightPlayerName;
      public Text[] LeftResourceTexts => leftResourceTexts;
      public Text[] RightResourceTexts => rightResourceTexts;
      public RectTransform QueueContent => queueContent;
      public Text TurnLabel => turnLabel;
      public Text TimerText => timerText;
      public Text RoundText => roundText;
      public Text ElapsedTimeText => elapsedTimeText;
      public RectTransform LeftGridRoot => leftGridRoot;
      public RectTransform RightGridRoot => rightGridRoot;
      public Button QuitButton => quitButton;
      public Button OptionsButton => optionsButton;
      public Text MessageText => messageText;
      public Text CombatLogText => combatLogText;
      public ScrollRect CombatLogScroll => combatLogScroll;
      public GameObject ActionBar => actionBar;
      public Button[] SkillButtons => skillButtons;
      public Button EndTurnButton => endTurnButton;
      public Button SpellbookButton => spellbookButton;
      public Image SpellbookButtonImage => spellbookButtonImage;
      public GameObject SpellbookOverlay => spellbookOverlay;
      public Button SpellbookCloseButton => spellbookCloseButton;
      public RectTransform[] SpellSlots => spellSlots;
      public Image[] SpellSlotIcons => spellSlotIcons;
      public Text[] SpellSlotRemainingTexts => spellSlotRemainingTexts;
      public GameObject ResultOverlay => resultOverlay;
      public Text ResultText => resultText;
      public Text ResultStatisticsMessage => resultStatisticsMessage;
      public Text[] ResultPlayerNames => resultPlayerNames;
      public ResourceAmountBlock[] ResultResourceBlocks => resultResourceBlocks;
      public RectTransform[] ResultUnitContents => resultUnitContents;
      public Button ResultConfirmButton => resultConfirmButton;
      public GameObject BookChoiceOverlay => bookChoiceOverlay;
      public RectTransform BookChoiceContent => bookChoiceContent;
      public Text BookChoiceMessage => bookChoiceMessage;
      public GameObject UnitStatsPanel => unitStatsPanel;
      public Text UnitStatsText => unitStatsText;
      public ResourceAmountBlock UnitStatsResources => unitStatsResources;
      public RectTransform UnitBuffContainer => unitBuffContainer;
      public GameObject SkillTooltipPanel => skillTooltipPanel;
      public Text SkillTooltipText => skillTooltipText;
      public ResourceAmountBlock SkillTooltipResources => skillTooltipResources;

      /// <summary>
      /// True only when every required reference is set and each fixed-size array has its exact
      /// length; it tests the same conditions as ConfigurationError, so it is true exactly when
      /// that property returns an empty string.
      /// </summary>
      public bool IsConfigured
      {
         get
         {
            // Short-circuit evaluation matters here: the skillButtons null test comes before
            // Length and All, so a null array yields false instead of throwing.
            return canvas != null && safeAreaRoot != null && panel != null &&
                   leftPlayerName != null && rightPlayerName != null &&
                   HasThreeTexts(leftResourceTexts) && HasThreeTexts(rightResourceTexts) &&
                   queueContent != null && turnLabel != null && timerText != null &&
                   roundText != null && elapsedTimeText != null &&
                   leftGridRoot != null && rightGridRoot != null &&
                   quitButton != null && optionsButton != null && messageText != null &&
                   combatLogText != null && combatLogScroll != null &&
                   actionBar != null && skillButtons != null && skillButtons.Length == 4 &&
                   skillButtons.All(button => button != null) && endTurnButton != null &&
                   spellbookButton != null && spellbookButtonImage != null &&
                   spellbookOverlay != null && spellbookCloseButton != null &&
                   HasTwelve(spellSlots) && HasTwelve(spellSlotIcons) &&
                   HasTwelve(spellSlotRemainingTexts) &&
                   resultOverlay != null && resultText != null &&
                   resultConfirmButton != null && bookChoiceOverlay != null &&
                   bookChoiceContent != null && bookChoiceMessage != null &&
                   unitStatsPanel != null && unitStatsText != null &&
                   unitBuffContainer != null && skillTooltipPanel != null &&
                   skillTooltipText != null;
         }
      }

      /// <summary>
      /// Walks the same groups as IsConfigured, in field order, and returns the label of the first
      /// group with a missing or wrongly sized reference, or string.Empty when nothing fails; for
      /// example, with the scene roots set but leftResourceTexts holding two entries, the result is
      /// "resource texts" and later groups are not examined.
      /// </summary>
      public string ConfigurationError
      {
         get
         {
            if (canvas == null || safeAreaRoot == null || panel == null)
               return "scene roots";
            if (leftPlayerName == null || rightPlayerName == null)
               return "player names";
            if (!HasThreeTexts(leftResourceTexts) || !HasThreeTexts(rightResourceTexts))
               return "resource texts";
            if (queueContent == null || turnLabel == null || timerText == null)
               return "turn queue";
            if (roundText == null || elapsedTimeText == null)
               return "battle timeline";
            if (leftGridRoot == null || rightGridRoot == null)
               return "battle grids";
            if (quitButton == null || optionsButton == null || messageText == null)
               return "battle controls";
            if (combatLogText == null || combatLogScroll == null)
               return "combat log";
            // Length is tested before Any, so a null or wrongly sized array never reaches the
            // per-element scan; an array of four with one null button still fails here.
            if (actionBar == null || skillButtons == null || skillButtons.Length != 4 ||
                skillButtons.Any(button => button == null) || endTurnButton == null)
               return "action bar";
            if (spellbookButton == null || spellbookButtonImage == null ||
                spellbookOverlay == null || spellbookCloseButton == null)
               return "spellbook shell";
            // The three slot arrays get separate labels, so the message says which of them is
            // wrong.
            if (!HasTwelve(spellSlots)) return "spell slots";
            if (!HasTwelve(spellSlotIcons)) return "spell slot icons";
            if (!HasTwelve(spellSlotRemainingTexts)) return "spell slot counts";
            if (resultOverlay == null || resultText == null || resultConfirmButton == null)
               return "result overlay";
            if (bookChoiceOverlay == null || bookChoiceContent == null || bookChoiceMessage == null)
               return "book choice overlay";
            if (unitStatsPanel == null || unitStatsText == null || unitBuffContainer == null)
               return "unit stats";
            if (skillTooltipPanel == null || skillTooltipText == null)
               return "skill tooltip";
            // Empty means every checked group passed.
            return string.Empty;
         }
      }

      /// <summary>
      /// The Configure methods assign their arguments directly with no null or length checks and
      /// replace any inspector values; whether the result is valid is known only afterwards through
      /// IsConfigured or ConfigurationError.
      /// </summary>
      public void ConfigureScene(Canvas battleCanvas, RectTransform safeArea, GameObject battlePanel)
      {
         canvas = battleCanvas;
         safeAreaRoot = safeArea;
         panel = battlePanel;
      }

      /// <summary>
      /// Replaces all fourteen battlefield references at once; the resource arrays are stored by
      /// reference, so later changes to the caller's arrays also change what HasThreeTexts sees.
      /// </summary>
      public void ConfigureBattlefield(
          Text leftName,
          Text rightName,
          Text[] leftResources,
          Text[] rightResources,
          RectTransform queue,
          Text turn,
          Text timer,
          Text round,
          Text elapsedTime,
          RectTransform leftBattleGridRoot,
          RectTransform rightBattleGridRoot,
          Button quit,
          Button options,
          Text message)
      {
         leftPlayerName = leftName;
         rightPlayerName = rightName;
         leftResourceTexts = leftResources;
         rightResourceTexts = rightResources;
         queueContent = queue;
         turnLabel = turn;
         timerText = timer;
         roundText = round;
         elapsedTimeText = elapsedTime;
         leftGridRoot = leftBattleGridRoot;
         rightGridRoot = rightBattleGridRoot;
         quitButton = quit;
         optionsButton = options;
         messageText = message;
      }

      public void ConfigureCombatLog(Text logText, ScrollRect logScroll)
      {
         combatLogText = logText;
         combatLogScroll = logScroll;
      }

      /// <summary>
      /// skills must be an array of exactly four non-null buttons for the view to count as
      /// configured.
      /// </summary>
      public void ConfigureActions(GameObject bar, Button[] skills, Button endTurn)
      {
         actionBar = bar;
         skillButtons = skills;
         endTurnButton = endTurn;
      }

      /// <summary>
      /// slots, icons and remainingTexts each need twelve non-null entries; arrays of other lengths
      /// are accepted here and show up only later as "spell slots", "spell slot icons" or "spell
      /// slot counts".
      /// </summary>
      public void ConfigureSpellbook(
          Button hudButton,
          Image hudImage,
          GameObject overlay,
          Button close,
          RectTransform[] slots,
          Image[] icons,
          Text[] remainingTexts)
      {
         spellbookButton = hudButton;
         spellbookButtonImage = hudImage;
         spellbookOverlay = overlay;
         spellbookCloseButton = close;
         spellSlots = slots;
         spellSlotIcons = icons;
         spellSlotRemainingTexts = remainingTexts;
      }

      /// <summary>
      /// The checks require only result, resultLabel, resultConfirm and the three book choice
      /// arguments; resultMessage, resultNames, resultResources and resultUnits may be null.
      /// </summary>
      public void ConfigureOverlays(
          GameObject result,
          Text resultLabel,
          Text resultMessage,
          Text[] resultNames,
          ResourceAmountBlock[] resultResources,
          RectTransform[] resultUnits,
          Button resultConfirm,
          GameObject bookChoice,
          RectTransform bookContent,
          Text bookMessage)
      {
         resultOverlay = result;
         resultText = resultLabel;
         resultStatisticsMessage = resultMessage;
         resultPlayerNames = resultNames;
         resultResourceBlocks = resultResources;
         resultUnitContents = resultUnits;
         resultConfirmButton = resultConfirm;
         bookChoiceOverlay = bookChoice;
         bookChoiceContent = bookContent;
         bookChoiceMessage = bookMessage;
      }

      /// <summary>
      /// statsResources and tooltipResources may be null without affecting IsConfigured, but the
      /// other five arguments are required.
      /// </summary>
      public void ConfigureFloatingPanels(
          GameObject statsPanel,
          Text statsText,
          ResourceAmountBlock statsResources,
          RectTransform buffs,
          GameObject tooltipPanel,
          Text tooltipText,
          ResourceAmountBlock tooltipResources)
      {
         unitStatsPanel = statsPanel;
         unitStatsText = statsText;
         unitStatsResources = statsResources;
         unitBuffContainer = buffs;
         skillTooltipPanel = tooltipPanel;
         skillTooltipText = tooltipText;
         skillTooltipResources = tooltipResources;
      }

      /// <summary>
      /// Requires a non-null array of length three with no null element; Text is a Unity object, so
      /// a destroyed component also compares equal to null and fails the check.
      /// </summary>
      private static bool HasThreeTexts(Text[] values)
      {
         return values != null && values.Length == 3 &&
                values.All(value => value != null);
      }

      /// <summary>
      /// Twelve-entry check shared by the slot, icon and count arrays; a null array, a wrong length
      /// or any null element yields false.
      /// </summary>
      private static bool HasTwelve<T>(T[] values) where T : Object
      {
         return values != null && values.Length == 12 &&
                values.All(value => value != null);
      }
   }
}
