/*
 * Groups the book constructor screen into two panels. The overview panel has a title, template and
 * description labels, upgrade costs and three summary level views; the editor panel has a name
 * input, template navigation, three level views, save and a message label. References arrive from
 * the Inspector or from Configure, and IsConfigured validates them, including that each panel has
 * exactly levels 1, 2 and 3. ShowOverview and ShowEditor switch which root GameObject is active,
 * and ShowEditor also shows only the level view matching the requested level.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class BookConstructorView : MonoBehaviour
    {
        /// <summary>
        /// Fields under this header belong to the panel activated by ShowOverview.
        /// </summary>
        [Header("Overview")]
        [SerializeField] private GameObject overviewRoot = null;
        [SerializeField] private Text titleText = null;
        [SerializeField] private Text overviewTemplateText = null;
        [SerializeField] private Text overviewDescriptionText = null;
        /// <summary>
        /// IsConfigured does not check this block, so it may be null on a view that reports
        /// configured.
        /// </summary>
        [SerializeField] private ResourceAmountBlock overviewUpgradeCosts = null;
        /// <summary>
        /// Must hold exactly three configured entries whose Level values are 1, 2 and 3 in any
        /// order, as IsConfigured enforces.
        /// </summary>
        [SerializeField] private BookConstructorSummaryLevelView[] summaryLevels = null;
        [SerializeField] private Button backButton = null;

        /// <summary>
        /// Fields under this header belong to the panel activated by ShowEditor.
        /// </summary>
        [Header("Editor")]
        [SerializeField] private GameObject editorRoot = null;
        [SerializeField] private Text editorTitleText = null;
        [SerializeField] private RectTransform contentRoot = null;
        [SerializeField] private Text templateText = null;
        [SerializeField] private Text descriptionText = null;
        /// <summary>
        /// Like the overview cost block, this is not checked by IsConfigured.
        /// </summary>
        [SerializeField] private ResourceAmountBlock editorUpgradeCosts = null;
        [SerializeField] private InputField nameInput = null;
        [SerializeField] private Button previousTemplateButton = null;
        [SerializeField] private Button nextTemplateButton = null;
        /// <summary>
        /// Same rule as summaryLevels; ShowEditor matches its targetLevel against these Level
        /// values to pick the single visible view.
        /// </summary>
        [SerializeField] private BookConstructorLevelView[] levels = null;
        [SerializeField] private Button editorBackButton = null;
        [SerializeField] private Button saveButton = null;
        [SerializeField] private Text messageText = null;

        public GameObject OverviewRoot { get { return overviewRoot; } }
        public Text TitleText { get { return titleText; } }
        public Text OverviewTemplateText { get { return overviewTemplateText; } }
        public Text OverviewDescriptionText { get { return overviewDescriptionText; } }
        public ResourceAmountBlock OverviewUpgradeCosts { get { return overviewUpgradeCosts; } }
        public BookConstructorSummaryLevelView[] SummaryLevels { get { return summaryLevels; } }
        public Button BackButton { get { return backButton; } }
        public GameObject EditorRoot { get { return editorRoot; } }
        public Text EditorTitleText { get { return editorTitleText; } }
        public RectTransform ContentRoot { get { return contentRoot; } }
        public Text TemplateText { get { return templateText; } }
        public Text DescriptionText { get { return descriptionText; } }
        public ResourceAmountBlock EditorUpgradeCosts { get { return editorUpgradeCosts; } }
        public InputField NameInput { get { return nameInput; } }
        public Button PreviousTemplateButton { get { return previousTemplateButton; } }
        public Button NextTemplateButton { get { return nextTemplateButton; } }
        public BookConstructorLevelView[] Levels { get { return levels; } }
        public Button EditorBackButton { get { return editorBackButton; } }
        public Button SaveButton { get { return saveButton; } }
        public Text MessageText { get { return messageText; } }

        /// <summary>
        /// Requires every reference except the two upgrade cost blocks. For each level array it
        /// sorts the Level values and compares them to 1, 2, 3, so {3, 1, 2} passes while {1, 1, 3}
        /// or a four-element array fails. The per-element null check runs inside All before Select,
        /// and &amp;&amp; short-circuits, so Level is never read from a null entry.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return overviewRoot != null && titleText != null && overviewTemplateText != null &&
                    overviewDescriptionText != null && summaryLevels != null &&
                    summaryLevels.Length == 3 && summaryLevels.All(level =>
                        level != null && level.IsConfigured) &&
                    summaryLevels.Select(level => level.Level).OrderBy(level => level)
                        .SequenceEqual(new[] { 1, 2, 3 }) && backButton != null &&
                    editorRoot != null && editorTitleText != null && contentRoot != null &&
                    templateText != null && descriptionText != null && nameInput != null &&
                    previousTemplateButton != null && nextTemplateButton != null &&
                    levels != null && levels.Length == 3 && levels.All(level =>
                        level != null && level.IsConfigured) &&
                    levels.Select(level => level.Level).OrderBy(level => level)
                        .SequenceEqual(new[] { 1, 2, 3 }) && editorBackButton != null &&
                    saveButton != null && messageText != null;
            }
        }

        /// <summary>
        /// Overwrites all twenty references in one call without validation; the arrays are stored
        /// by reference, so later changes to the caller's array show through here.
        /// </summary>
        public void Configure(
            GameObject overview,
            Text title,
            Text overviewTemplate,
            Text overviewDescription,
            ResourceAmountBlock overviewCosts,
            BookConstructorSummaryLevelView[] overviewLevels,
            Button back,
            GameObject editor,
            Text editorTitle,
            RectTransform content,
            Text template,
            Text description,
            ResourceAmountBlock editorCosts,
            InputField bookName,
            Button previousTemplate,
            Button nextTemplate,
            BookConstructorLevelView[] levelViews,
            Button editorBack,
            Button save,
            Text message)
        {
            overviewRoot = overview;
            titleText = title;
            overviewTemplateText = overviewTemplate;
            overviewDescriptionText = overviewDescription;
            overviewUpgradeCosts = overviewCosts;
            summaryLevels = overviewLevels;
            backButton = back;
            editorRoot = editor;
            editorTitleText = editorTitle;
            contentRoot = content;
            templateText = template;
            descriptionText = description;
            editorUpgradeCosts = editorCosts;
            nameInput = bookName;
            previousTemplateButton = previousTemplate;
            nextTemplateButton = nextTemplate;
            levels = levelViews;
            editorBackButton = editorBack;
            saveButton = save;
            messageText = message;
        }

        /// <summary>
        /// Touches no level views, so the editor's per-level active states stay as the last
        /// ShowEditor left them.
        /// </summary>
        public void ShowOverview()
        {
            overviewRoot.SetActive(true);
            editorRoot.SetActive(false);
        }

        /// <summary>
        /// For targetLevel 2 the title reads EDIT LEVEL 2, view 2 is activated and views 1 and 3
        /// are deactivated. A value outside 1 to 3 still updates the title but leaves every level
        /// view inactive.
        /// </summary>
        public void ShowEditor(int targetLevel)
        {
            overviewRoot.SetActive(false);
            editorRoot.SetActive(true);
            editorTitleText.text = "EDIT LEVEL " + targetLevel.ToString();
            foreach (BookConstructorLevelView level in levels)
            {
                level.gameObject.SetActive(level.Level == targetLevel);
            }
        }
    }
}
