/*
 * Runs an immediate-mode launcher UI in which the caller calls BeginFrame, then widget methods
 * that draw and report activation, then EndFrame, once per frame. Each widget registers an Item
 * with its id and screen rect. EndFrame uses the items registered that frame to move focus with
 * directional input. BeginFrame keeps the previous frame's items for help text. A message box
 * marks the next frame as modal, which limits input and focus to items registered inside it. It
 * saves the earlier focus and restores it once the box closes. Scroll regions keep their state by
 * id across frames and ease toward a target offset.
 */
using System.Linq;

namespace TuffyLauncher.UI;

/// <summary>Immediate-mode UI: each frame rebuild with widget calls and switch on its results.</summary>
public sealed class Ui
{
    public Theme T;
    public LauncherInput In;
    public double Now;

    public Font F => T.Font;
    /// <summary>
    /// Base text size is 20 when T.Real is set or the font is named "Munro", otherwise 17, times
    /// TextScale; at TextScale 1.5 this gives 30 or 25, since the cast truncates 25.5.
    /// </summary>
    public int S => (int)((T.Real || T.Font?.Name == "Munro" ? 20 : 17) * TextScale);
    public int Big => (int)((T.Real || T.Font?.Name == "Munro" ? 30 : 26) * TextScale);
    /// <summary>
    /// Unlike S, Big and RowH, this size ignores TextScale.
    /// </summary>
    public int Huge => T.Real ? 50 : 40;
    public int RowH => (int)(30 * TextScale);
    public float TextScale = 1f;
    public string Focused => focus;
    public string Help { get; private set; } = "";
    public bool ModalOpen => modalActive;

    /// <summary>
    /// items is filled by widget calls during the current frame. prevItems is last frame's list;
    /// BeginFrame reads it for help text before any widget has registered.
    /// </summary>
    private readonly System.Collections.Generic.List<Item> items = new(), prevItems = new();
    /// <summary>
    /// Scroll state keyed by region or list id, kept across frames so offsets and easing carry
    /// over.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Scroll> scrolls = new();
    private string focus = "";
    private string curScroll;
    private string pendingFocus;
    /// <summary>
    /// modalThisFrame is set when MessageBox is drawn and becomes modalActive at the next
    /// BeginFrame. inModal is true only while MessageBox is drawing its own buttons.
    /// </summary>
    private bool modalActive, modalThisFrame, inModal;
    private string preModalFocus;
    /// <summary>
    /// consumedLR and consumedUD let a widget claim arrow input so EndFrame does not also move
    /// focus with it.
    /// </summary>
    private bool consumedLR, consumedUD, disabled;
    private double shakeUntil;

    /// <summary>
    /// Takes effect at the next BeginFrame rather than immediately.
    /// </summary>
    public void Focus(string id) => pendingFocus = id;
    public void SetDisabled(bool d) => disabled = d;

    /// <summary>
    /// Optional hooks fired on focus moves, activations, back presses, value changes and rejected
    /// input.
    /// </summary>
    public System.Action OnMove, OnOk, OnBack, OnToggle, OnError;

    // --- frame lifecycle -------------------------------------------------

    public void BeginFrame(double now)
    {
        Now = now;
        // Swap the frame's item lists before any widget runs, so this frame registers into an
        // empty list.
        prevItems.Clear();
        prevItems.AddRange(items);
        items.Clear();
        consumedLR = consumedUD = false;
        modalActive = modalThisFrame;
        modalThisFrame = false;
        // A pending request replaces focus here. If a message box has just closed, the next line
        // overrides it with the focus saved before the box opened.
        if (pendingFocus != null) { focus = pendingFocus; pendingFocus = null; }
        if (!modalActive && preModalFocus != null && !modalThisFrame) { focus = preModalFocus; preModalFocus = null; }
        // Help comes from last frame's item that has the focused id, because nothing has
        // registered yet this frame.
        Help = prevItems.FirstOrDefault(i => i.Id == focus)?.Help ?? "";
        if (In.Wheel != 0)
        {
            foreach (var sc in scrolls.Values)
                if (sc.View.Contains(In.MouseX, In.MouseY))
                    sc.Target = System.Math.Clamp(sc.Target - In.Wheel * 40, 0, System.Math.Max(0, sc.Content - sc.View.H));
        }
    }

