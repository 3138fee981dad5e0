/*
 * Lets the player build a book from per-level unit lists, and shows the opened book's units as
 * spellbook summon slots during a battle. Editing state lives in constructorUnitEntries, which
 * holds three lists of unit-code and quantity entries indexed by level minus one.
 * SeedConstructorSlots fills these lists from a stored book. Row buttons then change them, and
 * every change ends in RebuildBookConstructor, which refreshes the authored views or regenerates
 * the UI. SaveEditingBook flattens the lists into numbered slots, sends them through apiClient in
 * a coroutine, and merges the server's reply into currentBooks. On the battle side,
 * RefreshSpellSlotUnitTypes maps the current level's book units onto spell slots, and
 * UpdateSpellbookRemainingLabels draws their icons and remaining counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Checks all three levels against BookLevelUnitCapacity before building any request, so
        /// one overfull level stops the whole save with a message and nothing is sent.
        /// </summary>
        private void SaveEditingBook()
        {
            BookTemplateDto template = GetEditingTemplate();
            if (template == null)
            {
                SetBookConstructorMessage("Choose a book template first.");
                return;
            }

            for (int level = 1; level <= 3; level++)
            {
                if (GetConstructorLevelTotal(level) > BookLevelUnitCapacity)
                {
                    SetBookConstructorMessage("Level " + level + " has more than " + BookLevelUnitCapacity + " units.");
                    return;
                }
            }

            // Only entries with a unit code and a positive quantity become request units.
            List<AccountBookUnitWriteDto> requestUnits = new List<AccountBookUnitWriteDto>();
            for (int level = 1; level <= 3; level++)
            {
                List<ConstructorUnitEntry> entries = constructorUnitEntries[level - 1];
                // Slot numbers restart at 1 for each level and advance only for kept entries, so
                // skipped entries leave no gaps. For example, level entries [archer x2, null, mage
                // x0, soldier x1] produce slot 1 archer x2 and slot 2 soldier x1.
                int slotIndex = 1;
                for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
                {
                    ConstructorUnitEntry entry = entries[entryIndex];
                    if (entry == null || string.IsNullOrEmpty(entry.UnitCode) || entry.Quantity <= 0)
                    {
                        continue;
                    }

                    requestUnits.Add(new AccountBookUnitWriteDto
                    {
                        bookLevel = level,
                        slotIndex = slotIndex,
                        unitCode = entry.UnitCode,
                        quantity = entry.Quantity
                    });
                    slotIndex++;
                }
            }

            string customName = bookNameInput == null ? string.Empty : bookNameInput.text.Trim();
            // A name that matches the template name, ignoring case, is sent as empty. The book
            // then stores no custom name, and DisplayBookName falls back to the template name.
            if (string.Equals(customName, template.name, StringComparison.OrdinalIgnoreCase))
            {
                customName = string.Empty;
            }

            // bookId is null when no stored book is being edited. editingBookSlotIndex chooses
            // which account slot the book goes into.
            SaveAccountBookRequest request = new SaveAccountBookRequest
            {
                bookId = editingBook != null ? editingBook.id : null,
                bookTemplateId = template.id,
                slotIndex = editingBookSlotIndex,
                customName = customName,
                units = requestUnits.ToArray()
            };

            SetBookConstructorMessage("Saving book...");
            // The callback runs when the coroutine completes. On failure the edited lists stay as
            // they are and only the error text is shown.
            StartCoroutine(apiClient.SaveBook(request, delegate(AccountBookResult response)
            {
                if (!response.Success)
                {
                    SetBookConstructorMessage(response.ErrorMessage);
                    return;
                }

                // On success the reply is merged into currentBooks, then the editor is reseeded
                // from the server's copy. The lists therefore show what was actually stored, with
                // same-code entries merged. FindTemplateIndex gives 0 for a null book or an
                // unknown template id.
                ApplySavedBook(response.Book);
                CloseConstructorDropdown();
                editingBook = response.Book;
                editingTemplateIndex = FindTemplateIndex(editingBook != null ? editingBook.bookTemplateId : 0L);
                SeedConstructorSlots(editingBook);
                UpdateBookConstructorTitle();
                // Panels that carry a BookConstructorView switch to the read-only overview. Any
                // other panel shows a confirmation and returns to book setup.
                BookConstructorView constructorView = bookConstructorPanel.GetComponent<BookConstructorView>();
                if (constructorView != null)
                {
                    RebuildBookOverview();
                    constructorView.ShowOverview();
                }
                else
                {
                    SetBookConstructorMessage("Book saved.");
                    ShowBookSetup();
                }
            }));
        }

        /// <summary>
        /// Replaces the lists and the totals array in every case, so a null book or one without
        /// units leaves all three levels empty. Units with a level outside 1–3 or a slot outside
        /// 1–12 are ignored.
        /// </summary>
        private void SeedConstructorSlots(AccountBookDto book)
        {
            constructorUnitEntries = CreateConstructorUnitEntryLists();
            constructorLevelTotals = new Text[3];

            if (book == null || book.units == null)
            {
                return;
            }

            foreach (AccountBookUnitDto unit in book.units)
            {
                if (unit == null || unit.bookLevel < 1 || unit.bookLevel > 3 || unit.slotIndex < 1 || unit.slotIndex > 12)
                {
                    continue;
                }

                // Stored units with the same code at the same level, ignoring case, are merged
                // into one entry. Units with an empty code never match, so each gets its own
                // entry.
                ConstructorUnitEntry entry = FindConstructorEntry(unit.bookLevel, unit.unitCode);
                if (entry == null)
                {
                    entry = new ConstructorUnitEntry { UnitCode = unit.unitCode, Quantity = 0 };
                    constructorUnitEntries[unit.bookLevel - 1].Add(entry);
                }

                // Each stored unit adds at least 1. For example, level-1 slots archer x2 and
                // ARCHER x0 give one archer entry with quantity 3.
                entry.Quantity += Mathf.Max(1, unit.quantity);
            }
        }

        /// <summary>
        /// Called after every edit. When authored level views exist, it only refreshes them.
        /// Otherwise it destroys all children of bookConstructorContent and builds the whole editor
        /// again from the current lists.
        /// </summary>
        private void RebuildBookConstructor()
        {
            if (bookConstructorContent == null)
            {
                return;
            }
            if (authoredConstructorLevelViews != null)
            {
                RefreshAuthoredBookConstructor();
                return;
            }

            for (int i = bookConstructorContent.childCount - 1; i >= 0; i--)
            {
                Destroy(bookConstructorContent.GetChild(i).gameObject);
            }

            // The old dropdown and total labels belong to the destroyed children, so the
            // references are dropped. BuildConstructorLevel fills the totals array again.
            constructorDropdownList = null;
            constructorLevelTotals = new Text[3];

            BookTemplateDto template = GetEditingTemplate();
            bookTemplateText = CreateText(bookConstructorContent, template == null ? "No templates available" : template.name, 20, TextAnchor.MiddleCenter, GothicIvory);
            bookTemplateText.font = titleFont;
            bookTemplateText.fontStyle = FontStyle.Bold;
            SetChildRect(bookTemplateText.rectTransform, 0f, 178f, 360f, 34f);

            // The template arrows exist only when there is more than one template to cycle
            // through.
            if (currentBooks != null && currentBooks.templates != null && currentBooks.templates.Length > 1)
            {
                CreateChildButton(bookConstructorContent, "<", -230f, 178f, 54f, 32f, delegate () { ChangeEditingTemplate(-1); });
                CreateChildButton(bookConstructorContent, ">", 230f, 178f, 54f, 32f, delegate () { ChangeEditingTemplate(1); });
            }

            bookDescriptionText = CreateText(bookConstructorContent, string.Empty, 14, TextAnchor.MiddleCenter, GothicMutedText);
            SetChildRect(bookDescriptionText.rectTransform, 0f, 149f, 520f, 28f);

            GameObject upgradeCostObject = new GameObject("Upgrade Costs");
            upgradeCostObject.transform.SetParent(bookConstructorContent, false);
            bookEditorUpgradeCosts = upgradeCostObject.AddComponent<ResourceAmountBlock>();
            SetChildRect(upgradeCostObject.GetComponent<RectTransform>(), 0f, 149f, 520f, 28f);
            ConfigureResourceAmountBlock(bookEditorUpgradeCosts, 14);
            UpdateBookUpgradeCostDisplays(template);

            // A new book starts with the template name, and an existing book shows its display
            // name. SaveEditingBook later blanks the name if it still equals the template name.
            bookNameInput = CreateInput(bookConstructorContent, "Book name", editingBook == null ? (template?.name ?? string.Empty) : DisplayBookName(editingBook), 0f, false);
            SetChildRect(bookNameInput.GetComponent<RectTransform>(), 0f, 112f, 360f, 36f);

            // Creates the three level panels side by side at x offsets −285, 0 and 285.
            BuildConstructorLevel(1, -285f);
            BuildConstructorLevel(2, 0f);
            BuildConstructorLevel(3, 285f);

            SetBookConstructorMessage(string.Empty);
            // Runs after the panels exist, because the total labels it writes to are created in
            // BuildConstructorLevel.
            UpdateConstructorLevelTotals();
        }

        /// <summary>
        /// Does nothing unless authored summary views exist. For each summary view it shows the
        /// level total and one uppercase row per entry that has a code and a positive quantity.
        /// </summary>
        private void RebuildBookOverview()
        {
            if (authoredConstructorSummaryLevelViews == null)
            {
                return;
            }

            BookConstructorView constructorView = bookConstructorPanel.GetComponent<BookConstructorView>();
            BookTemplateDto template = GetEditingTemplate();
            constructorView.OverviewTemplateText.text = template == null ? "No template selected" : template.name;
            constructorView.OverviewDescriptionText.text = string.Empty;
            UpdateBookUpgradeCostDisplays(template);

            foreach (BookConstructorSummaryLevelView summaryView in authoredConstructorSummaryLevelViews)
            {
                int level = summaryView.Level;
                List<ConstructorUnitEntry> entries = constructorUnitEntries[level - 1];
                summaryView.ClearRows();
                summaryView.TotalText.text = GetConstructorLevelTotal(level) + " / " + BookLevelUnitCapacity;
                for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
                {
                    ConstructorUnitEntry entry = entries[entryIndex];
                    if (entry == null || string.IsNullOrEmpty(entry.UnitCode) || entry.Quantity <= 0)
                    {
                        continue;
                    }

                    // CreateRow gets the raw list index and count, so skipped entries still count
                    // toward the index and row count.
                    BookConstructorSummaryRowView row = summaryView.CreateRow(entryIndex, entries.Count);
                    row.UnitNameText.text = GetUnitOptionLabel(entry.UnitCode).ToUpperInvariant();
                    row.CountText.text = "x" + entry.Quantity;
                }
            }
        }

        /// <summary>
        /// Builds one line with two aether amounts, the costs of upgrading to level 2 and to level
        /// 3, and sends the same lines to both cost blocks. A null template clears both blocks.
        /// Either block may be null and is then skipped.
        /// </summary>
        private void UpdateBookUpgradeCostDisplays(BookTemplateDto template)
        {
            ResourceAmountLine[] lines = template == null ? Array.Empty<ResourceAmountLine>() : new[]
            {
                new ResourceAmountLine("Upgrade costs", new ResourceAmount[] { AetherAmount(template.upgrade1Cost, "Level 2", false), AetherAmount(template.upgrade2Cost, "Level 3", false) })
            };
            bookOverviewUpgradeCosts?.SetLines(lines);
            bookEditorUpgradeCosts?.SetLines(lines);
        }

        /// <summary>
        /// Shows only the level whose Level equals editingBookLevel. First throws
        /// InvalidOperationException if no authored view has that level. The template arrows and
        /// name input view are hidden, but the name text is still assigned.
        /// </summary>
        private void RefreshAuthoredBookConstructor()
        {
            CloseConstructorDropdown();

            BookTemplateDto template = GetEditingTemplate();
            bookTemplateText.text = template == null ? "No templates available" : template.name;
            bookDescriptionText.text = string.Empty;
            UpdateBookUpgradeCostDisplays(template);
            bookNameInput.text = editingBook == null ? (template?.name ?? string.Empty) : DisplayBookName(editingBook);
            BookConstructorView constructorView = bookConstructorPanel.GetComponent<BookConstructorView>();
            constructorView.PreviousTemplateButton.gameObject.SetActive(false);
            constructorView.NextTemplateButton.gameObject.SetActive(false);
            constructorView.NameInput.gameObject.SetActive(false);
            // A new totals array leaves only the shown level's label set.
            // UpdateConstructorLevelTotals skips the null slots.
            constructorLevelTotals = new Text[3];

            BookConstructorLevelView levelView = authoredConstructorLevelViews.First(delegate(BookConstructorLevelView level)
            {
                return level.Level == editingBookLevel;
            });
            int viewLevel = levelView.Level;
            constructorLevelTotals[viewLevel - 1] = levelView.TotalText;
            levelView.ClearRows();
            List<ConstructorUnitEntry> entries = constructorUnitEntries[viewLevel - 1];
            for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
            {
                BindAuthoredConstructorRow(levelView, entries[entryIndex], entryIndex, entries.Count);
            }

            SetBookConstructorMessage(string.Empty);
            UpdateConstructorLevelTotals();
        }

        /// <summary>
        /// Binds one authored row to an entry. The row is skipped when the entry is null or the
        /// level has no allowed units.
        /// </summary>
        private void BindAuthoredConstructorRow(BookConstructorLevelView levelView, ConstructorUnitEntry entry, int index, int rowCount)
        {
            if (entry == null)
            {
                return;
            }

            List<string> options = GetAllowedUnitCodes(levelView.Level);
            if (options.Count == 0)
            {
                return;
            }

            // A code that is no longer allowed, for example after the template now prohibits its
            // tag, is silently replaced on the entry itself with the first allowed option.
            int selectedIndex = FindUnitOptionIndex(options, entry.UnitCode);
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
                entry.UnitCode = options[selectedIndex];
            }

            BookConstructorUnitRowView row = levelView.CreateRow(index, rowCount);
            row.PickerText.text = GetUnitOptionLabel(options[selectedIndex]) + "  v";
            row.CountText.text = entry.Quantity.ToString(CultureInfo.CurrentCulture);
            // Clears the listeners added at run time before adding new ones, so each button here
            // gets one handler from this binding.
            row.PickerButton.onClick.RemoveAllListeners();
            row.DecrementButton.onClick.RemoveAllListeners();
            row.IncrementButton.onClick.RemoveAllListeners();
            // The handlers capture this entry and this options list. A pick or a step changes the
            // entry in place and then rebuilds the view.
            row.PickerButton.onClick.AddListener(delegate ()
            {
                ToggleAuthoredConstructorUnitList(row.PickerButton.transform as RectTransform, options, delegate (string selectedUnitCode)
                {
                    entry.UnitCode = selectedUnitCode;
                    SetBookConstructorMessage(string.Empty);
                    RebuildBookConstructor();
                });
            });
            row.DecrementButton.onClick.AddListener(delegate ()
            {
                AdjustConstructorEntry(levelView.Level, entry, -1);
            });
            row.IncrementButton.onClick.AddListener(delegate ()
            {
                AdjustConstructorEntry(levelView.Level, entry, 1);
            });
        }

        /// <summary>
        /// Rows are placed 36 units apart, starting at y 62: index 0 at 62, 1 at 26, 2 at −10. The
        /// add button is fixed at −114.
        /// </summary>
        private void BuildConstructorLevel(int level, float x)
        {
            GameObject panel = CreatePanel("Level " + level + " Unit List",
                bookConstructorContent,
                new Color32(35, 28, 29, 255));
            AddGothicFrame(panel, false);
            SetChildRect(panel.GetComponent<RectTransform>(), x, -55f, 250f, 270f);

            Text header = CreateText(panel.transform, "LEVEL " + level, 15, TextAnchor.MiddleLeft, GothicGold);
            header.font = titleFont;
            header.fontStyle = FontStyle.Bold;
            SetChildRect(header.rectTransform, -58f, 104f, 120f, 24f);

            constructorLevelTotals[level - 1] = CreateText(panel.transform, string.Empty, 14, TextAnchor.MiddleRight, GothicMutedText);
            SetChildRect(constructorLevelTotals[level - 1].rectTransform, 58f, 104f, 100f, 24f);

            List<ConstructorUnitEntry> entries = constructorUnitEntries[level - 1];
            for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
            {
                BuildConstructorUnitRow(level, entries[entryIndex], panel.transform, 62f - entryIndex * 36f);
            }

            CreateConstructorAddButton(panel.transform, 0f, -114f, delegate () { AddConstructorEntry(level); });
        }

        /// <summary>
        /// Cycles the template index with wraparound. With 3 templates, index 0 and direction −1
        /// gives (0 − 1 + 3) % 3 = 2. The rebuild then rewrites any entry codes the new template
        /// disallows.
        /// </summary>
        private void ChangeEditingTemplate(int direction)
        {
            BookTemplateDto[] templates = currentBooks?.templates;
            if (templates == null || templates.Length == 0)
            {
                return;
            }

            editingTemplateIndex = (editingTemplateIndex + direction + templates.Length) % templates.Length;
            RebuildBookConstructor();
        }

        /// <summary>
        /// When the level has no allowed units, a placeholder text is drawn in place of the row,
        /// even for a null entry.
        /// </summary>
        private void BuildConstructorUnitRow(int level, ConstructorUnitEntry entry, Transform parent, float y)
        {
            List<string> options = GetAllowedUnitCodes(level);
            if (options.Count == 0)
            {
                SetChildRect(CreateText(parent, "No units available", 13, TextAnchor.MiddleCenter, GothicMutedText).rectTransform, 0f, y, 190f, 28f);
                return;
            }

            if (entry == null)
            {
                return;
            }

            // Same rule as the authored rows: an entry whose code is not allowed at this level is
            // rewritten to the first option.
            int selectedIndex = FindUnitOptionIndex(options, entry.UnitCode);
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
                entry.UnitCode = options[selectedIndex];
            }

            CreateUnitPicker(parent, options, selectedIndex, -36f, y, 142f, 30f,
                delegate (string selectedUnitCode)
                {
                    entry.UnitCode = selectedUnitCode;
                    SetBookConstructorMessage(string.Empty);
                    RebuildBookConstructor();
                });

            Text count = CreateText(parent, entry.Quantity.ToString(), 16, TextAnchor.MiddleCenter, GothicIvory);
            count.fontStyle = FontStyle.Bold;
            SetChildRect(count.rectTransform, 62f, y, 32f, 28f);

            CreateConstructorStepperButton(parent, "-", 92f, y, delegate () { AdjustConstructorEntry(level, entry, -1); });
            CreateConstructorStepperButton(parent, "+", 120f, y, delegate () { AdjustConstructorEntry(level, entry, 1); });
        }

        /// <summary>
        /// Adds one unit of a new entry. The first allowed code not yet used at this level is
        /// chosen. If every code is already used, it falls back to options[0], which leaves two
        /// entries with the same code.
        /// </summary>
        private void AddConstructorEntry(int level)
        {
            List<string> options = GetAllowedUnitCodes(level);
            if (options.Count == 0)
            {
                SetBookConstructorMessage("No units are allowed in level " + level + " yet.");
                return;
            }

            // Uses >= so a level that is exactly at capacity cannot gain another entry.
            if (GetConstructorLevelTotal(level) >= BookLevelUnitCapacity)
            {
                SetBookConstructorMessage("Level " + level + " is full.");
                return;
            }

            string unitCode = options[0];
            foreach (string option in options)
            {
                if (FindConstructorEntry(level, option) == null)
                {
                    unitCode = option;
                    break;
                }
            }

            constructorUnitEntries[level - 1].Add(new ConstructorUnitEntry { UnitCode = unitCode, Quantity = 1 });
            SetBookConstructorMessage(string.Empty);
            RebuildBookConstructor();
        }

        /// <summary>
        /// Only increases are checked against capacity, so decreases always go through. An entry
        /// that drops to zero or below is removed from its level list.
        /// </summary>
        private void AdjustConstructorEntry(int level, ConstructorUnitEntry entry, int delta)
        {
            if (entry == null)
            {
                return;
            }

            if (delta > 0 && GetConstructorLevelTotal(level) >= BookLevelUnitCapacity)
            {
                SetBookConstructorMessage("Level " + level + " is full.");
                return;
            }

            entry.Quantity += delta;
            if (entry.Quantity <= 0)
            {
                constructorUnitEntries[level - 1].Remove(entry);
            }

            SetBookConstructorMessage(string.Empty);
            RebuildBookConstructor();
        }

        /// <summary>
        /// Writes "total / capacity" to every total label that exists. The authored path keeps only
        /// the shown level's label.
        /// </summary>
        private void UpdateConstructorLevelTotals()
        {
            for (int level = 1; level <= 3; level++)
            {
                if (constructorLevelTotals[level - 1] != null)
                {
                    constructorLevelTotals[level - 1].text = GetConstructorLevelTotal(level) + " / " + BookLevelUnitCapacity;
                }
            }
        }

        /// <summary>
        /// Sums the quantities at a level. Null entries are skipped and negative quantities count
        /// as zero.
        /// </summary>
        private int GetConstructorLevelTotal(int level)
        {
            int total = 0;
            foreach (ConstructorUnitEntry entry in constructorUnitEntries[level - 1])
            {
                if (entry != null)
                {
                    total += Mathf.Max(0, entry.Quantity);
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the first entry at the level whose code matches, ignoring case. An empty or null
        /// code always returns null.
        /// </summary>
        private ConstructorUnitEntry FindConstructorEntry(int level, string unitCode)
        {
            if (string.IsNullOrEmpty(unitCode))
            {
                return null;
            }

            foreach (ConstructorUnitEntry entry in constructorUnitEntries[level - 1])
            {
                if (entry != null && string.Equals(entry.UnitCode, unitCode, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches ignoring case and returns −1 when the code is not among the options.
        /// </summary>
        private static int FindUnitOptionIndex(List<string> options, string unitCode)
        {
            for (int index = 0; index < options.Count; index++)
            {
                if (string.Equals(options[index], unitCode, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Holds one list per book level; index 0 is level 1.
        /// </summary>
        private static List<ConstructorUnitEntry>[] CreateConstructorUnitEntryLists()
        {
            return new[]
            {
                new List<ConstructorUnitEntry>(),
                new List<ConstructorUnitEntry>(),
                new List<ConstructorUnitEntry>()
            };
        }

        /// <summary>
        /// The five built-in codes come first, in fixed order, and are followed by every key of
        /// unitTemplates. This order decides the default pick for new or invalid entries.
        /// </summary>
        private List<string> GetAllowedUnitCodes(int bookLevel)
        {
            List<string> result = new List<string>();
            AddAllowedUnitCode(result, "archer", bookLevel);
            AddAllowedUnitCode(result, "soldier", bookLevel);
            AddAllowedUnitCode(result, "mage", bookLevel);
            AddAllowedUnitCode(result, "priest", bookLevel);
            AddAllowedUnitCode(result, "armored_soldier", bookLevel);

            foreach (KeyValuePair<string, UnitTemplateDto> entry in unitTemplates)
            {
                AddAllowedUnitCode(result, entry.Key, bookLevel);
            }

            return result;
        }

        /// <summary>
        /// Skips empty codes, "spellbook" and duplicates, comparing all of them without regard to
        /// case. A code is kept only if a unit template exists for it, it fits the book level, and
        /// no tag of the editing template prohibits it.
        /// </summary>
        private void AddAllowedUnitCode(List<string> result, string unitCode, int bookLevel)
        {
            if (string.IsNullOrEmpty(unitCode) ||
                string.Equals(unitCode, "spellbook", StringComparison.OrdinalIgnoreCase) ||
                result.Exists(delegate (string existing) { return string.Equals(existing, unitCode, StringComparison.OrdinalIgnoreCase); }))
            {
                return;
            }

            UnitTemplateDto template;
            if (!TryGetUnitTemplate(unitCode, out template) || !IsUnitAllowedInBookLevel(template, bookLevel) || IsUnitProhibitedByEditingTemplate(template))
            {
                return;
            }

            result.Add(unitCode);
        }

        /// <summary>
        /// Book level 1 accepts unit levels 1 and 2, level 2 accepts 2 and 3, and level 3 accepts
        /// only 3. Any other book level accepts nothing.
        /// </summary>
        private static bool IsUnitAllowedInBookLevel(UnitTemplateDto template, int bookLevel)
        {
            if (bookLevel == 1 && (template.level == 1 || template.level == 2))
            {
                return true;
            }

            if (bookLevel == 2 && (template.level == 2 || template.level == 3))
            {
                return true;
            }

            return bookLevel == 3 && template.level == 3;
        }

        /// <summary>
        /// Returns true if any unit tag equals any prohibited tag, ignoring case. Missing templates
        /// or tag arrays count as not prohibited.
        /// </summary>
        private bool IsUnitProhibitedByEditingTemplate(UnitTemplateDto template)
        {
            BookTemplateDto bookTemplate = GetEditingTemplate();
            if (bookTemplate == null || bookTemplate.prohibitedTags == null || template == null || template.tags == null)
            {
                return false;
            }

            foreach (string prohibitedTag in bookTemplate.prohibitedTags)
            {
                foreach (string unitTag in template.tags)
                {
                    if (string.Equals(prohibitedTag, unitTag, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps editingTemplateIndex and writes it back as a side effect. For example, index 5
        /// with 3 templates becomes 2. Returns null when no templates are loaded.
        /// </summary>
        private BookTemplateDto GetEditingTemplate()
        {
            BookTemplateDto[] templates = currentBooks?.templates;
            if (templates == null || templates.Length == 0)
            {
                return null;
            }

            editingTemplateIndex = Mathf.Clamp(editingTemplateIndex, 0, templates.Length - 1);
            return templates[editingTemplateIndex];
        }

        /// <summary>
        /// Returns 0 both for a match at index 0 and when no template has the id.
        /// </summary>
        private int FindTemplateIndex(long templateId)
        {
            BookTemplateDto[] templates = currentBooks?.templates;
            if (templates == null || templates.Length == 0)
            {
                return 0;
            }

            for (int index = 0; index < templates.Length; index++)
            {
                if (templates[index] != null && templates[index].id == templateId)
                {
                    return index;
                }
            }

            return 0;
        }

        private void SetBookConstructorMessage(string message)
        {
            if (bookConstructorMessage != null)
            {
                bookConstructorMessage.text = message;
            }
        }

        /// <summary>
        /// Merges a saved book into currentBooks by slot index, not by id. Every book in that slot
        /// is replaced, null entries are dropped, and the book is appended if no slot matched.
        /// </summary>
        private void ApplySavedBook(AccountBookDto savedBook)
        {
            if (savedBook == null)
            {
                return;
            }

            // Without loaded data, a response is made with no templates, so GetEditingTemplate
            // returns null afterward.
            if (currentBooks == null)
            {
                currentBooks = new BooksResponse
                {
                    templates = Array.Empty<BookTemplateDto>(),
                    books = new[] { savedBook },
                    unitTemplates = Array.Empty<UnitTemplateDto>()
                };
                return;
            }

            List<AccountBookDto> books = new List<AccountBookDto>();
            bool replaced = false;
            if (currentBooks.books != null)
            {
                foreach (AccountBookDto book in currentBooks.books)
                {
                    if (book != null && book.slotIndex == savedBook.slotIndex)
                    {
                        books.Add(savedBook);
                        replaced = true;
                    }
                    else if (book != null)
                    {
                        books.Add(book);
                    }
                }
            }

            if (!replaced)
            {
                books.Add(savedBook);
            }

            currentBooks.books = books.ToArray();
        }

        /// <summary>
        /// Returns the first non-null book in the given slot, or null when there is none.
        /// </summary>
        private AccountBookDto FindAccountBookBySlot(int slotIndex)
        {
            if (currentBooks == null || currentBooks.books == null)
            {
                return null;
            }

            foreach (AccountBookDto book in currentBooks.books)
            {
                if (book != null && book.slotIndex == slotIndex)
                {
                    return book;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the custom name, then the template name, then the text "Book". Whitespace-only
        /// names count as missing.
        /// </summary>
        private static string DisplayBookName(AccountBookDto book)
        {
            if (book != null && !string.IsNullOrWhiteSpace(book.customName))
            {
                return book.customName;
            }

            if (book != null && !string.IsNullOrWhiteSpace(book.templateName))
            {
                return book.templateName;
            }

            return "Book";
        }

        /// <summary>
        /// Lists only level-1 units, one line per stored unit row, as the quantity followed by the
        /// unit's label.
        /// </summary>
        private string FormatBookUnitSummary(AccountBookDto book)
        {
            if (book == null || book.units == null || book.units.Length == 0)
            {
                return "No units";
            }

            List<string> parts = new List<string>();
            foreach (AccountBookUnitDto unit in book.units)
            {
                if (unit != null && unit.bookLevel == 1)
                {
                    parts.Add(unit.quantity + " " + GetUnitOptionLabel(unit.unitCode));
                }
            }

            if (parts.Count == 0)
            {
                return "No level 1 units";
            }

            return string.Join("\n", parts);
        }

        /// <summary>
        /// attackArmed is read before targeting is cancelled. The battle instruction text is
        /// cleared only if an attack was armed on entry. The overlay is then moved last among its
        /// siblings, so it draws above them.
        /// </summary>
        private void ShowSpellbookOverlay()
        {
            if (spellbookOverlay != null)
            {
                bool showedBattleInstruction = attackArmed;
                CancelSkillTargeting();
                CancelSummonTargeting();
                if (showedBattleInstruction && battleMessage != null)
                {
                    battleMessage.text = string.Empty;
                }
                UpdateSpellbookRemainingLabels();
                spellbookOverlay.SetActive(true);
                spellbookOverlay.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Hides the tooltip first, so no tooltip stays visible once the overlay closes.
        /// </summary>
        private void HideSpellbookOverlay()
        {
            HideSkillTooltip();
            if (spellbookOverlay != null)
            {
                spellbookOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Clears the resource lines as well as hiding the panel, so a later tooltip does not start
        /// with old costs.
        /// </summary>
        private void HideSkillTooltip()
        {
            skillTooltipResources?.SetLines(Array.Empty<ResourceAmountLine>());
            if (skillTooltipPanel != null)
            {
                skillTooltipPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Refreshes the slot unit types, then lays out each slot object. Slots past the anchor
        /// table keep their current position.
        /// </summary>
        private void UpdateSpellbookRemainingLabels()
        {
            RefreshSpellSlotUnitTypes();
            for (int index = 0; index < spellSlotObjects.Length; index++)
            {
                GameObject slot = spellSlotObjects[index];
                string unitType = GetSummonUnitType(index);
                if (slot == null)
                {
                    continue;
                }
                if (index < SpellbookSlotAnchors.Length)
                {
                    Vector2 anchor = SpellbookSlotAnchors[index];
                    SetChildRect(slot.GetComponent<RectTransform>(), anchor.x, anchor.y, 126f, 106f);
                }

                // Prefers the named children of the slot and falls back to the cached arrays. The
                // found objects are stored back into the arrays.
                Image iconImage = slot.transform.Find("Summon Icon")?.GetComponent<Image>() ?? spellSlotIcons[index];
                Text remainingText = slot.transform.Find("Remaining")?.GetComponent<Text>() ?? spellSlotRemainingTexts[index];
                spellSlotIcons[index] = iconImage;
                spellSlotRemainingTexts[index] = remainingText;

                // A slot with no unit type is hidden.
                if (string.IsNullOrEmpty(unitType))
                {
                    slot.SetActive(false);
                    continue;
                }

                if (iconImage != null)
                {
                    iconImage.sprite = GetSummonIconSprite(unitType);
                    var iconPlacement = GetSpellbookIconPlacement(unitType);
                    SetChildRect(iconImage.rectTransform, iconPlacement.offset.x, iconPlacement.offset.y, iconPlacement.size.x, iconPlacement.size.y);
                }

                int remaining = GetRemainingSummonCount(index);
                // Only 0 hides a slot. The −1 "unknown" count keeps the slot visible with an empty
                // count label.
                slot.SetActive(remaining != 0);
                if (remainingText != null)
                {
                    // The char 'x' joined with the formatted string gives text like "x3".
                    remainingText.text = remaining > 0 ? 'x' + remaining.ToString(CultureInfo.CurrentCulture) : string.Empty;
                    remainingText.color = GothicInk;
                }

            }
        }

        /// <summary>
        /// Clears every spell slot, then fills slot i from the opened book's unit with slotIndex i
        /// + 1 at the current book level. For example, at level 2 a unit with slot 3 and code
        /// archer sets index 2 to archer and its book slot to 3. A later unit with the same slot
        /// overwrites an earlier one.
        /// </summary>
        private void RefreshSpellSlotUnitTypes()
        {
            for (int index = 0; index < spellSlotUnitTypes.Length; index++)
            {
                spellSlotUnitTypes[index] = null;
                spellSlotBookSlotIndexes[index] = 0;
            }

            AccountBookDto book = GetOwnOpenedBook();
            if (book == null || book.units == null)
            {
                // With no opened book, or one without units, the default summons are used instead.
                FillDefaultSpellSlots();
                return;
            }

            int bookLevel = GetCurrentBookLevel(currentUserId);
            foreach (AccountBookUnitDto unit in book.units)
            {
                if (unit == null || unit.bookLevel != bookLevel || unit.slotIndex < 1 || unit.slotIndex > spellSlotUnitTypes.Length)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(unit.unitCode))
                {
                    continue;
                }

                int index = unit.slotIndex - 1;
                spellSlotUnitTypes[index] = unit.unitCode;
                spellSlotBookSlotIndexes[index] = unit.slotIndex;
            }

        }

        /// <summary>
        /// The default slots map straight onto book slots: index 0 goes to book slot 1, index 1 to
        /// slot 2, and so on.
        /// </summary>
        private void FillDefaultSpellSlots()
        {
            for (int index = 0; index < spellSlotUnitTypes.Length; index++)
            {
                spellSlotUnitTypes[index] = GetDefaultSummonUnitType(index);
                spellSlotBookSlotIndexes[index] = index + 1;
            }
        }

        /// <summary>
        /// Results are cached by unit type. The source sprite comes from the unit's idle sprite,
        /// then the template's spriteKey, then the unit type used as a key. A null result is cached
        /// too, so a failed lookup is not retried.
        /// </summary>
        private Sprite GetSummonIconSprite(string unitType)
        {
            if (string.IsNullOrEmpty(unitType))
            {
                return null;
            }

            Sprite cached;
            if (spellbookIconSpriteCache.TryGetValue(unitType, out cached))
            {
                return cached;
            }

            Sprite sourceSprite = GetUnitIdleSprite(unitType);
            UnitTemplateDto template;
            if (sourceSprite == null && TryGetUnitTemplate(unitType, out template) && !string.IsNullOrEmpty(template.spriteKey))
            {
                sourceSprite = LoadSpriteByKey(template.spriteKey);
            }

            if (sourceSprite == null)
            {
                sourceSprite = LoadSpriteByKey(unitType);
            }

            Sprite iconSprite = CreateTrimmedSpellbookIconSprite(sourceSprite);
            spellbookIconSpriteCache[unitType] = iconSprite;
            return iconSprite;
        }

        /// <summary>
        /// Makes a new sprite on the same texture, cut down to the area left after transparent
        /// padding is trimmed. It uses a centered pivot and keeps the source's pixels per unit. A
        /// sprite without a texture is returned unchanged.
        /// </summary>
        private static Sprite CreateTrimmedSpellbookIconSprite(Sprite sourceSprite)
        {
            if (sourceSprite == null || sourceSprite.texture == null)
            {
                return sourceSprite;
            }

            Rect trimmedRect = TrimTransparentPadding(sourceSprite.texture, sourceSprite.rect);
            Sprite iconSprite = Sprite.Create(sourceSprite.texture, trimmedRect, new Vector2(0.5f, 0.5f), sourceSprite.pixelsPerUnit);
            iconSprite.name = sourceSprite.name + " Spellbook Icon";
            return iconSprite;
        }

        /// <summary>
        /// Returns −1 when the slot has no unit type. When battle state carries remaining summons,
        /// it returns the current user's count for this book slot and code, at least 0. It returns
        /// 0 when no entry matches, which hides the slot.
        /// </summary>
        private int GetRemainingSummonCount(int spellSlotIndex)
        {
            string unitType = GetSummonUnitType(spellSlotIndex);
            int bookSlotIndex = GetSummonBookSlotIndex(spellSlotIndex);
            if (string.IsNullOrEmpty(unitType))
            {
                return -1;
            }

            if (currentBattleState != null && currentBattleState.remainingSummons != null)
            {
                foreach (RemainingSummonDto summon in currentBattleState.remainingSummons)
                {
                    if (summon != null && SameId(summon.ownerId, currentUserId) && summon.slotIndex == bookSlotIndex && string.Equals(summon.unitCode, unitType, StringComparison.OrdinalIgnoreCase))
                    {
                        return Mathf.Max(0, summon.remaining);
                    }
                }

                return 0;
            }

            // Before any remaining-summon data exists, the count comes from the book chosen for
            // the battle.
            return GetInitialBookQuantity(unitType, bookSlotIndex);
        }

        /// <summary>
        /// Uses the first book choice with units that belongs to the current user. It sums the
        /// quantities of units at the current book level with the same slot and code, ignoring
        /// case. It returns −1 when there are no choices or no such book.
        /// </summary>
        private int GetInitialBookQuantity(string unitType, int bookSlotIndex)
        {
            if (currentBattle?.bookChoices == null)
            {
                return -1;
            }

            foreach (BattleBookChoiceDto bookChoice in currentBattle.bookChoices)
            {
                if (bookChoice?.book?.units != null && SameId(bookChoice.accountId, currentUserId))
                {
                    int quantity = 0;
                    int level = GetCurrentBookLevel(currentUserId);
                    foreach (AccountBookUnitDto unit in bookChoice.book.units)
                    {
                        if (unit != null && unit.bookLevel == level && unit.slotIndex == bookSlotIndex && string.Equals(unit.unitCode, unitType, StringComparison.OrdinalIgnoreCase))
                        {
                            quantity += unit.quantity;
                        }
                    }
                    return quantity;
                }
            }

            return -1;
        }
    }
}
