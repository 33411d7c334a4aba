// Stand-in for the Unity engine: the screen and the input devices. Canvases are laid out and their meshes built each frame,
// pointer presses are raycast against graphics, and the console reads commands (frames, screen, click, type, key, pointer, drag, hold, scroll,
// location and heading for the GPS and compass, scene, quit).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    /// <summary>Input waiting for its frame: each entry runs at the start of the frame it names.</summary>
    static class Devices
    {
        static readonly List<(int frame, Action act)> queue = new();
        internal static void At(int framesAhead, Action act) => queue.Add((Time.frameCount + framesAhead, act));
        internal static void BeginFrame()
        {
            foreach (var item in queue.Where(q => q.frame <= Time.frameCount).ToList()) { queue.Remove(item); item.act(); }
        }
        internal static bool Busy => queue.Count > 0;
    }

    /// <summary>Canvas update: layout, then the meshes of dirty graphics; and the order graphics are drawn in.</summary>
    public static class UI
    {
        internal static IEnumerable<Canvas> RootCanvases() => Engine.Roots().Where(r => r.activeInHierarchy).SelectMany(r => r.GetComponentsInChildren<Canvas>()).Where(c => c.isRootCanvas && c.isActiveAndEnabled).OrderBy(c => c.sortingOrder).ToList();
        public static void UpdateCanvases()
        {
            foreach (var canvas in RootCanvases())
            {
                var rect = (RectTransform)canvas.transform; float s = canvas.scaleFactor; rect.localScale = new Vector3(s, s, s);
                Layout.Run(rect);
                CanvasUpdateRegistry.rebuilding = true;
                try { foreach (var g in canvas.GetComponentsInChildren<Graphic>()) if (g.enabled) g.Rebuild(); }
                finally { CanvasUpdateRegistry.rebuilding = false; }
            }
        }
        /// <summary>Graphics in drawing order, the last one on top.</summary>
        internal static List<Graphic> DrawOrder() => RootCanvases().SelectMany(c => c.GetComponentsInChildren<Graphic>()).Where(g => g.enabled).ToList();
        /// <summary>The screen rect left of a rect once the masks above it clip it.</summary>
        internal static Rect Visible(RectTransform rect)
        {
            var r = rect.ScreenRect;
            for (var t = rect.parent; t is not null; t = t.parent)
                if (t is RectTransform m && (t.GetComponent<RectMask2D>() is { enabled: true } || t.GetComponent<Mask>() is { enabled: true }))
                {
                    var c = m.ScreenRect; float x0 = Mathf.Max(r.xMin, c.xMin), y0 = Mathf.Max(r.yMin, c.yMin), x1 = Mathf.Min(r.xMax, c.xMax), y1 = Mathf.Min(r.yMax, c.yMax);
                    r = new Rect(x0, y0, Mathf.Max(0, x1 - x0), Mathf.Max(0, y1 - y0));
                }
            return r;
        }
        internal static float Alpha(Component c)
        {
            float a = 1;
            for (var t = c.transform; t is not null; t = t.parent) { bool stop = false; foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled) { a *= g.alpha; stop |= g.ignoreParentGroups; } if (stop) break; }
            return a;
        }
        internal static bool BlocksRaycasts(Component c)
        {
            for (var t = c.transform; t is not null; t = t.parent) { bool stop = false; foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled) { if (!g.blocksRaycasts) return false; stop |= g.ignoreParentGroups; } if (stop) break; }
            return true;
        }
        internal static bool Shows(Graphic g) { var v = Visible(g.rectTransform); return g.isActiveAndEnabled && g.color.a > 0 && Alpha(g) > 0 && v.width > 0 && v.height > 0; }
    }

    /// <summary>The pointer: raycasts against the graphics of canvases with a GraphicRaycaster, and the events it sends.</summary>
    public static class Pointing
    {
        internal static Vector2 Position;
        /// <summary>
        /// The click count is fixed at 1 in this stub, while the engine's input modules raise it
        /// for presses that follow one another quickly, so a double click never shows here.
        /// </summary>
        static PointerEventData EventAt(Vector2 point, PointerEventData.InputButton button) => new(EventSystem.current) { position = point, pressPosition = point, button = button, clickCount = 1, eligibleForClick = true };
        /// <summary>Raycast-target graphics under a screen point, topmost first.</summary>
        internal static List<Graphic> Over(Vector2 point)
        {
            var order = UI.DrawOrder();
            return order.Where(g => g.raycastTarget && g.gameObject.activeInHierarchy && g.canvas && g.canvas.rootCanvas.GetComponent<GraphicRaycaster>() is { enabled: true } && UI.BlocksRaycasts(g) && UI.Visible(g.rectTransform).Contains(point))
                .OrderByDescending(g => g.canvas.rootCanvas.sortingOrder).ThenByDescending(g => order.IndexOf(g)).ToList();
        }
        static T Handler<T>(GameObject go) where T : class
        {
            for (var t = go ? go.transform : null; t is not null; t = t.parent)
                foreach (var c in t.GetComponents<MonoBehaviour>()) if (c is T h && c.isActiveAndEnabled) return h;
            return null;
        }
        static GameObject HandlerObject<T>(GameObject go) where T : class => (Handler<T>(go) as Component)?.gameObject;

        /// <summary>A press and release at a point, over two frames: UI first, else the mouse the world reads.</summary>
        internal static string Click(Vector2 point, PointerEventData.InputButton button)
        {
            var hit = Over(point).FirstOrDefault()?.gameObject;
            Devices.At(1, () =>
            {
                Position = point; Mouse.current.position.Set(point);
                var mouseButton = button == PointerEventData.InputButton.Left ? Mouse.current.leftButton : Mouse.current.rightButton;
                if (!hit) { mouseButton.Set(true); Devices.At(1, () => mouseButton.Set(false)); return; }
                var data = EventAt(point, button);
                var down = Handler<IPointerDownHandler>(hit);
                if (EventSystem.current && Handler<Selectable>(hit) == null) EventSystem.current.SetSelectedGameObject(null);
                down?.OnPointerDown(data);
                data.pointerPress = (down as Component)?.gameObject ?? HandlerObject<IPointerClickHandler>(hit);
                Devices.At(1, () =>
                {
                    Handler<IPointerUpHandler>(data.pointerPress)?.OnPointerUp(data);
                    var click = HandlerObject<IPointerClickHandler>(hit);
                    // As the engine's event system does, every enabled click handler on that object gets the click; the click goes to
                    // the click handler under the pointer (its pointerClick) even when a parent took the press.
                    if (click) foreach (var h in click.GetComponents<MonoBehaviour>()) if (h is IPointerClickHandler c && h.isActiveAndEnabled) c.OnPointerClick(data);
                });
            });
            return hit ? hit.name : null;
        }
        internal static string Drag(Vector2 from, Vector2 to, int steps, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var hit = Over(from).FirstOrDefault()?.gameObject;
            Devices.At(1, () =>
            {
                Position = from; Mouse.current.position.Set(from);
                if (!hit) { var held = button == PointerEventData.InputButton.Left ? Mouse.current.leftButton : Mouse.current.rightButton; held.Set(true); for (int i = 1; i <= steps; i++) { var p = Vector2.Lerp(from, to, i / (float)steps); Devices.At(i, () => { Position = p; Mouse.current.position.Set(p); }); } Devices.At(steps + 1, () => held.Set(false)); return; }
                var data = EventAt(from, button);
                var down = Handler<IPointerDownHandler>(hit); down?.OnPointerDown(data);
                data.pointerPress = (down as Component)?.gameObject;
                data.pointerDrag = HandlerObject<IDragHandler>(hit);
                // This stub starts the drag at the press, before the pointer moves. The engine's
                // event system begins a drag only once the pointer passes the drag threshold. So a
                // hold in place here gets begin-drag, drag and end-drag calls but no click, where
                // the engine would send no drag calls and would end with a click.
                if (data.pointerDrag) { data.dragging = true; Handler<IBeginDragHandler>(data.pointerDrag)?.OnBeginDrag(data); }
                for (int i = 1; i <= steps; i++)
                {
                    var p = Vector2.Lerp(from, to, i / (float)steps);
                    Devices.At(i, () => { data.delta = p - data.position; data.position = p; Position = p; Mouse.current.position.Set(p); if (data.pointerDrag) Handler<IDragHandler>(data.pointerDrag)?.OnDrag(data); });
                }
                Devices.At(steps + 1, () =>
                {
                    // This stub sends the drop and end-drag before the pointer-up, unlike the
                    // engine's event system, which sends the pointer-up first, then the drop to
                    // the object under the pointer, then the end-drag.
                    var target = Over(to).FirstOrDefault()?.gameObject;
                    if (target) Handler<IDropHandler>(target)?.OnDrop(data);
                    if (data.pointerDrag) Handler<IEndDragHandler>(data.pointerDrag)?.OnEndDrag(data);
                    if (data.pointerPress) Handler<IPointerUpHandler>(data.pointerPress)?.OnPointerUp(data);
                });
            });
            return hit ? hit.name : null;
        }
        internal static string Scroll(Vector2 point, float amount)
        {
            var hit = Over(point).FirstOrDefault()?.gameObject;
            Devices.At(1, () =>
            {
                Position = point; Mouse.current.position.Set(point);
                if (hit) Handler<IScrollHandler>(hit)?.OnScroll(new PointerEventData(EventSystem.current) { position = point, scrollDelta = new Vector2(0, -amount) });
                else { Mouse.current.scroll.Set(new Vector2(0, -amount * 120)); Devices.At(1, () => Mouse.current.scroll.Set(Vector2.zero)); }
            });
            return hit ? hit.name : null;
        }
    }

    /// <summary>The console: one command a line; frames run between them.</summary>
    public static class Commands
    {
        static TextWriter output;
        public static bool Quit { get; private set; }

        public static void Run(TextReader input, TextWriter writer)
        {
            output = writer;
            string line;
            while (!Quit && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Execute(line); } catch (Exception e) { Say("error: " + e.Message); }
                output.Flush();
            }
            Shutdown();
        }

        static void Say(string text) => output.WriteLine(text);

        static void RunFrames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }

        static void Execute(string line)
        {
            var (command, rest) = Split(line);
            switch (command)
            {
                case "frames": RunFrames(int.TryParse(rest, out var n) && n > 0 ? n : 1); break;
                case "screen": foreach (var l in ScreenLines()) Say(l); break;
                case "scene": Say("scene " + Engine.ActiveScene); break;
                case "world": foreach (var l in WorldLines(Unquote(rest))) Say(l); break;
                case "quit": Quit = true; break;
                case "click": ClickLabel(Unquote(rest)); break;
                case "type": TypeInto(rest); break;
                case "key": PressKey(rest); break;
                case "pointer":
                {
                    var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length < 2 || !Num(a[0], out var x) || !Num(a[1], out var y)) { Say("usage: pointer X Y [left|right]"); return; }
                    var hit = Pointing.Click(new Vector2(x, y), a.Length > 2 && a[2] == "right" ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
                    RunFrames(3); Say(hit != null ? "pointer on " + hit : "pointer on the world"); break;
                }
                case "drag":
                {
                    var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length < 4 || !Num(a[0], out var x1) || !Num(a[1], out var y1) || !Num(a[2], out var x2) || !Num(a[3], out var y2)) { Say("usage: drag X1 Y1 X2 Y2 [right] [shift]"); return; }
                    // With shift the key is held from before the press until after the release.
                    var keys = Keyboard.current; if (a.Skip(4).Contains("shift")) { Devices.At(1, () => { keys.leftShiftKey.Set(true); keys.shiftKey.Set(true); }); Devices.At(9, () => { keys.leftShiftKey.Set(false); keys.shiftKey.Set(false); }); }
                    var hit = Pointing.Drag(new Vector2(x1, y1), new Vector2(x2, y2), 6, a.Skip(4).Contains("right") ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left); RunFrames(9); Say(hit != null ? "dragged " + hit : "dragged the world"); break;
                }
                case "hold":
                {
                    var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length < 3 || !Num(a[0], out var x) || !Num(a[1], out var y) || !int.TryParse(a[2], out var held) || held < 1) { Say("usage: hold X Y FRAMES"); return; }
                    var hit = Pointing.Drag(new Vector2(x, y), new Vector2(x, y), held); RunFrames(held + 3); Say(hit != null ? "held " + hit : "held the world"); break;
                }
                case "scroll":
                {
                    var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length < 3 || !Num(a[0], out var x) || !Num(a[1], out var y) || !Num(a[2], out var d)) { Say("usage: scroll X Y D"); return; }
                    var hit = Pointing.Scroll(new Vector2(x, y), d); RunFrames(3); Say(hit != null ? "scrolled " + hit : "scrolled the world"); break;
                }
                case "location":
                {
                    // The device moves: the GPS settings change, and the location service reports the new fix from the next read.
                    var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length < 2 || !Num(a[0], out var lat) || !Num(a[1], out var lon) || a.Length > 2 && !Num(a[2], out _)) { Say("usage: location LAT LON [ACC]"); return; }
                    Environment.SetEnvironmentVariable("UNITY_GPS_LATITUDE", a[0]); Environment.SetEnvironmentVariable("UNITY_GPS_LONGITUDE", a[1]);
                    if (a.Length > 2) Environment.SetEnvironmentVariable("UNITY_GPS_ACCURACY", a[2]);
                    RunFrames(1); Say("location " + rest); break;
                }
                case "heading":
                {
                    if (!Num(rest, out _)) { Say("usage: heading DEG"); return; }
                    Environment.SetEnvironmentVariable("UNITY_COMPASS_HEADING", rest); RunFrames(1); Say("heading " + rest); break;
                }
                default: Say("unknown command: " + command + " (frames, screen, world, click, type, key, pointer, drag, scroll, location, heading, scene, quit)"); break;
            }
        }

        static (string, string) Split(string line) { int i = line.IndexOf(' '); return i < 0 ? (line.ToLowerInvariant(), "") : (line.Substring(0, i).ToLowerInvariant(), line.Substring(i + 1).Trim()); }
        static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s.Substring(1, s.Length - 2) : s;
        static bool Num(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        static string OneLine(string s) => s.Replace("\r", "").Replace("\n", " / ");

        static string Label(Selectable s)
        {
            if (s is InputField field) return field.placeholder is Text p ? p.text : s.name;
            var text = s.GetComponentsInChildren<Text>().FirstOrDefault(t => t.isActiveAndEnabled && t.text.Length > 0);
            return text ? OneLine(text.Shown) : s.name;
        }

        static bool Visible(Selectable s) { var v = UI.Visible((RectTransform)s.transform); return s.IsActive() && UI.Alpha(s) > 0 && v.width > 0 && v.height > 0; }

        static IEnumerable<string> ScreenLines()
        {
            var lines = new List<string> { $"[screen {Screen.width}x{Screen.height} {(Screen.fullScreen ? "fullscreen" : "windowed")} · sound volume {AudioListener.volume:0.##}]" };
            var owned = new HashSet<Graphic>();
            foreach (var canvas in UI.RootCanvases())
                Walk(canvas.transform, lines, owned);
            foreach (var c in GUI.Drawn)
                lines.Add(c.kind == "label" ? OneLine(c.text) : c.kind == "toggle" ? $"toggle \"{c.text}\" = {c.state}" : c.kind == "slider" ? $"slider \"{c.text}\" = {c.state}" : $"button \"{c.text}\"");
            if (lines.Count == 1) lines.Add("(nothing on screen)");
            return lines;
        }

        static void Walk(Transform t, List<string> lines, HashSet<Graphic> owned)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var selectable = t.GetComponents<Selectable>().FirstOrDefault(s => s.enabled && s is not Scrollbar);
            if (selectable && Visible(selectable))
            {
                string state = selectable.IsInteractable() ? "" : " (disabled)";
                if (selectable is InputField f)
                {
                    string shown = f.textComponent ? f.textComponent.text : f.text;
                    lines.Add($"field \"{f.name}\"{(Label(f) != f.name ? $" (\"{Label(f)}\")" : "")} = \"{shown}\"{(f.isFocused ? " (focused)" : "")}{state}");
                }
                else if (selectable is Slider slider) lines.Add($"slider \"{Label(selectable)}\" = {slider.value:0.###} ({slider.minValue:0.###} to {slider.maxValue:0.###}){state}");
                else lines.Add($"button \"{Label(selectable)}\"{state}");
                foreach (var g in t.GetComponentsInChildren<Graphic>()) owned.Add(g);
            }
            foreach (var text in t.GetComponents<Text>())
                if (!owned.Contains(text) && text.Shown.Trim().Length > 0 && UI.Shows(text)) lines.Add(OneLine(text.Shown));
            foreach (var child in t.children.ToList()) Walk(child, lines, owned);
        }

        /// <summary>Where the world objects whose name starts with NAME stand, and where the main camera shows them on the screen.</summary>
        static IEnumerable<string> WorldLines(string name)
        {
            var camera = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).LastOrDefault(c => c.isActiveAndEnabled && c.targetTexture == null);
            var found = Engine.Roots().Where(r => r.activeInHierarchy).SelectMany(r => r.GetComponentsInChildren<Transform>())
                .Where(t => t is not RectTransform && t.gameObject.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Take(20).ToList();
            // Interface parts of that name follow, with the centre and size of what shows of them.
            var parts = UI.RootCanvases().SelectMany(c => c.GetComponentsInChildren<RectTransform>())
                .Where(r => r.gameObject.activeInHierarchy && r.gameObject.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Take(20).ToList();
            if (found.Count + parts.Count == 0) return new[] { $"nothing named \"{name}\" in the world" };
            return found.Select(t =>
            {
                var p = t.position; string line = string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0.##}, {2:0.##}, {3:0.##})", t.gameObject.name, p.x, p.y, p.z);
                // An animator adds its float parameters and the triggers set on it.
                if (t.GetComponent<Animator>() is { } animator)
                    line += string.Concat(animator.floats.Select(f => string.Format(CultureInfo.InvariantCulture, " · {0} {1:0.##}", f.Key, f.Value))) + string.Concat(animator.triggers.Select(x => " · " + x));
                if (camera == null) return line;
                var s = camera.WorldToScreenPoint(p);
                return line + (s.z > 0 ? string.Format(CultureInfo.InvariantCulture, " on screen at ({0:0}, {1:0})", s.x, s.y) : " behind the camera");
            }).Concat(parts.Select(r => { var v = UI.Visible(r); return string.Format(CultureInfo.InvariantCulture, "{0} on screen at ({1:0}, {2:0}) size {3:0}×{4:0}", r.gameObject.name, v.center.x, v.center.y, v.width, v.height); })).ToList();
        }

        static List<Selectable> Controls() => UI.RootCanvases().SelectMany(c => c.GetComponentsInChildren<Selectable>()).Where(s => s is not Scrollbar && s.enabled).ToList();

        static Selectable Find(string label, Func<Selectable, bool> filter)
        {
            var all = Controls().Where(filter).ToList();
            return all.FirstOrDefault(s => Visible(s) && Label(s) == label) ?? all.FirstOrDefault(s => Visible(s) && s.name == label)
                ?? all.FirstOrDefault(s => Label(s) == label || s.name == label);
        }

        static bool Press(Selectable control, string label)
        {
            if (!Visible(control)) { Say($"\"{label}\" is not visible"); return false; }
            var v = UI.Visible((RectTransform)control.transform); var point = v.center;
            var top = Pointing.Over(point).FirstOrDefault();
            if (top && !top.transform.IsChildOf(control.transform) && !control.transform.IsChildOf(top.transform)) { Say($"\"{label}\" is covered by {top.name}"); return false; }
            if (!top) { Say($"\"{label}\" takes no pointer here"); return false; }
            Pointing.Click(point, PointerEventData.InputButton.Left);
            RunFrames(3);
            return true;
        }

        static void ClickLabel(string label)
        {
            var control = Find(label, s => s is not InputField) ?? Find(label, s => true);
            if (!control && GUI.Drawn.Any(c => c.text == label && c.kind is "button" or "toggle")) { GUI.pending[label] = 0; RunFrames(3); Say($"clicked \"{label}\""); return; }
            if (!control) { Say($"no control \"{label}\""); return; }
            if (!control.IsInteractable()) { Say($"\"{label}\" is disabled"); return; }
            if (Press(control, label)) Say($"clicked \"{label}\"");
        }

        static void TypeInto(string rest)
        {
            string label, text;
            // A slider of the immediate-mode GUI takes the number typed after its name.
            var plain = rest.Replace("\"", "");
            if (GUI.Drawn.FirstOrDefault(c => c.kind == "slider" && plain.StartsWith(c.text + " ")) is { } slider)
            {
                if (!Num(plain.Substring(slider.text.Length).Trim(), out var v)) { Say("usage: type SLIDER NUMBER"); return; }
                GUI.pending[slider.text] = v; RunFrames(3); Say($"set \"{slider.text}\""); return;
            }
            if (rest.StartsWith("\"")) { int end = rest.IndexOf('"', 1); if (end < 0) { Say("usage: type LABEL TEXT"); return; } label = rest.Substring(1, end - 1); text = rest.Substring(end + 1).TrimStart(); }
            else
            {
                // Unquoted, the label is the longest run of leading words that names a field.
                var words = rest.Split(' ');
                int n = Enumerable.Range(1, words.Length).Reverse().FirstOrDefault(k => FindField(string.Join(" ", words.Take(k))) != null, 1);
                label = string.Join(" ", words.Take(n)); text = string.Join(" ", words.Skip(n));
            }
            text = Unquote(text);
            var field = FindField(label);
            if (!field) { Say($"no field \"{label}\""); return; }
            if (!field.IsInteractable()) { Say($"\"{label}\" is disabled"); return; }
            if (!Press(field, label)) return;
            field.Type(text);
            RunFrames(1);
            Say($"typed into \"{label}\"");
        }

        static InputField FindField(string label) => (InputField)(Find(label, s => s is InputField) ?? FieldAfterLabel(label));

        /// <summary>A field found by the label shown just before it among its siblings.</summary>
        static Selectable FieldAfterLabel(string label)
        {
            foreach (var field in Controls().OfType<InputField>())
            {
                var parent = field.transform.parent; if (parent is null) continue;
                int i = field.transform.GetSiblingIndex();
                if (i > 0 && parent.GetChild(i - 1).GetComponent<Text>() is { } t && t.Shown.Trim() == label) return field;
            }
            return null;
        }

        static readonly Dictionary<string, Key> aliases = new(StringComparer.OrdinalIgnoreCase) { ["return"] = Key.Enter, ["esc"] = Key.Escape, ["up"] = Key.UpArrow, ["down"] = Key.DownArrow, ["left"] = Key.LeftArrow, ["right"] = Key.RightArrow, ["shift"] = Key.LeftShift, ["ctrl"] = Key.LeftCtrl, ["alt"] = Key.LeftAlt };

        static void PressKey(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) { Say("usage: key NAME [shift|ctrl|alt]"); return; }
            if (!aliases.TryGetValue(parts[0], out var key) && !(parts[0].Length == 1 && char.IsDigit(parts[0][0]) && Enum.TryParse("Digit" + parts[0], out key)) && !(!char.IsDigit(parts[0][0]) && Enum.TryParse(parts[0], true, out key))) { Say("unknown key: " + parts[0]); return; }
            var keyboard = Keyboard.current;
            var held = new List<ButtonControl> { keyboard[key] };
            foreach (var modifier in parts.Skip(1))
                switch (modifier.ToLowerInvariant())
                {
                    case "shift": held.Add(keyboard.leftShiftKey); held.Add(keyboard.shiftKey); break;
                    case "ctrl": held.Add(keyboard[Key.LeftCtrl]); held.Add(keyboard.ctrlKey); break;
                    case "alt": held.Add(keyboard[Key.LeftAlt]); held.Add(keyboard.altKey); break;
                    default: Say("unknown modifier: " + modifier); return;
                }
            if (key is Key.LeftShift or Key.RightShift) held.Add(keyboard.shiftKey);
            if (key is Key.LeftCtrl or Key.RightCtrl) held.Add(keyboard.ctrlKey);
            if (key is Key.LeftAlt or Key.RightAlt) held.Add(keyboard.altKey);
            // Modifiers go down a frame before the key, as fingers do, and everything comes up the frame after.
            foreach (var b in held.Skip(1)) Devices.At(1, () => b.Set(true));
            Devices.At(held.Count > 1 ? 2 : 1, () => held[0].Set(true));
            Devices.At(held.Count > 1 ? 3 : 2, () => { foreach (var b in held) b.Set(false); });
            RunFrames(held.Count > 1 ? 4 : 3);
            Say("pressed " + rest);
        }

        /// <summary>Ends the program as the engine does: OnApplicationQuit, quitting, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            Engine.Broadcast("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var root in Engine.Roots()) root.DestroyNow();
        }
    }
}