    public void EndFrame()
    {
        // While a modal is active, only items registered inside it can take focus. If the focused
        // id did not register this frame, focus falls to the first candidate.
        var cand = items.Where(i => !modalActive || i.Modal).ToList();
        if (cand.Count > 0 && !cand.Any(i => i.Id == focus)) focus = cand[0].Id;
        var cur = cand.FirstOrDefault(i => i.Id == focus);
        if (cur != null)
        {
            int dir = -1;
            // Directions are coded 0 right, 1 left, 2 down and 3 up. Vertical input is tested
            // first, so only one move happens per frame, and a widget that claimed the axis blocks
            // it here.
            if (!consumedUD && In.Pressed(Act.Down)) dir = 2;
            else if (!consumedUD && In.Pressed(Act.Up)) dir = 3;
            else if (!consumedLR && In.Pressed(Act.Right)) dir = 0;
            else if (!consumedLR && In.Pressed(Act.Left)) dir = 1;
            if (dir >= 0)
            {
                var next = Nearest(cand, cur, dir);
                if (next != null) SetFocus(next.Id, true);
            }
        }
        // Offset covers 35% of the remaining gap each frame. From 0 toward 100 it reads 35, then
        // 57.75, then about 72.5.
        foreach (var sc in scrolls.Values) sc.Offset += (sc.Target - sc.Offset) * 0.35f;
        // Input is closed out last, after all widgets and navigation have read this frame's
        // presses.
        In.EndFrame();
    }

    /// <summary>
    /// Picks the closest item that lies in direction dir from the current one, scoring along-axis
    /// distance plus a weighted cross-axis distance between centers. Horizontal moves weight the
    /// cross offset by 2 and vertical moves by 0.6. For example, moving down from center (100,100),
    /// an item at (100,160) scores 60. One at (200,140) scores 40 + 100 × 0.6 = 100, so the first
    /// wins. Returns null when nothing qualifies.
    /// </summary>
    private Item Nearest(System.Collections.Generic.List<Item> pool, Item from, int dir)
    {
        var a = Screen(from);
        Item best = null;
        float bestScore = float.MaxValue;
        foreach (var it in pool)
        {
            if (it == from) continue;
            var b = Screen(it);
            float dx = b.CX - a.CX, dy = b.CY - a.CY;
            bool inDir;
            switch (dir)
            {
                // Horizontal moves accept items past the edge with 4 px of overlap, or items whose
                // center is more than half the current width away. Vertical moves use only the
                // edge test.
                case 0: inDir = b.X >= a.Right - 4 || dx > a.W / 2; break;
                case 1: inDir = b.Right <= a.X + 4 || dx < -a.W / 2; break;
                case 2: inDir = b.Y >= a.Bottom - 4; break;
                default: inDir = b.Bottom <= a.Y + 4; break;
            }
            if (!inDir) continue;
            float along = dir < 2 ? System.Math.Abs(dx) : System.Math.Abs(dy);
            float across = dir < 2 ? System.Math.Abs(dy) : System.Math.Abs(dx);
            float sc = along + across * (dir < 2 ? 2f : .6f);
            if (sc < bestScore) { bestScore = sc; best = it; }
        }
        return best;
    }

    private Rect Screen(Item i) => i.R;

    private void SetFocus(string id, bool sound)
    {
        // Re-focusing the same id does nothing, so the move hook does not fire twice.
        if (focus == id) return;
        focus = id;
        if (sound) OnMove?.Invoke();
        var it = items.FirstOrDefault(i => i.Id == id);
        if (it?.Scroll != null && scrolls.TryGetValue(it.Scroll, out var sc))
        {
            // Item rects are drawn already shifted by the scroll offset. Adding Offset back and
            // subtracting View.Y turns them into content coordinates, and the target then moves
            // just enough to show the item with an 8 px margin.
            float top = it.R.Y + sc.Offset - sc.View.Y, bot = it.R.Bottom + sc.Offset - sc.View.Y;
            if (top < sc.Target) sc.Target = System.Math.Max(0, top - 8);
            else if (bot > sc.Target + sc.View.H) sc.Target = System.Math.Min(System.Math.Max(0, sc.Content - sc.View.H), bot - sc.View.H + 8);
        }
    }

    // --- registration and activation --------------------------------------

    private bool Interactive => !modalActive || inModal;

    /// <summary>
    /// Every widget registers here, even when input is blocked, so navigation and help can see it.
    /// Returns true only on a click or an Ok press that Activate accepts. Passing okActivates =
    /// false leaves Ok handling to the widget.
    /// </summary>
    private bool Reg(string id, Rect r, string help, bool okActivates = true)
    {
        items.Add(new Item(id, r, help, inModal, curScroll));
        if (!Interactive) return false;
        // Hover also requires the mouse to be inside the active clip, so rows scrolled out of a
        // view cannot be clicked through.
        bool inClip = Gfx.CurrentClip?.Contains(In.MouseX, In.MouseY) ?? true;
        bool hover = r.Contains(In.MouseX, In.MouseY) && inClip;
        if (hover && In.MouseMoved) SetFocus(id, false);
        if (hover && In.Click)
        {
            // Clearing the click stops any later widget in the same frame from also reacting to
            // it.
            In.Click = false;
            SetFocus(id, false);
            return Activate();
        }
        if (focus == id && okActivates && In.Pressed(Act.Ok))
        {
            In.Consume(Act.Ok);
            return Activate();
        }
        return false;
    }

