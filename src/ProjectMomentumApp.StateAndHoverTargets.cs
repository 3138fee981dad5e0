/*
 * Shared state and helpers for the client app: a colour palette, a battle-grid lattice, spellbook
 * slot positions and per-unit-type maps from animation to sprite-sheet row, plus the dictionaries
 * and arrays that hold session, battle, replay and spellbook UI state keyed by id or slot index.
 * Static helpers make sure a working UGUI event system exists and load fonts with fallbacks. A
 * coroutine loads post-combat statistics by fetching the replay list, picking the entry for one
 * battle and downloading it, and drops the result once a newer request starts or the overlay
 * closes. Three small components pass pointer hover, right-button hold and click events to
 * callbacks their owner sets, and SpellSlotView draws a yellow outline only while hovered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.LowLevel;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        private const int BookLevelUnitCapacity = 20;
        /// <summary>
        /// Replay playback multipliers, from slowest to fastest.
        /// </summary>
        private static readonly float[] ReplayPlaybackSpeeds = { 1f, 2f, 4f, 8f };
        /// <summary>
        /// Colour32 values from 0 to 255 turn into Color channels from 0 to 1 through the implicit
        /// conversion; the two panel shades use alpha 248 and 244, so they are slightly
        /// see-through.
        /// </summary>
        private static readonly Color GothicBlack = new Color32(11, 9, 10, 255);
        private static readonly Color GothicPanel = new Color32(24, 18, 20, 248);
        private static readonly Color GothicPanelInset = new Color32(15, 12, 13, 244);
        private static readonly Color GothicIron = new Color32(91, 80, 72, 255);
        private static readonly Color GothicGold = new Color32(184, 146, 82, 255);
        private static readonly Color GothicIvory = new Color32(239, 235, 222, 255);
        private static readonly Color GothicInk = new Color32(20, 16, 15, 255);
        private static readonly Color GothicMutedText = new Color32(194, 184, 166, 255);
        // A non-square battle tile maps to an approximately 2.13:1 mesh after perspective.
        // This staggered lattice keeps every rendered diamond edge close to 45 degrees.
        private static readonly (int x, int y)[] BattleCellCoordinates =
        {
            (0, 0),
            (3, -1), (3, 1),
            (6, -2), (6, 0), (6, 2),
            (9, -3), (9, -1), (9, 1), (9, 3)
        };
        /// <summary>
        /// Twelve anchors, as many as the spell slot arrays below: indices 0 to 5 fill the left
        /// page (x -232 and -84) row by row from y 132 down to -98, and indices 6 to 11 fill the
        /// right page (x 84 and 232) the same way.
        /// </summary>
        private static readonly Vector2[] SpellbookSlotAnchors =
        {
            new Vector2(-232f, 132f),
            new Vector2(-84f, 132f),
            new Vector2(-232f, 18f),
            new Vector2(-84f, 18f),
            new Vector2(-232f, -98f),
            new Vector2(-84f, -98f),
            new Vector2(84f, 132f),
            new Vector2(232f, 132f),
            new Vector2(84f, 18f),
            new Vector2(232f, 18f),
            new Vector2(84f, -98f),
            new Vector2(232f, -98f)
        };

        /// <summary>
        /// Maps each animation to its row in a sprite sheet; an animation missing from a map, such
        /// as Cast here, has no row in that sheet.
        /// </summary>
        private static readonly Dictionary<UnitAnimation, int> CompactUnitAnimationRows = new Dictionary<UnitAnimation, int>
        {
            { UnitAnimation.Idle, 0 },
            { UnitAnimation.Attack, 1 },
            { UnitAnimation.Hit, 2 },
            { UnitAnimation.Dead, 3 },
            { UnitAnimation.Summon, 4 }
        };

        /// <summary>
        /// Same layout as the compact map, with ShieldBash added as row 5.
        /// </summary>
        private static readonly Dictionary<UnitAnimation, int> SoldierAnimationRows = new Dictionary<UnitAnimation, int>
        {
            { UnitAnimation.Idle, 0 },
            { UnitAnimation.Attack, 1 },
            { UnitAnimation.Hit, 2 },
            { UnitAnimation.Dead, 3 },
            { UnitAnimation.Summon, 4 },
            { UnitAnimation.ShieldBash, 5 }
        };

        /// <summary>
        /// Cast takes row 2, so Hit, Dead and Summon sit one row lower than in the compact layout;
        /// the priest map below uses the same rows.
        /// </summary>
        private static readonly Dictionary<UnitAnimation, int> MageAnimationRows = new Dictionary<UnitAnimation, int>
        {
            { UnitAnimation.Idle, 0 },
            { UnitAnimation.Attack, 1 },
            { UnitAnimation.Cast, 2 },
            { UnitAnimation.Hit, 3 },
            { UnitAnimation.Dead, 4 },
            { UnitAnimation.Summon, 5 }
        };

        private static readonly Dictionary<UnitAnimation, int> PriestAnimationRows = new Dictionary<UnitAnimation, int>
        {
            { UnitAnimation.Idle, 0 },
            { UnitAnimation.Attack, 1 },
            { UnitAnimation.Cast, 2 },
            { UnitAnimation.Hit, 3 },
            { UnitAnimation.Dead, 4 },
            { UnitAnimation.Summon, 5 }
        };

        /// <summary>
        /// No Attack row, and Summon comes before Dead, so Dead is row 4 and not row 3.
        /// </summary>
        private static readonly Dictionary<UnitAnimation, int> SaintessAnimationRows = new Dictionary<UnitAnimation, int>
        {
            { UnitAnimation.Idle, 0 },
            { UnitAnimation.Cast, 1 },
            { UnitAnimation.Hit, 2 },
            { UnitAnimation.Summon, 3 },
            { UnitAnimation.Dead, 4 }
        };

        /// <summary>
        /// Block sits at row 3, which pushes Summon to 4, and Dead follows Summon at 5, before
        /// ShieldBash at 6.
        /// </summary>
        private static readonly Dictionary<UnitAnimation, int> ArmoredSoldierAnimationRows = new Dictionary<UnitAnimation, int>
        {
            { UnitAnimation.Idle, 0 },
            { UnitAnimation.Attack, 1 },
            { UnitAnimation.Hit, 2 },
            { UnitAnimation.Block, 3 },
            { UnitAnimation.Summon, 4 },
            { UnitAnimation.Dead, 5 },
            { UnitAnimation.ShieldBash, 6 }
        };

        /// <summary>
        /// Prefers an event system that is already active in the hierarchy, then any one at all
        /// including inactive ones, and creates one only if none exists; whichever is picked is
        /// then turned on and given a new-input-system UI module.
        /// </summary>
        private static EventSystem EnsureEventSystem()
        {
            var eventSystem = UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(candidate => candidate != null && candidate.gameObject.activeInHierarchy);
            if (eventSystem == null)
            {
                // An inactive event system is still reused here instead of creating a second one;
                // the lines below activate and enable it.
                eventSystem = UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(candidate => candidate != null);
            }
            if (eventSystem == null)
            {
                var eventSystemObject = new GameObject("EventSystem");
                eventSystem = eventSystemObject.AddComponent<EventSystem>();
            }
            eventSystem.gameObject.SetActive(true);
            eventSystem.enabled = true;

            // Unity 6 defaults to the standalone module unless the new input system is
            // explicitly active, which can prevent UGUI from receiving pointer events.
            var inputModule = eventSystem.GetComponent<InputSystemUIInputModule>();
            // AssignDefaultActions runs only on a module added here, so a module that already
            // exists keeps whatever actions it had.
            if (inputModule == null)
            {
                inputModule = eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
                inputModule.AssignDefaultActions();
            }
            inputModule.enabled = true;

            return eventSystem;
        }

        /// <summary>
        /// Tries the bundled garamond resource first, then Unity's built-in LegacyRuntime.ttf, then
        /// Arial.ttf, and returns null if all three fail.
        /// </summary>
        private static Font LoadFont()
        {
            var font = Resources.Load<Font>("Fonts/EBGaramond-VariableFont_wght");
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            return font;
        }

        /// <summary>
        /// Title text uses the bundled Cinzel font when present and otherwise falls back to the
        /// same body-font chain.
        /// </summary>
        private static Font LoadTitleFont()
        {
            var font = Resources.Load<Font>("Fonts/Cinzel-VariableFont_wght");
            return font != null ? font : LoadFont();
        }

        /// <summary>
        /// These two row maps use the default case-sensitive comparer, while the unit, sprite and
        /// resource maps below match ids without regard to case.
        /// </summary>
        private readonly Dictionary<string, GameObject> userRows = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> replayRows = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, BattleUnitDto> replayUnitState = new Dictionary<string, BattleUnitDto>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> battleUnitObjects = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BattleUnitDto> battleUnits = new Dictionary<string, BattleUnitDto>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Vector2> battleUnitBasePositions = new Dictionary<string, Vector2>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Coroutine> hitFeedbackCoroutines = new Dictionary<string, Coroutine>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, UnitTemplateDto> unitTemplates = new Dictionary<string, UnitTemplateDto>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> queueIconHighlights = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ResourceFloatState> activeResourceFloats = new Dictionary<string, ResourceFloatState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of units already counted as dead, compared without regard to case like the unit
        /// dictionaries.
        /// </summary>
        private readonly HashSet<string> deadUnitIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> combatLogLines = new List<string>();
        private readonly List<string> chatLines = new List<string>();
        private Text[] constructorLevelTotals = new Text[3];
        /// <summary>
        /// Each of these three arrays has two entries, one per side of the battle result.
        /// </summary>
        private Text[] battleResultPlayerNames = new Text[2];
        private ResourceAmountBlock[] battleResultResourceBlocks = new ResourceAmountBlock[2];
        private RectTransform[] battleResultUnitContents = new RectTransform[2];
        private readonly List<GameObject> unitBuffRows = new List<GameObject>();
        /// <summary>
        /// -1 means no cell or spell slot is selected.
        /// </summary>
        private int moveSourceCellIndex = -1;
        private int selectedSpellSlot = -1;
        /// <summary>
        /// Five parallel arrays of twelve, one element per spellbook slot, indexed the same way as
        /// SpellbookSlotAnchors.
        /// </summary>
        private readonly GameObject[] spellSlotObjects = new GameObject[12];
        private readonly Image[] spellSlotIcons = new Image[12];
        private readonly Text[] spellSlotRemainingTexts = new Text[12];
        private readonly string[] spellSlotUnitTypes = new string[12];
        private readonly int[] spellSlotBookSlotIndexes = new int[12];
        private readonly Dictionary<string, Sprite> spellbookIconSpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// State of one floating resource readout: its UI holder, the amounts it shows keyed by
        /// resource name without regard to case, the graphics it uses, and the time it was last
        /// updated.
        /// </summary>
        private sealed class ResourceFloatState
        {
            public GameObject Holder;
            public RectTransform Rect;
            public readonly Dictionary<string, int> Amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Graphic> Graphics = new List<Graphic>();
            public float UpdatedAt;
        }
        /// <summary>
        /// Book levels start counting at 1.
        /// </summary>
        private int editingBookLevel = 1;
        private sealed class ConstructorUnitEntry
        {
            public string UnitCode;
            public int Quantity;
        }
        /// <summary>
        /// Holds one list of unit entries per constructor level, built by
        /// CreateConstructorUnitEntryLists.
        /// </summary>
        private List<ConstructorUnitEntry>[] constructorUnitEntries = CreateConstructorUnitEntryLists();
        private bool diagnosticsVisible = true;
        /// <summary>
        /// -1 means no ping has been measured yet.
        /// </summary>
        private int diagnosticsPingMs = -1;
        /// <summary>
        /// Placeholder text until a server version is known.
        /// </summary>
        private string selectedServerVersion = "checking";

        /// <summary>
        /// -1 never equals a real screen size, so the first size check always counts as a change.
        /// </summary>
        private int lastAppliedScreenWidth = -1;
        private int lastAppliedScreenHeight = -1;

        /// <summary>
        /// Runs in two network stages, listing replays and then downloading one, and compares
        /// requestId with postCombatStatisticsRequestId after each stage, so a newer request makes
        /// this older run stop before it writes anything.
        /// </summary>
        private IEnumerator LoadPostCombatStatistics(string battleId, int requestId)
        {
            ReplayListResult listResult = null;
            yield return apiClient.GetReplays(response => listResult = response);

            // A result that arrives after a newer request has started, or after the result overlay
            // has closed, is thrown away without showing an error.
            if (requestId != postCombatStatisticsRequestId || battleResultOverlay == null || !battleResultOverlay.activeSelf)
            {
                yield break;
            }

            // The null-conditional chain gives a null replay if the result, its list or its array
            // is missing; the entry is matched to the battle with SameId.
            var replay = listResult?.ReplayList?.replays?.FirstOrDefault(candidate => candidate != null && SameId(candidate.battleId, battleId));
            if (listResult == null || !listResult.Success || replay == null)
            {
                // Shows the server's message when one exists, otherwise a generic text, which also
                // covers a successful list that has no entry for this battle.
                SetPostCombatStatisticsError(listResult?.ErrorMessage ?? "Replay is not available.");
                yield break;
            }

            ReplayDownloadResult downloadResult = null;
            yield return apiClient.DownloadReplay(replay, response => downloadResult = response);

            // Checked again because the overlay may have closed, or a new request may have
            // started, during the download.
            if (requestId != postCombatStatisticsRequestId || battleResultOverlay == null || !battleResultOverlay.activeSelf)
            {
                yield break;
            }

            if (downloadResult == null || !downloadResult.Success || downloadResult.Replay == null)
            {
                SetPostCombatStatisticsError(downloadResult?.ErrorMessage ?? "Replay could not be loaded.");
                yield break;
            }

            RenderPostCombatStatistics(replay, downloadResult.Replay);
        }
    }

    /// <summary>
    /// Reports hover and right-button hold for one unit; rightMouseHeld makes sure one release is
    /// reported for each hold that was reported.
    /// </summary>
    public sealed class UnitHoverTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private bool rightMouseHeld;

        public string UnitId { get; set; }
        public Action<string, bool> HoverChanged { get; set; }
        public Action<string, bool> HoldChanged { get; set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            HoverChanged?.Invoke(UnitId, true);
            // Entering with the right button already down starts a hold, but only when a
            // HoldChanged handler is set, so without one no release is reported later either.
            if (HoldChanged != null && Mouse.current != null && Mouse.current.rightButton.isPressed)
            {
                rightMouseHeld = true;
                HoldChanged(UnitId, true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HoverChanged?.Invoke(UnitId, false);
            // Leaving the unit ends the hold even if the button is still down.
            if (rightMouseHeld)
            {
                rightMouseHeld = false;
                HoldChanged?.Invoke(UnitId, false);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right)
            {
                return;
            }

            rightMouseHeld = true;
            HoldChanged?.Invoke(UnitId, true);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // An up event after OnPointerExit already ended the hold is ignored, so the release is
            // not reported twice.
            if (eventData.button != PointerEventData.InputButton.Right || !rightMouseHeld)
            {
                return;
            }

            rightMouseHeld = false;
            HoldChanged?.Invoke(UnitId, false);
        }

    }

    /// <summary>
    /// Hands itself and its RectTransform to the callback, so the owner can read Skill, the tooltip
    /// texts and the hotkey and place the tooltip next to the element.
    /// </summary>
    public sealed class SkillHoverTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public SkillDto Skill { get; set; }
        public string TooltipTitle { get; set; }
        public string TooltipDescription { get; set; }
        public string Hotkey { get; set; }
        public Action<SkillHoverTarget, RectTransform, bool> HoverChanged { get; set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            HoverChanged?.Invoke(this, transform as RectTransform, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HoverChanged?.Invoke(this, transform as RectTransform, false);
        }
    }

    /// <summary>
    /// A Graphic with no texture whose mesh is empty unless the pointer is over it;
    /// SetVerticesDirty after each hover change makes the mesh rebuild.
    /// </summary>
    public sealed class SpellSlotView : Graphic, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private bool hovered;

        public int Index { get; set; }
        public event Action<int> Clicked;
        public event Action<SpellSlotView, RectTransform, bool> HoverChanged;

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            HoverChanged?.Invoke(this, transform as RectTransform, true);
            SetVerticesDirty();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            HoverChanged?.Invoke(this, transform as RectTransform, false);
            SetVerticesDirty();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Clicked?.Invoke(Index);
        }

        protected override void Awake()
        {
            base.Awake();
            color = Color.white;
        }

        /// <summary>
        /// Graphic raycasts test the rect and not the mesh, so the slot keeps getting pointer
        /// events while nothing is drawn.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!hovered)
            {
                return;
            }

            var rect = rectTransform.rect;
            Color32 lineColor = new Color32(255, 232, 92, 255);
            float thickness = 3.2f;

            // Four edges go clockwise from the top-left corner, each a band 3.2 units wide centred
            // on the rect's border, so half of it lies inside the rect and half outside.
            AddLine(vh, new Vector2(rect.xMin, rect.yMax), new Vector2(rect.xMax, rect.yMax), thickness, lineColor);
            AddLine(vh, new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMax, rect.yMin), thickness, lineColor);
            AddLine(vh, new Vector2(rect.xMax, rect.yMin), new Vector2(rect.xMin, rect.yMin), thickness, lineColor);
            AddLine(vh, new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMin, rect.yMax), thickness, lineColor);
        }

        /// <summary>
        /// Builds a quad by pushing both ends out sideways by half the thickness; for example, a
        /// horizontal edge with direction (1, 0) gets offset (0, 1.6), giving four vertices and two
        /// triangles that share the diagonal from index 2 to the first index.
        /// </summary>
        private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color32 lineColor)
        {
            Vector2 direction = (end - start).normalized;
            Vector2 offset = new Vector2(-direction.y, direction.x) * (thickness * 0.5f);
            int startIndex = vh.currentVertCount;
            vh.AddVert(start - offset, lineColor, Vector2.zero);
            vh.AddVert(start + offset, lineColor, Vector2.zero);
            vh.AddVert(end + offset, lineColor, Vector2.zero);
            vh.AddVert(end - offset, lineColor, Vector2.zero);
            vh.AddTriangle(startIndex, startIndex + 1, startIndex + 2);
            vh.AddTriangle(startIndex + 2, startIndex + 3, startIndex);
        }
    }
}
