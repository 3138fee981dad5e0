// Stand-in for the host program (the Unity player): it starts the client in the engine
// stand-in and turns a person's actions into clicks, typing and keys. The Player's typed
// commands and the tests both use these driving calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace ProjectMomentum.Player
{
    /// <summary>One thing on screen that a person can read or use.</summary>
    public sealed class ScreenItem
    {
        public int Number;
        public string Kind;
        public string Label;
        public string Value;
        public bool Enabled;
        public GameObject Target;

        public override string ToString()
        {
            var state = Enabled ? string.Empty : " (disabled)";
            return Kind switch
            {
                "field" => $"#{Number} field [{Label}] = \"{Value}\"{state}",
                "toggle" => $"#{Number} toggle [{Label}] {(Value == "on" ? "[x]" : "[ ]")}{state}",
                "button" => $"#{Number} button [{Label}]{state}",
                "grid" => $"#{Number} grid [{Label}] {(Target.GetComponent<ProjectMomentum.Client.HexBattleGrid>().IsOwnSide ? "yours" : "enemy")} cells {Value}",
                _ => $"#{Number} {Label}"
            };
        }
    }

    public sealed class Driver
    {
        public const float FrameSeconds = 1f / 60f;
        private readonly Queue<Action> actions = new Queue<Action>();

        /// <summary>Starts the client from a fresh world, as the player does after the first scene loads.</summary>
        public static Driver Boot()
        {
            World.Reset();
            var driver = new Driver();
            World.BeforeFrame += driver.ApplyActions;
            World.RunInitializeOnLoadMethods(typeof(ProjectMomentum.Client.ProjectMomentumApp).Assembly);
            driver.Frames(3);
            return driver;
        }

        public void Detach() => World.BeforeFrame -= ApplyActions;

        private void ApplyActions()
        {
            while (actions.Count > 0) actions.Dequeue()();
        }

        /// <summary>Queues an action for the next frame.</summary>
        public void Queue(Action action) => actions.Enqueue(action);

        public void Frames(int count)
        {
            for (int i = 0; i < count && !World.QuitRequested; i++) World.Tick(FrameSeconds);
        }

        /// <summary>Runs frames until the game time has moved on by the given seconds.</summary>
        public void Wait(float seconds)
        {
            float until = Time.time + seconds;
            while (Time.time < until && !World.QuitRequested)
            {
                World.Tick(FrameSeconds);
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>Runs frames, giving the network time, until the condition holds or the real time runs out.</summary>
        public bool WaitUntil(Func<bool> condition, float timeoutSeconds = 10f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (condition()) return true;
                World.Tick(FrameSeconds);
                System.Threading.Thread.Sleep(2);
            }
            return condition();
        }

        /// <summary>Runs frames until some active text on screen contains the words.</summary>
        public bool WaitForText(string words, float timeoutSeconds = 10f) => WaitUntil(() => HasText(words), timeoutSeconds);

        public bool HasText(string words) => Items().Any(i => (i.Label ?? string.Empty).Contains(words, StringComparison.Ordinal)
            || (i.Kind == "text" && (i.Value ?? string.Empty).Contains(words, StringComparison.Ordinal)));

        /// <summary>Active texts, fields, buttons and toggles, numbered in screen order.</summary>
        public List<ScreenItem> Items()
        {
            var items = new List<ScreenItem>();
            foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude))
            {
                var field = go.GetComponent<InputField>();
                var toggle = go.GetComponent<Toggle>();
                var button = go.GetComponent<Button>();
                if (field != null)
                {
                    var shown = field.contentType == InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
                    items.Add(new ScreenItem { Kind = "field", Label = (field.placeholder as Text)?.text ?? go.name, Value = shown, Enabled = field.interactable && !field.readOnly, Target = go });
                }
                else if (toggle != null)
                    items.Add(new ScreenItem { Kind = "toggle", Label = LabelOf(go), Value = toggle.isOn ? "on" : "off", Enabled = toggle.interactable, Target = go });
                else if (button != null)
                    items.Add(new ScreenItem { Kind = "button", Label = LabelOf(go), Enabled = button.interactable, Target = go });
                else if (go.GetComponent<ProjectMomentum.Client.HexBattleGrid>() is ProjectMomentum.Client.HexBattleGrid grid)
                    items.Add(new ScreenItem { Kind = "grid", Label = go.name + "#" + (items.Count(i => i.Kind == "grid" && i.Target.name == go.name) + 1), Value = CellOffsets(grid), Enabled = true, Target = go });
                else
                {
                    var text = go.GetComponent<Text>();
                    if (text == null || !text.enabled || string.IsNullOrWhiteSpace(text.text)) continue;
                    if (go.GetComponentInParent<Selectable>() != null) continue;
                    items.Add(new ScreenItem { Kind = "text", Label = text.text, Value = text.text, Enabled = true, Target = go });
                }
            }
            for (int i = 0; i < items.Count; i++) items[i].Number = i + 1;
            return items;
        }

        /// <summary>Where each cell lies, from the grid's centre, for clickat and point.</summary>
        private static string CellOffsets(ProjectMomentum.Client.HexBattleGrid grid) => string.Join("  ", Enumerable.Range(0, grid.CellCount)
            .Select(i => grid.GetCellCenter(i) - grid.rectTransform.rect.center).Select((p, i) => $"{i}:({p.x:0} {p.y:0})"));

        private static string LabelOf(GameObject go)
        {
            var texts = go.GetComponentsInChildren<Text>().Where(t => t.enabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text);
            var label = string.Join(" ", texts);
            return string.IsNullOrEmpty(label) ? go.name : label;
        }

        /// <summary>Finds a usable item by its number ("#3"), its exact label, or else a label that contains the words.</summary>
        public ScreenItem Find(string what, string kind = null)
        {
            var items = Items().Where(i => kind == null ? i.Kind != "text" : i.Kind == kind).ToList();
            if (what.StartsWith("#") && int.TryParse(what.Substring(1), out var number))
                return Items().FirstOrDefault(i => i.Number == number);
            return items.FirstOrDefault(i => string.Equals(i.Label, what, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(i => (i.Label ?? string.Empty).Contains(what, StringComparison.OrdinalIgnoreCase));
        }

        private ScreenItem Require(string what, string kind = null) =>
            Find(what, kind) ?? throw new ArgumentException($"Nothing on screen matches '{what}'.");

        /// <summary>A click on a button, toggle or field, delivered to that object as the named target.</summary>
        public void Click(string what)
        {
            var item = Require(what);
            ClickObject(item.Target, PointerEventData.InputButton.Left);
        }

        public void ClickObject(GameObject target, PointerEventData.InputButton button)
        {
            var point = PointerInput.ScreenPointOf(target, Vector2.zero);
            PointerDown(point, button, target);
            PointerUp(point, button, target);
        }

        private void PointerDown(Vector2 point, PointerEventData.InputButton button, GameObject target = null)
        {
            InputState.Queue(button == PointerEventData.InputButton.Right ? Mouse.current.rightButton : Mouse.current.leftButton, true);
            Queue(() => PointerInput.Down(point, button, target));
            Frames(1);
        }

        private void PointerUp(Vector2 point, PointerEventData.InputButton button, GameObject target = null)
        {
            InputState.Queue(button == PointerEventData.InputButton.Right ? Mouse.current.rightButton : Mouse.current.leftButton, false);
            Queue(() => PointerInput.Up(point, button, target));
            Frames(1);
        }

        /// <summary>Selects the field and types the text into it, in place of what it held.</summary>
        public void Type(string what, string text)
        {
            var item = Require(what, "field");
            var field = item.Target.GetComponent<InputField>();
            Queue(() =>
            {
                field.ActivateInputField();
                field.text = text;
                field.caretPosition = field.selectionAnchorPosition = field.selectionFocusPosition = field.text.Length;
            });
            Frames(1);
        }

        public void Toggle(string what) => ClickObject(Require(what, "toggle").Target, PointerEventData.InputButton.Left);

        /// <summary>Presses and releases a key such as "enter", "tab", "shift+tab", "space", "left" or "q".</summary>
        public void Press(string keys)
        {
            var controls = keys.Split('+').Select(k => Keyboard.current[k.Trim()]).ToList();
            var field = EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>();
            foreach (var control in controls) InputState.Queue(control, true);
            if (field != null && !field.multiLine && controls.Any(c => c.name == "enter" || c.name == "numpadEnter"))
                Queue(field.Submit);
            Frames(1);
            foreach (var control in controls) InputState.Queue(control, false);
            Frames(1);
        }

        /// <summary>Finds an active object by name; "Name#2" takes the second of that name.</summary>
        public GameObject Object(string name)
        {
            int index = 1;
            var hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out var n)) { index = n; name = name.Substring(0, hash); }
            return UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude).Where(g => g.name == name).Skip(index - 1).FirstOrDefault()
                ?? throw new ArgumentException($"No active object named '{name}'.");
        }

        /// <summary>Moves the pointer to a point inside an object, in its local units from its centre.</summary>
        public void Point(GameObject target, Vector2 offset)
        {
            var point = PointerInput.ScreenPointOf(target, offset);
            Queue(() => PointerInput.Move(point));
            Frames(1);
        }

        /// <summary>Clicks whatever is on top at a point inside an object.</summary>
        public void ClickAt(GameObject target, Vector2 offset, bool right = false)
        {
            var point = PointerInput.ScreenPointOf(target, offset);
            PointerDown(point, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
            PointerUp(point, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
        }

        /// <summary>Presses a mouse button at a point inside an object and keeps it held.</summary>
        public void Hold(GameObject target, Vector2 offset, bool right = false) =>
            PointerDown(PointerInput.ScreenPointOf(target, offset), right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);

        public void Release(bool right = false) =>
            PointerUp(Mouse.current.position, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);

        public static string DescribeItems(IEnumerable<ScreenItem> items)
        {
            var lines = items.Select(i => i.ToString()).ToList();
            return lines.Count == 0 ? "(nothing on screen)" : string.Join(Environment.NewLine, lines);
        }
    }
}