    private bool Activate()
    {
        // While SetDisabled(true) is in effect, activation is refused and the shake and error hook
        // fire instead.
        if (disabled) { Error(); return false; }
        return true;
    }

    public void Error()
    {
        shakeUntil = Now + 0.25;
        OnError?.Invoke();
    }

    private bool IsFocused(string id) => focus == id && Interactive;

    /// <summary>
    /// Only the focused widget shakes, 4 px each way, for 0.25 s after Error.
    /// </summary>
    private int ShakeX(string id) => IsFocused(id) && Now < shakeUntil ? (int)(System.Math.Sin(Now * 90) * 4) : 0;

    public bool Back()
    {
        // Back is ignored while a modal is up unless the call comes from inside it. Otherwise the
        // press is consumed so it acts once.
        if (!In.Pressed(Act.Back) || modalActive && !inModal) return false;
        In.Consume(Act.Back);
        OnBack?.Invoke();
        return true;
    }

    // --- text --------------------------------------------------------------

    public void Label(string text, float x, float y, int size, Color c, Align a = Align.Left, float boxW = 0, bool outline = true,
        bool bold = false, bool shadow = false)
    {
        float w = F.Measure(text, size);
        // With a box width given, text wider than the box by more than 1 px is reported to
        // App.ReportOverflow.
        if (boxW > 0 && w > boxW + 1 && !string.IsNullOrEmpty(text)) App.ReportOverflow(text, w, boxW);
        float lx;
        switch (a)
        {
            // With boxW left at 0, Center centers the text on x and Right ends it at x.
            case Align.Center: lx = x + (boxW - w) / 2; break;
            case Align.Right: lx = x + boxW - w; break;
            default: lx = x; break;
        }
        // A drop shadow sets text apart from busy art; bold is the same text drawn again a pixel
        // to the right.
        if (shadow) F.Draw(text, lx + 1, y + 1, size, Color.Black.WithAlpha(0.8f));
        if (outline && T.Real)
        {
            // The outline is 2 px for sizes of 30 and up, otherwise 1 px. Outlines are drawn only
            // when T.Real is set.
            F.DrawOutlined(text, lx, y, size, c, Color.Black.WithAlpha(0.9f), size >= 30 ? 2 : 1);
        }
        else F.Draw(text, lx, y, size, c);
        if (bold) F.Draw(text, lx + 1, y, size, c);
    }

    /// <summary>
    /// Draws wrapped lines at line height + 4 and returns the height used, which matches what
    /// TextHeight predicts.
    /// </summary>
    public float TextBlock(Rect r, string text, int size, Color c, Align a = Align.Left)
    {
        float lh = F.LineHeight(size) + 4;
        float y = r.Y;
        foreach (var line in F.Wrap(text, size, r.W))
        {
            Label(line, r.X, y, size, c, a, r.W);
            y += lh;
        }
        return y - r.Y;
    }

    /// <summary>
    /// Lets callers size a box before drawing text into it, using the same wrap and line spacing as
    /// TextBlock.
    /// </summary>
    public float TextHeight(string text, int size, float width) => F.Wrap(text, size, width).Count * (F.LineHeight(size) + 4);

    public void Section(Rect row, string title)
    {
        if (T.Star != null) Gfx.Image(T.Star, new Rect(row.X, row.Y + row.H / 2 - 9, 18, 18));
        else Gfx.Fill(new Rect(row.X + 4, row.Y + row.H / 2 - 4, 8, 8), Pal.Pink);
        Label(title, row.X + 26, row.Y + (row.H - F.LineHeight(S)) / 2f, S, Pal.PinkLight);
    }

    /// <summary>
    /// Only the focused row gets the tint and the bobbing marker, drawn as an image when
    /// T.BoneSmall exists and otherwise as a filled bar.
    /// </summary>
    private void RowBack(string id, Rect row)
    {
        if (!IsFocused(id)) return;
        Gfx.Fill(row, Pal.Pink.WithAlpha(0.16f));
        float wob = (float)System.Math.Sin(Now * 6) * 2;
        var bone = new Rect(row.X - 2 + wob, row.Y + row.H / 2 - 9, 22, 18);
        if (T.BoneSmall != null) { Gfx.Image(T.BoneSmall, bone); return; }
        Gfx.Fill(new Rect(bone.X + 4, bone.Y + 6, 14, 6), Pal.BoneCream);
    }

    /// <summary>
    /// The disabled color wins over the focus color.
    /// </summary>
    private Color LabelColor(string id) => disabled ? Pal.TextDim : IsFocused(id) ? Pal.Pink : Pal.Text;

    private float TextY(Rect r, int size) => r.Y + (r.H - F.LineHeight(size)) / 2f;

    // --- widgets -------------------------------------------------------------

