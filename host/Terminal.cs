// Stands in for the screen, keyboard and mouse that the host program has not got: standard input is read a line
// at a time and each command runs on the player loop's thread. `screen` prints what the open canvases show;
// click/type/set work the numbered UI elements; key/mouse/button feed the host's own devices through queued
// state events, as a keyboard and mouse would. At the input's end reading stops and the game runs on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LorlaRia;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Commands arrive on a background reader thread and reach Frame through lines; the held keys,
    /// buttons and mouse delta are touched only from Frame and Run on the player loop thread.
    /// </summary>
    public static class Terminal
    {
        const string Help = "commands: screen | click N|TEXT | type N TEXT | set N VALUE | key K[+K...] [seconds] | mouse DX DY | button left|right [seconds]";
        /// <summary>
        /// Concurrent because the reader thread enqueues while Frame dequeues on the player loop.
        /// </summary>
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        // Held keys and buttons, each with the real time it is let go; a hold with no seconds lasts one frame.
        static readonly Dictionary<Key, float> keys = new Dictionary<Key, float>();
        /// <summary>
        /// -1 means the button is up; any other value is the real time it is let go.
        /// </summary>
        static float left = -1, right = -1;
        /// <summary>
        /// Movement summed from every mouse command since the last frame, sent once and then
        /// zeroed.
        /// </summary>
        static Vector2 delta;
        static Keyboard keyboard;
        static Mouse mouse;

        /// <summary>
        /// The devices are taken once here, so they must exist before Start. The reader is a
        /// background thread, so it never keeps the process alive, and its loop ends when ReadLine
        /// returns null at the input's end.
        /// </summary>
        public static void Start()
        {
            keyboard = Keyboard.current; mouse = Mouse.current;
            Engine.AfterUpdate += Frame;
            new Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Enqueue(l); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Commands run before the state events are built, so a key or button asked for in a line
        /// is already in this frame's events.
        /// </summary>
        static void Frame()
        {
            while (lines.TryDequeue(out var line)) Run(line.Trim());
            float now = Time.realtimeSinceStartup;
            // A copy, since keys changes inside the loop. A key is sent before its release time is
            // checked: with key W 2 typed at real time 10, W is down in every frame up to the
            // first one at or after 12, and the next frame's state lets it go.
            var down = keys.Keys.ToArray();
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(down));
            foreach (var k in down) if (keys[k] <= now) keys.Remove(k);
            // Each held button sets the bit of its MouseButton value in the state's button mask.
            var state = new MouseState { delta = delta, buttons = (ushort)((left >= 0 ? 1 << (int)MouseButton.Left : 0) | (right >= 0 ? 1 << (int)MouseButton.Right : 0)) };
            InputSystem.QueueStateEvent(mouse, state);
            delta = Vector2.zero;
            if (left >= 0 && left <= now) left = -1;
            if (right >= 0 && right <= now) right = -1;
        }

        static void Run(string line)
        {
            // Words split on single spaces with empties dropped, so rest(n) rejoins the later
            // words with one space each.
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest(int n) => string.Join(" ", w.Skip(n));
            // Word n is read as seconds; a missing or unreadable value gives 0, a release time of
            // now, which holds for one frame.
            float until(int n) => Time.realtimeSinceStartup + (w.Length > n && float.TryParse(w[n], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0f);
            switch (w.FirstOrDefault())
            {
                case "screen": Screen(); return;
                case "click" when w.Length > 1:
                    // A number picks the element at that index in the screen listing, which must
                    // be a Button; any other text is matched against button labels.
                    var b = int.TryParse(rest(1), out var n) ? Numbered(n) as Button : FindButton(rest(1));
                    if (b && b.isActiveAndEnabled && b.interactable) b.onClick.Invoke();
                    else Print("no button " + rest(1));
                    return;
                // The field's text is replaced, not appended to.
                case "type" when w.Length > 1 && int.TryParse(w[1], out var f):
                    if (Numbered(f) is TMP_InputField field && field.interactable) field.text = rest(2);
                    else Print("no field " + f);
                    return;
                case "set" when w.Length > 2 && int.TryParse(w[1], out var s)
                                && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v):
                    if (Numbered(s) is Slider slider && slider.interactable) slider.value = v;
                    else Print("no slider " + s);
                    return;
                case "key" when w.Length > 1:
                    var held = new List<Key>();
                    // IsLetter on the first character turns away numeric names, which
                    // Enum.TryParse would accept as values. One bad name cancels the whole
                    // combination, and all keys of a good one share one release time.
                    foreach (var k in w[1].Split('+'))
                        if (Enum.TryParse<Key>(k, true, out var key) && char.IsLetter(k[0])) held.Add(key);
                        else { Print("no key " + k); return; }
                    foreach (var key in held) keys[key] = until(2);
                    return;
                case "mouse" when w.Length > 2 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                                  && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dy):
                    delta += new Vector2(dx, dy);
                    return;
                case "button" when w.Length > 1 && (w[1] == "left" || w[1] == "right"):
                    if (w[1] == "left") left = until(2); else right = until(2);
                    return;
            }
            // Reached by an empty line, an unknown word, or a command whose arguments fail its
            // guard.
            Print(Help);
        }

        // Numbers as `screen` gives them now.
        static Selectable Numbered(int n)
        {
            var numbered = Shown(new StringBuilder());
            return n >= 1 && n <= numbered.Count ? numbered[n - 1] : null;
        }

        // As AutoTest's own Click finds a button: active, interactable, first label's text starting with the words.
        static Button FindButton(string label) =>
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b =>
                b.isActiveAndEnabled && b.interactable && b.GetComponentInChildren<TMP_Text>() is TMP_Text t
                && Plain(t.text).StartsWith(label, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Strips rich-text tags, shortest match first, so "&lt;b&gt;Sair&lt;/b&gt;" becomes
        /// "Sair"; null gives an empty string.
        /// </summary>
        static string Plain(string s) => Regex.Replace(s ?? "", "<.*?>", "").Trim();

        // Writes the shown text into sb and returns the numbered elements in order.
        static List<Selectable> Shown(StringBuilder sb)
        {
            var numbered = new List<Selectable>();
            // Only root canvases are walked, lowest sortingOrder first; nested canvases are
            // reached through Walk under their root.
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && (c.transform.parent == null || !c.transform.parent.GetComponentInParent<Canvas>()))
                .OrderBy(c => c.sortingOrder);
            foreach (var c in canvases) Walk(c.transform, sb, numbered);
            return numbered;
        }

        static void Screen()
        {
            var sb = new StringBuilder();
            Shown(sb);
            var cam = Camera.main;
            if (PlayerController.Local && cam)
            {
                var t = cam.transform;
                // DeltaAngle maps the 0..360 pitch to -180..180, so a camera tilted 10° up shows
                // -10 rather than 350.
                float pitch = Mathf.DeltaAngle(0, t.eulerAngles.x);
                sb.Append(string.Format(CultureInfo.InvariantCulture, "view: ({0:F1}, {1:F1}, {2:F1}) yaw {3:F0} pitch {4:F0} · ",
                    t.position.x, t.position.y, t.position.z, t.eulerAngles.y, pitch));
                // The ray ignores triggers and reaches 10 m on the Layers.Interact mask.
                sb.AppendLine(Physics.Raycast(t.position, t.forward, out var hit, 10f, Layers.Interact, QueryTriggerInteraction.Ignore)
                    ? string.Format(CultureInfo.InvariantCulture, "{0} at {1:F1} m", hit.collider.name, hit.distance) : "nothing within 10 m");
            }
            System.Console.Out.Write(sb.ToString());
            System.Console.Out.Flush();
        }

        // Hierarchy order: each shown text on a line; buttons, sliders and fields numbered with what they hold.
        static void Walk(Transform tr, StringBuilder sb, List<Selectable> numbered)
        {
            // activeSelf is enough because an inactive parent has already stopped the recursion; a
            // disabled nested canvas hides its whole subtree.
            if (!tr.gameObject.activeSelf || tr.GetComponent<Canvas>() is Canvas c && !c.enabled) return;
            string item = null;
            if (tr.GetComponent<Button>() is Button b && b.enabled)
                item = string.Join(" ", b.GetComponentsInChildren<TMP_Text>().Where(x => x.enabled).Select(x => Plain(x.text)).Where(x => x != ""));
            else if (tr.GetComponent<Slider>() is Slider s && s.enabled)
                item = "slider " + s.value.ToString("F2", CultureInfo.InvariantCulture);
            else if (tr.GetComponent<TMP_InputField>() is TMP_InputField f && f.enabled)
                item = $"field ({Plain((f.placeholder as TMP_Text)?.text)}): {f.text}";
            // A numbered element ends the walk of its branch, so its own labels are not printed
            // again as loose text.
            if (item != null)
            {
                numbered.Add(tr.GetComponent<Selectable>());
                sb.AppendLine($"[{numbered.Count}] {item}");
                return;
            }
            if (tr.GetComponent<TMP_Text>() is TMP_Text text && text.enabled && Plain(text.text) != "") sb.AppendLine(Plain(text.text));
            for (int i = 0; i < tr.childCount; i++) Walk(tr.GetChild(i), sb, numbered);
        }

        /// <summary>
        /// Flushed so each reply is written out at once.
        /// </summary>
        static void Print(string s) { System.Console.Out.WriteLine(s); System.Console.Out.Flush(); }
    }
}