    public bool Button(string id, Rect r, string text, string help = "", Align a = Align.Center)
    {
        bool hit = Reg(id, r, help);
        bool f = IsFocused(id);
        Gfx.Fill(r, (f ? Pal.Pink : Pal.Band).WithAlpha(f ? 0.95f : 0.9f));
        Gfx.Frame(r, 2, f ? Color.White : Pal.Floor2);
        Label(text, r.X + 10 + ShakeX(id), TextY(r, S), S, disabled ? Pal.TextDim : Color.White, a, r.W - 20);
        if (hit) OnOk?.Invoke();
        return hit;
    }

    public bool RoundButton(string id, Rect r, Tex icon, Color fallback, string glyph, string caption = null, string help = "")
    {
        bool hit = Reg(id, r, help);
        bool f = IsFocused(id);
        T.RoundButton(icon, r.Offset(ShakeX(id), f ? (float)System.Math.Sin(Now * 5) * 2 : 0), f, fallback, glyph);
        if (caption != null) Label(caption, r.X - 40, r.Bottom + 2, S, f ? Pal.Pink : Pal.Text, Align.Center, r.W + 80);
        if (hit) OnOk?.Invoke();
        return hit;
    }

    /// <summary>
    /// Flips v on a click, an Ok press, or Left/Right while focused, and returns true only when it
    /// flipped. Left/Right are claimed so EndFrame does not also move focus sideways.
    /// </summary>
    public bool Toggle(string id, Rect row, string label, ref bool v, string help = "", string on = "on", string off = "off")
    {
        bool hit = Reg(id, row, help);
        RowBack(id, row);
        Label(label, row.X + 28 + ShakeX(id), TextY(row, S), S, LabelColor(id));
        float x = row.X + row.W * 0.55f;
        var bone = new Rect(x, row.Y + row.H / 2 - 10, 26, 20);
        if (T.BoneSmall != null) Gfx.Image(T.BoneSmall, bone, null, v ? Color.White : new Color(0.25f, 0.25f, 0.4f, 1f));
        else Gfx.Fill(bone.Inset(4), v ? Pal.BoneCream : Pal.BoneNavy);
        Label(v ? on : off, x + 36, TextY(row, S), S, v ? Pal.Ok : Pal.TextDim);
        if (IsFocused(id) && Interactive && (In.Pressed(Act.Left) || In.Pressed(Act.Right)))
        {
            consumedLR = true;
            hit = true;
        }
        // A click or Ok while disabled was already refused by Reg. A Left/Right press while
        // disabled sets hit, but this check stops the flip.
        if (hit && !disabled)
        {
            v = !v;
            OnToggle?.Invoke();
        }
        return hit && !disabled;
    }

    /// <summary>
    /// Cycles idx through opts with Left/Right, Ok or a click, wrapping at both ends, and returns
    /// true when it changed. Registers with okActivates = false because Ok here steps forward
    /// instead of activating.
    /// </summary>
    public bool Selector(string id, Rect row, string label, System.Collections.Generic.IList<string> opts, ref int idx, string help = "")
    {
        // An empty list is replaced with a single placeholder so idx stays at 0 and the value can
        // still be drawn.
        if (opts.Count == 0) opts = new[] { "-" };
        idx = System.Math.Clamp(idx, 0, opts.Count - 1);
        bool clicked = Reg(id, row, help, false);
        RowBack(id, row);
        bool f = IsFocused(id);
        Label(label, row.X + 28 + ShakeX(id), TextY(row, S), S, LabelColor(id));
        float x = row.X + row.W * 0.55f;
        float w = row.W * 0.45f - 10;
        string value = opts[idx];
        float bob = f ? (float)System.Math.Abs(System.Math.Sin(Now * 5)) * 3 : 0;
        Chevron(x + 6 - bob, row.CY, -1, f ? Pal.Pink : Pal.TextDim);
        Chevron(x + w - 6 + bob, row.CY, 1, f ? Pal.Pink : Pal.TextDim);
        Label(value, x + 16, TextY(row, S), S, disabled ? Pal.TextDim : Color.White, Align.Center, w - 32);
        int step = 0;
        if (f && (In.Pressed(Act.Left) || In.Pressed(Act.Right)))
        {
            consumedLR = true;
            step = In.Pressed(Act.Left) ? -1 : 1;
        }
        if (f && In.Pressed(Act.Ok))
        {
            In.Consume(Act.Ok);
            step = 1;
        }
        // A click left of the value area's midpoint steps back, and that includes clicks on the
        // label. A click right of it steps forward.
        if (clicked) step = In.MouseX < x + w / 2 ? -1 : 1;
        if (step == 0) return false;
        if (disabled) { Error(); return false; }
        // Adding the count keeps the sum positive before the modulo. With 3 options, idx 0 and
        // step -1 give (0 - 1 + 3) % 3 = 2.
        idx = (idx + step + opts.Count) % opts.Count;
        OnToggle?.Invoke();
        return true;
    }

    private void Chevron(float x, float cy, int dir, Color c)
    {
        Gfx.Line(x - dir * 4, cy - 7, x + dir * 4, cy, 3, c);
        Gfx.Line(x + dir * 4, cy, x - dir * 4, cy + 7, 3, c);
    }

    /// <summary>
    /// Shows v on a 10-segment bar at a 24 px pitch. Left/Right change v by step. A click, or a
    /// drag while focused, sets v from the mouse, snapped to multiples of step above lo. Returns
    /// true only when v actually changed.
    /// </summary>
    public bool Slider(string id, Rect row, string label, ref float v, float lo, float hi, float step, string help = "", string valueText = null)
    {
        bool clicked = Reg(id, row, help, false);
        RowBack(id, row);
        bool f = IsFocused(id);
        Label(label, row.X + 28 + ShakeX(id), TextY(row, S), S, LabelColor(id));
        float x = row.X + row.W * 0.55f;
        int n = 10;
        // The divisor has a floor so that lo == hi cannot divide by zero. With v = 0.5 in [0, 1],
        // frac is 0.5, so 5 segments light and the label reads 50%.
        float frac = (v - lo) / System.Math.Max(1e-6f, hi - lo);
        int lit = (int)System.Math.Round(frac * n);
        for (int k = 0; k < n; k++)
        {
            var bone = new Rect(x + k * 24, row.Y + row.H / 2 - 9, 22, 18);
            bool on = k < lit;
            if (T.BoneSmall != null) Gfx.Image(T.BoneSmall, bone, null, on ? Color.White : new Color(0.22f, 0.22f, 0.38f, 0.9f));
            else Gfx.Fill(bone.Inset(3, 5), on ? Pal.BoneCream : Pal.BoneNavy);
        }
        Label(valueText ?? $"{(int)System.Math.Round(frac * 100)}%", x + n * 24 + 8, TextY(row, S), S, Pal.TextSoft);
        float old = v;
        if (f && (In.Pressed(Act.Left) || In.Pressed(Act.Right)))
        {
            consumedLR = true;
            v = System.Math.Clamp(v + (In.Pressed(Act.Left) ? -step : step), lo, hi);
        }
        // A click or a drag sets the value only over the bar, with 4 px of slack on each side; a
        // click on the label just takes focus.
        if ((clicked || In.MouseDown && f) && new Rect(x - 4, row.Y, n * 24 + 8, row.H).Contains(In.MouseX, In.MouseY))
        {
            // t is the mouse position across the 240 px bar. With lo 0, hi 1 and step 0.1, a mouse
            // at x + 90 gives t 0.375, then 3.75 steps, rounded to 4, so v becomes 0.4.
            float t = System.Math.Clamp((In.MouseX - x) / (n * 24), 0f, 1f);
            v = lo + (float)System.Math.Round(t * (hi - lo) / step) * step;
        }
        if (System.Math.Abs(v - old) <= 1e-6) return false;
        if (disabled)
        {
            // When disabled, any change from keys or mouse is undone and the error shake plays
            // instead.
            v = old;
            Error();
            return false;
        }
        OnToggle?.Invoke();
        return true;
    }

    public bool Action(string id, Rect row, string label, string value, string help = "", Color? valueColor = null, float valueAt = 0.55f)
    {
        bool hit = Reg(id, row, help);
        RowBack(id, row);
        if (!string.IsNullOrEmpty(label))
            Label(label, row.X + 28 + ShakeX(id), TextY(row, S), S, LabelColor(id));
        if (!string.IsNullOrEmpty(value))
        {
            // valueAt is a fraction of the row width. A value of 0 or less puts the value at the
            // label indent. The clip keeps long values inside the row, 4 px short of its right
            // edge.
            float x = row.X + (valueAt <= 0 ? 28 : row.W * valueAt);
            Gfx.PushClip(new Rect(x, row.Y, row.Right - x - 4, row.H));
            Label(value, x, TextY(row, S), S, valueColor ?? Pal.TextSoft);
            Gfx.PopClip();
        }
        if (hit) OnOk?.Invoke();
        return hit;
    }

    /// <summary>
    /// Tabs are sized to their text plus 24 px and handle clicks themselves without registering, so
    /// they never take focus. TabPrev/TabNext cycle idx with wrap-around unless a modal is active.
    /// Returns true when idx changed.
    /// </summary>
    public bool TabBar(string id, Rect r, System.Collections.Generic.IList<string> tabs, ref int idx)
    {
        bool changed = false;
        float x = r.X;
        for (int k = 0; k < tabs.Count; k++)
        {
            float w = F.Measure(tabs[k], S) + 24;
            var tab = new Rect(x, r.Y, w, r.H);
            bool hover = Interactive && tab.Contains(In.MouseX, In.MouseY);
            if (hover && In.Click)
            {
                In.Click = false;
                if (idx != k)
                {
                    idx = k;
                    changed = true;
                    OnMove?.Invoke();
                }
            }
            bool sel = k == idx;
            if (sel) Gfx.Fill(new Rect(tab.X + 6, tab.Bottom - 4, tab.W - 12, 3), Pal.Pink);
            Label(tabs[k], tab.X, TextY(tab, S), S, sel ? Pal.Pink : hover ? Pal.PinkLight : Pal.Text, Align.Center, tab.W);
            x += w;
        }
        if (Interactive && !modalActive)
        {
            if (In.Pressed(Act.TabPrev))
            {
                idx = (idx - 1 + tabs.Count) % tabs.Count;
                changed = true;
                OnMove?.Invoke();
            }
            if (In.Pressed(Act.TabNext))
            {
                idx = (idx + 1) % tabs.Count;
                changed = true;
                OnMove?.Invoke();
            }
        }
        return changed;
    }

    public bool List(string id, Rect r, System.Collections.Generic.IList<string> list, ref int sel, string help = "", int rowH = 26)
    {
        // The click and mouse Y are captured before Reg, because Reg clears In.Click on a hit.
        bool clicked = Interactive && r.Contains(In.MouseX, In.MouseY) && In.Click
                       && (Gfx.CurrentClip?.Contains(In.MouseX, In.MouseY) ?? true);
        float my = In.MouseY;
        bool hit = Reg(id, r, help);
        bool f = IsFocused(id);
        Gfx.Fill(r, Color.Black.WithAlpha(0.35f));
        Gfx.Frame(r, 2, f ? Pal.Pink : Pal.Floor3);
        // The list keeps its scroll state under its own id. Its content height is rows × rowH, so
        // wheel input and the easing in EndFrame apply to it without BeginScroll.
        if (!scrolls.TryGetValue(id, out var sc)) scrolls[id] = sc = new Scroll { Id = id };
        sc.View = r;
        sc.Content = list.Count * rowH;
        sel = list.Count == 0 ? 0 : System.Math.Clamp(sel, 0, list.Count - 1);
        if (f && list.Count > 0)
        {
            // Up/Down move the selection and claim the axis. At the first or last row the press is
            // left unclaimed, so EndFrame can move focus out of the list.
            if (In.Pressed(Act.Down) && sel < list.Count - 1)
            {
                sel = sel + 1;
                consumedUD = true;
                OnMove?.Invoke();
            }
            else if (In.Pressed(Act.Up) && sel > 0)
            {
                sel = sel - 1;
                consumedUD = true;
                OnMove?.Invoke();
            }
            // Keeps the selected row in view by moving the target just far enough.
            float top = sel * rowH, bot = top + rowH;
            if (top < sc.Target) sc.Target = top;
            if (bot > sc.Target + r.H) sc.Target = bot - r.H;
        }
        if (clicked)
        {
            // Converts the click to a row index in content space. With r.Y 100, Offset 52, rowH 26
            // and a click at Y 140, (40 + 52) / 26 gives row 3. Clicks below the last row do not
            // count as activation.
            int k = (int)((my - r.Y + sc.Offset) / rowH);
            if (k >= 0 && k < list.Count) sel = k;
            else hit = false;
        }
        Gfx.PushClip(r.Inset(2));
        for (int k = 0; k < list.Count; k++)
        {
            float y = r.Y + k * rowH - sc.Offset;
            // Rows entirely outside the view are skipped, and the clip trims rows that are partly
            // visible.
            if (y + rowH < r.Y || y > r.Bottom) continue;
            if (k == sel)
                Gfx.Fill(new Rect(r.X + 2, y, r.W - 4, rowH), (f ? Pal.Pink : Pal.Floor3).WithAlpha(f ? 0.5f : 0.6f));
            Label(list[k], r.X + 8, y + (rowH - F.LineHeight(S)) / 2f, S, Color.White);
        }
        Gfx.PopClip();
        if (hit) OnOk?.Invoke();
        // An empty list never reports activation.
        return hit && list.Count > 0;
    }

    /// <summary>
    /// Lets a caller stop EndFrame from moving focus with arrows this frame.
    /// </summary>
    public void ConsumeNav() => consumedLR = consumedUD = true;

    /// <summary>
    /// A focus-only region for custom content. Clicks and hover still focus it, and Ok does not
    /// activate it.
    /// </summary>
    public bool Area(string id, Rect r, string help = "")
    {
        Reg(id, r, help, false);
        return IsFocused(id);
    }

    // --- scrolling -------------------------------------------------------------

    public float BeginScroll(string id, Rect view)
    {
        if (!scrolls.TryGetValue(id, out var sc)) scrolls[id] = sc = new Scroll { Id = id };
        sc.View = view;
        curScroll = id;
        Gfx.PushClip(view);
        return sc.Offset;
    }

    /// <summary>
    /// Must follow BeginScroll. It records the content height and clamps the target to the new
    /// range.
    /// </summary>
    public void EndScroll(float contentHeight)
    {
        var sc = scrolls[curScroll];
        sc.Content = contentHeight;
        sc.Target = System.Math.Clamp(sc.Target, 0, System.Math.Max(0, contentHeight - sc.View.H));
        Gfx.PopClip();
        if (contentHeight > sc.View.H + 1)
        {
            // Thumb height is proportional to the visible share. With view 300 and content 900 the
            // thumb is 100 px, and at offset 300 of a possible 600 it sits 100 px down.
            float thumb = sc.View.H * sc.View.H / contentHeight;
            float y = sc.View.Y + (sc.View.H - thumb) * (sc.Offset / System.Math.Max(1, contentHeight - sc.View.H));
            Gfx.Fill(new Rect(sc.View.Right - 4, y, 3, thumb), Pal.Floor1.WithAlpha(0.7f));
        }
        curScroll = null;
    }

    /// <summary>
    /// Reads a region's offset without opening it, returning 0 for an id not seen yet.
    /// </summary>
    public float BeginScrollOffset(string id) => scrolls.TryGetValue(id, out var sc) ? sc.Offset : 0;

    public void ResetScroll(string id)
    {
        // Sets both values, so the region jumps to the top instead of easing there.
        if (scrolls.TryGetValue(id, out var sc)) sc.Offset = sc.Target = 0;
    }

    // --- feedback ----------------------------------------------------------------

    public void Progress(Rect r, float frac, string caption)
    {
        frac = System.Math.Clamp(frac, 0f, 1f);
        Gfx.Fill(r, Color.Black.WithAlpha(0.5f));
        Gfx.Fill(new Rect(r.X + 2, r.Y + 2, (r.W - 4) * frac, r.H - 4), Pal.Ok);
        Gfx.Frame(r, 2, Color.Hex(0xA9A9B8));
        // The animation frame cycles through 8 to 14 at 12 frames per second, and the figure is
        // placed above the bar at the fill edge.
        int frame = 8 + (int)(Now * 12) % 7;
        T.Tuffy(frame, r.X + (r.W - 4) * frac - 40, r.Y - 62, 0.5f, false);
        if (!string.IsNullOrEmpty(caption)) Label(caption, r.X, r.Bottom + 6, S, Pal.TextSoft, Align.Right, r.W);
    }

    /// <summary>
    /// Must be called every frame while it returns -1. When a button is chosen it returns that
    /// index, and Back returns the last index. On the first frame it saves the current focus and
    /// queues focus on the first button. The modal takes effect from the next frame, and the saved
    /// focus returns after a frame without a modal.
    /// </summary>
    public int MessageBox(string id, string title, string text, System.Collections.Generic.IList<string> buttons, Color? titleColor = null)
    {
        if (!modalActive)
        {
            if (preModalFocus == null) preModalFocus = focus;
            pendingFocus = id + ".b0";
        }
        modalThisFrame = true;
        // inModal makes the buttons interactive during a modal and tags them as modal items for
        // navigation.
        inModal = true;
        Gfx.Fill(new Rect(0, 0, Gfx.CanvasW, Gfx.CanvasH), Color.Black.WithAlpha(0.55f));
        float w = 620;
        float th = TextHeight(text, S, w - 48);
        float h = 70 + th + 70;
        var box = new Rect((Gfx.CanvasW - w) / 2, System.Math.Max(20, (Gfx.CanvasH - h) / 2), w, h);
        T.Panel(box, 0.97f);
        Label(title, box.X + 24, box.Y + 18, S, titleColor ?? Pal.PinkLight);
        TextBlock(new Rect(box.X + 24, box.Y + 50, w - 48, th), text, S, Color.White);
        int result = -1;
        // Buttons are at most 180 px wide and right-aligned with 12 px gaps. With two buttons,
        // (620 - 48 - 12) / 2 = 280 is capped to 180.
        float bw = System.Math.Min(180, (w - 48 - (buttons.Count - 1) * 12) / buttons.Count);
        float bx = box.Right - 24 - buttons.Count * bw - (buttons.Count - 1) * 12;
        for (int k = 0; k < buttons.Count; k++)
            if (Button(id + ".b" + k, new Rect(bx + k * (bw + 12), box.Bottom - 54, bw, 38), buttons[k]))
                result = k;
        if (result < 0 && In.Pressed(Act.Back))
        {
            In.Consume(Act.Back);
            OnBack?.Invoke();
            result = buttons.Count - 1;
        }
        inModal = false;
        // A chosen result stops the modal from carrying into the next frame, so focus is restored
        // then.
        if (result >= 0) modalThisFrame = false;
        return result;
    }

    // --- button prompts -------------------------------------------------------------

    public void Prompts(float x, float y, System.Collections.Generic.IList<(Act, string)> list)
    {
        // Lays out glyph-and-text pairs left to right, with 6 px after each glyph and 18 px after
        // each label.
        foreach (var (act, text) in list)
        {
            x += Glyph(act, x, y) + 6;
            Label(text, x, y + (22 - F.LineHeight(S)) / 2f, S, Pal.TextSoft);
            x += F.Measure(text, S) + 18;
        }
    }

    /// <summary>
    /// Draws the prompt for one action in the style of the current input device and returns the
    /// width it used. The keyboard style draws key caps. Shoulder and start actions draw a named
    /// pill. One pad type draws shapes on a disc, and the rest draw a letter on a disc.
    /// </summary>
    private float Glyph(Act a, float x, float y)
    {
        var dev = In.GlyphDevice;
        if (dev == Device.Keyboard)
        {
            string key;
            switch (a)
            {
                case Act.Ok: key = "Enter"; break;
                case Act.Back: key = "Esc"; break;
                case Act.TabPrev: key = "Q"; break;
                case Act.TabNext: key = "E"; break;
                case Act.Play: key = "F5"; break;
                case Act.Defaults: key = "Del"; break;
                case Act.Context: key = "T"; break;
                default: key = "?"; break;
            }
            float kw = F.Measure(key, S) + 12;
            Gfx.Fill(new Rect(x, y, kw, 22), Color.White.WithAlpha(0.9f));
            F.Draw(key, x + 6, y + (22 - F.LineHeight(S)) / 2f, S, Pal.Band);
            return kw;
        }

        float cx = x + 11, cy = y + 11;
        if (a is Act.TabPrev or Act.TabNext or Act.Play)
        {
            string name;
            switch (a)
            {
                case Act.TabPrev: name = dev == Device.PlayStation ? "L1" : "LB"; break;
                case Act.TabNext: name = dev == Device.PlayStation ? "R1" : "RB"; break;
                default: name = dev == Device.Nintendo ? "+" : dev == Device.PlayStation ? "OPT" : "Start"; break;
            }
            float nw = F.Measure(name, S) + 12;
            Gfx.Fill(new Rect(x, y + 1, nw, 20), Color.Hex(0x3A3A48));
            F.Draw(name, x + 6, y + (22 - F.LineHeight(S)) / 2f, S, Color.White);
            return nw;
        }

        Gfx.Disc(cx, cy, 11, Color.Hex(0x2A2A35));
        if (dev == Device.PlayStation)
        {
            Color col;
            switch (a)
            {
                case Act.Ok: col = Color.Hex(0x7FA8FF); break;
                case Act.Back: col = Color.Hex(0xFF6B6B); break;
                case Act.Defaults: col = Color.Hex(0x3FD3A4); break;
                default: col = Color.Hex(0xE58AE5); break;
            }
            switch (a)
            {
                case Act.Ok:
                    Gfx.Line(cx - 5, cy - 5, cx + 5, cy + 5, 2.5f, col);
                    Gfx.Line(cx + 5, cy - 5, cx - 5, cy + 5, 2.5f, col);
                    break;
                case Act.Back:
                    Gfx.Disc(cx, cy, 6, col);
                    Gfx.Disc(cx, cy, 3.5f, Color.Hex(0x2A2A35));
                    break;
                case Act.Defaults:
                    Gfx.Line(cx, cy - 6, cx - 6, cy + 5, 2.5f, col);
                    Gfx.Line(cx, cy - 6, cx + 6, cy + 5, 2.5f, col);
                    Gfx.Line(cx - 6, cy + 5, cx + 6, cy + 5, 2.5f, col);
                    break;
                default:
                    Gfx.Frame(new Rect(cx - 5, cy - 5, 10, 10), 2.5f, col);
                    break;
            }
            return 22;
        }

        bool nin = dev == Device.Nintendo;
        string letter;
        switch (a)
        {
            // The Nintendo device swaps the letters used by the other pads and draws them in
            // white.
            case Act.Ok: letter = nin ? "B" : "A"; break;
            case Act.Back: letter = nin ? "A" : "B"; break;
            case Act.Defaults: letter = nin ? "X" : "Y"; break;
            case Act.Context: letter = nin ? "Y" : "X"; break;
            default: letter = "?"; break;
        }
        Color tint;
        if (nin) tint = Color.White;
        else
        {
            switch (a)
            {
                case Act.Ok: tint = Color.Hex(0x5BD45B); break;
                case Act.Back: tint = Color.Hex(0xFF5B5B); break;
                case Act.Defaults: tint = Color.Hex(0xF5D33C); break;
                default: tint = Color.Hex(0x5B9BFF); break;
            }
        }
        F.Draw(letter, cx - F.Measure(letter, S) / 2, cy - F.LineHeight(S) / 2f, S, tint);
        return 22;
    }

    /// <summary>
    /// Modal records whether the item was registered inside a message box. Scroll names the region
    /// it was registered in, or is null.
    /// </summary>
    private sealed record Item(string Id, Rect R, string Help, bool Modal, string Scroll);

    /// <summary>
    /// Offset is the drawn scroll position, and it eases toward Target. Content is the full content
    /// height, and View is the visible rect.
    /// </summary>
    private sealed class Scroll
    {
        public string Id;
        public float Offset;
        public float Target;
        public float Content;
        public Rect View;
    }
}
