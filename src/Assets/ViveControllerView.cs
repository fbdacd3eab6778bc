/*
 * Draws a Vive hand controller from Bezier outlines given in SVG units and turns pointer input on
 * it into button bits and trackpad positions. Transparent child elements act as hit areas for the
 * trackpad, grips, trigger, menu and system buttons. Their pointer handlers capture the pointer
 * and call SetDown, which keeps the localDown mask, raises ButtonChanged and lights a feature as
 * soon as it is pressed. Refresh merges localDown with an outside mask to set or clear each lit
 * state, and Draw reads those flags plus the hover flags to pick colours. UserRight swaps the
 * trigger shape and rebuilds its hit area.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// Draws the Vive hand controller. The parts overlap in the drawing, but hit testing is per part: each feature
// takes its own input through its own hit area.
[UxmlElement]
public sealed partial class ViveControllerView : VisualElement
{
    /// <summary>
    /// Converts SVG units to style pixels: the element is 358 × 0.555 = 198.69 px wide and 650 ×
    /// 0.555 = 360.75 px high, and Place and WireTrackpad use the same factor for hit areas.
    /// </summary>
    public const float Scale = 0.555f;

    /// <summary>
    /// Fill priority is down, then hover, then plain; FillFor applies it to the trigger, pad and
    /// grips.
    /// </summary>
    static readonly Color LineColor = new Color32(55, 65, 81, 255);
    static readonly Color PartFill = new Color32(255, 255, 255, 255);
    static readonly Color PartHoverFill = new Color32(219, 234, 254, 255);
    static readonly Color PartDownFill = new Color32(147, 197, 253, 255);

    // The touchpad's centre and radius in SVG units
    static readonly Vector2 PadCenter = new Vector2(178, 288.5f);
    /// <summary>
    /// In rendered pixels this is 52 × 0.555 = 28.86, the radius WireTrackpad uses to normalise
    /// touches.
    /// </summary>
    const float PadRadius = 52f;
    /// <summary>
    /// Used without multiplying by the draw scale, so the touch dot stays 2.5 px at any element
    /// size.
    /// </summary>
    const float PadDotRadius = 2.5f;

    // The menu and system buttons sit on the controller's vertical axis
    const float AxisX = 178f;
    /// <summary>
    /// Menu and system hit boxes are 48-unit squares centred on these points, so the menu box spans
    /// 154..202 in x and 163..211 in y.
    /// </summary>
    const float ButtonDiameter = 48f;
    const float MenuY = 187f;
    const float SystemY = 390f;

    // The button icons
    static readonly Color IconColor = new Color32(55, 65, 81, 255);
    const float IconLineWidth = 1.3f;

    // The grips, each drawn as a thick line between two points
    static readonly Vector2[] Grips =
    {
        new Vector2(111.7f, 345), new Vector2(116.7f, 435), // left grip
        new Vector2(245.2f, 345), new Vector2(240.4f, 435), // right grip
    };
    /// <summary>
    /// Left grip hit area: x from min(111.7, 116.7) − 6 = 105.7, width 5 + 12 = 17; y from 345 − 6
    /// = 339, height 90 + 12 = 102.
    /// </summary>
    const float GripWidth = 12f; // the drawn grip width; the hit area pads 6 px every way
    static readonly Color HoverLineColor = new Color32(51, 102, 204, 255);

    const float GridWidth = 358, GridHeight = 650; // native SVG size in pixels
    const float LineWidth = 1.4f;

    /// <summary>
    /// Bit masks shared with BridgeCore; ButtonChanged reports them and Refresh reads them.
    /// </summary>
    const uint Trigger = BridgeCore.ButtonTrigger;
    const uint System = BridgeCore.ButtonSystem;
    const uint Menu = BridgeCore.ButtonMenu;
    const uint Grip = BridgeCore.ButtonGrip;
    const uint TrackpadPress = BridgeCore.ButtonTrackpadClick;
    /// <summary>
    /// A trackpad press sets and clears click and touch together, but Refresh lights the pad from
    /// the click bit alone.
    /// </summary>
    const uint TrackpadBits = BridgeCore.ButtonTrackpadClick | BridgeCore.ButtonTrackpadTouch;

    /// <summary>
    /// Each array is a start point followed by cubic segments of six numbers, as Curve reads it;
    /// the paths are stroked open and never filled.
    /// </summary>
    static readonly float[][] Outline =
    {
        new[] { 69.1f, 145.2f, 36.8f, 118.5f, 48.6f, 141.9f, 14.6f, 158.1f },
        new[]
        {
            287.6f, 145.2f, 292.3f, 141.5f, 296.1f, 136.2f, 301.7f, 134.2f, 303.9f, 133.4f, 306.3f, 133.1f, 308.3f, 131.9f,
            309.7f, 133.1f, 311.9f, 133.1f, 313.3f, 134.4f, 328f, 148.2f, 329.3f, 150.5f, 343.1f, 158f
        },
        new[]
        {
            14.6f, 158.1f, 12.6f, 156.4f, 9f, 156.4f, 8f, 154f, 5.1f, 147.2f, 0.8f, 138.1f, 2.7f, 130.3f, 11.3f, 95f,
            46.9f, 64.8f, 74.1f, 41.4f
        },
        new[]
        {
            69.1f, 145.2f, 79.9f, 152.7f, 89.8f, 158.8f, 95f, 171.7f, 104.8f, 196.1f, 104.3f, 221.6f, 105.7f, 247.3f,
            107f, 271.5f, 108.3f, 295.7f, 109.7f, 320f, 114f, 392.3f, 118.3f, 465.2f, 122.7f, 537.3f, 123.8f, 554.6f,
            122.9f, 601.7f, 130.7f, 616f, 139.1f, 631.3f, 152.4f, 645.7f, 171.7f, 645.7f, 192.1f, 645.7f, 215.7f, 641.1f,
            224.6f, 619.7f, 234.7f, 595.5f, 233.2f, 552.3f, 234.7f, 525.3f, 238.8f, 452.6f, 243.4f, 379.4f, 247.7f, 306.7f,
            249.1f, 283.3f, 250.4f, 259.9f, 251.7f, 236.7f, 252.2f, 228f, 251.3f, 217.1f, 252.7f, 208.3f, 254.7f, 195.2f,
            256.3f, 179.3f, 263.6f, 167.7f, 270f, 157.6f, 278f, 152.3f, 287.6f, 145.2f
        },
        new[] { 282.7f, 41.4f, 301.6f, 58.2f, 316.4f, 72.2f, 332f, 92f, 346.6f, 110.6f, 368.2f, 138.1f, 343.1f, 158f },
        new[] { 14.6f, 158.1f, 47.7f, 180.5f, 37.8f, 170.5f, 69.1f, 145.2f },
        new[] { 287.6f, 145.2f, 320.5f, 170.9f, 308.2f, 180.4f, 343.1f, 158f },
    };

    /// <summary>
    /// Two nested ellipses, stroked only, drawn by Ellipse.
    /// </summary>
    static readonly Vector2 OuterRingCenter = new Vector2(178.4f, 54.9f);
    static readonly Vector2 OuterRingRadius = new Vector2(107.9f, 52.3f);
    static readonly Vector2 RingCenter = new Vector2(178.6f, 54.5f);
    static readonly Vector2 RingRadius = new Vector2(92.4f, 43.7f);

    /// <summary>
    /// A start point plus six cubic segments; BuildTrigger also boxes these points to size the
    /// trigger's hit area.
    /// </summary>
    static readonly float[] TriggerLeft =
    {
        105.2f, 232f, 102.7f, 233f, 100f, 232.5f, 97.8f, 235f, 90.7f, 243.1f, 83.3f, 253.5f, 73.9f, 259f, 70.9f, 260.7f,
        64.2f, 263.3f, 61.8f, 266f, 61.2f, 266.6f, 61.9f, 267.9f, 61.2f, 268.5f, 62.6f, 268.9f, 62.6f, 272.8f, 65.7f, 273f,
        85.2f, 274.4f, 92.4f, 268.1f, 107.7f, 280f
    };

    static readonly float[] TriggerRight =
    {
        251.7f, 232f, 254.1f, 232.9f, 257.8f, 232.5f, 259.6f, 235f, 265.6f, 243.2f, 273.4f, 253.7f, 282.4f, 259f,
        285.8f, 261f, 291.6f, 263.1f, 294.5f, 266f, 295.2f, 266.7f, 295.1f, 267.9f, 295.9f, 268.5f, 295f, 268.8f, 294f,
        272.8f, 291f, 273f, 272.6f, 274.3f, 263.3f, 268.4f, 248.7f, 280f
    };

    readonly VisualElement menu;
    readonly VisualElement system;
    VisualElement trigger;
    float[] triggerShape;
    /// <summary>
    /// Bits held by this view's own pointers; Refresh ORs in the outside mask, so a feature lit
    /// from either source stays lit.
    /// </summary>
    uint localDown;
    bool triggerHover;
    /// <summary>
    /// SetDown sets these three on press only; they go false only when Refresh runs with the bit
    /// absent from both masks.
    /// </summary>
    bool triggerDown;
    bool gripDown;
    bool padHover;
    bool padDown;
    /// <summary>
    /// Last touch offset, clamped to the unit disc; it is not reset on release, and Draw shows it
    /// only while padDown is set.
    /// </summary>
    Vector2 padPosition;
    /// <summary>
    /// Holds the grip's index into Grips (0 or 2), not its ordinal, because Draw compares it with
    /// the loop variable i.
    /// </summary>
    int gripHover = -1; // which grip the pointer is over, or none
    bool userRight; // mirrored for the right hand, so the trigger is drawn on the index-finger side

    [UxmlAttribute("user-right")]
    public bool UserRight
    {
        get => userRight;
        set
        {
            // Skips the rebuild when nothing changes, since BuildTrigger replaces the trigger
            // element.
            if (value == userRight) return;
            userRight = value;
            BuildTrigger();
            MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// Raised only when a press or release changes localDown; a trackpad event carries the combined
    /// TrackpadBits mask as its bit.
    /// </summary>
    public event Action<uint, bool> ButtonChanged;
    public event Action<Vector2> TrackpadMoved; // the touch offset, -1..1 in x and y

    public ViveControllerView()
    {
        AddToClassList("vive-controller");
        style.width = GridWidth * Scale;
        style.height = GridHeight * Scale;

        // Only the root draws the body; hit areas draw nothing, and only the menu and system parts
        // add icons.
        generateVisualContent += Draw;

        // The hit area is the circle's bounding square, 126..230 by 236.5..340.5; WireTrackpad
        // rejects presses in its corners.
        var padArea = AddHitArea(PadCenter.x - PadRadius, PadCenter.y - PadRadius, PadRadius * 2, PadRadius * 2);
        padArea.RegisterCallback<PointerEnterEvent>(_ => { padHover = true; MarkDirtyRepaint(); });
        padArea.RegisterCallback<PointerLeaveEvent>(_ => { padHover = false; MarkDirtyRepaint(); });
        WireTrackpad(padArea);

        // Grips holds point pairs, so i steps by 2 and each pass builds one grip.
        for (var i = 0; i < Grips.Length; i += 2)
        {
            // One hit area per grip
            var index = i;
            var left = Mathf.Min(Grips[i].x, Grips[i + 1].x) - 6;
            var width = Mathf.Abs(Grips[i].x - Grips[i + 1].x) + GripWidth;
            var hit = AddHitArea(left, Grips[i].y - 6, width, Grips[i + 1].y - Grips[i].y + GripWidth);
            hit.RegisterCallback<PointerEnterEvent>(_ => { gripHover = index; MarkDirtyRepaint(); });
            // Clears only if this grip is still the hovered one, so a leave that arrives after the
            // other grip's enter does not wipe that hover.
            hit.RegisterCallback<PointerLeaveEvent>(_ => { if (gripHover == index) gripHover = -1; MarkDirtyRepaint(); });
            WirePointer(hit, Grip);
        }

        // Half the diameter, so each square is centred on its axis point.
        const float pad = ButtonDiameter / 2;

        menu = AddPart("vive-menu", AxisX - pad, MenuY - pad, ButtonDiameter, ButtonDiameter);
        menu.generateVisualContent += ctx => DrawIcon(ctx, menu, MenuIcon);

        system = AddPart("vive-system", AxisX - pad, SystemY - pad, ButtonDiameter, ButtonDiameter);
        system.generateVisualContent += ctx => DrawIcon(ctx, system, SystemIcon);

        Wire(menu, Menu);
        Wire(system, System);
        // Built last so triggerShape is set before the first Draw, which reads it; children added
        // later sit above earlier siblings.
        BuildTrigger();
    }

    void BuildTrigger()
    {
        // Keeps a single trigger hit area when the hand side changes; the new one is appended as
        // the last child.
        if (trigger != null) Remove(trigger);
        triggerShape = userRight ? TriggerRight : TriggerLeft;

        // Boxes every point, control points included; a Bezier curve stays inside its control
        // points' convex hull, so the box covers the shape. Left gives x 61.2..107.7 and y
        // 232..280, a 46.5 × 48 box.
        var (left, top, right, bottom) = (float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
        for (var i = 0; i < triggerShape.Length; i += 2)
        {
            left = Mathf.Min(left, triggerShape[i]);
            right = Mathf.Max(right, triggerShape[i]);
            top = Mathf.Min(top, triggerShape[i + 1]);
            bottom = Mathf.Max(bottom, triggerShape[i + 1]);
        }

        trigger = new VisualElement();
        Place(trigger, left, top, right - left, bottom - top);
        Add(trigger);
        trigger.RegisterCallback<PointerEnterEvent>(_ => { triggerHover = true; MarkDirtyRepaint(); });
        trigger.RegisterCallback<PointerLeaveEvent>(_ => { triggerHover = false; MarkDirtyRepaint(); });
        WirePointer(trigger, Trigger);
    }

    VisualElement AddHitArea(float x, float y, float w, float h)
    {
        var hit = new VisualElement();
        Place(hit, x, y, w, h);
        Add(hit);
        return hit;
    }

    void WireTrackpad(VisualElement e)
    {
        // Converts the radius to the pixel space of the hit area's local positions.
        const float radiusPx = PadRadius * Scale; // the circle's radius in rendered pixels

        // The area is 2r square, so (r, r) is the centre; y is flipped so up is positive. Local
        // (28.86, 0) gives (0, 1), and the corner (0, 0) gives (−1, 1), which lies outside the
        // circle.
        Vector2 TouchPosition(Vector2 local) => new Vector2((local.x - radiusPx) / radiusPx, (radiusPx - local.y) / radiusPx);
        void MovePad(Vector2 local)
        {
            // While captured, the pointer can leave the circle, so the offset is clamped to length
            // 1 before it is reported.
            padPosition = Vector2.ClampMagnitude(TouchPosition(local), 1);
            TrackpadMoved?.Invoke(padPosition);
            MarkDirtyRepaint();
        }

        e.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 0 || TouchPosition(evt.localPosition).sqrMagnitude > 1) return; // only the circle takes the press
            // Capture keeps move and up events coming to this area after the pointer leaves it;
            // the position is reported before the button change.
            e.CapturePointer(evt.pointerId);
            MovePad(evt.localPosition);
            SetDown(TrackpadBits, true);
            evt.StopPropagation();
        });
        e.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (e.HasPointerCapture(evt.pointerId)) MovePad(evt.localPosition);
        });
        e.RegisterCallback<PointerUpEvent>(evt =>
        {
            // Clears the bits even without a capture; SetDown ignores a release of bits that are
            // not held.
            if (evt.button != 0) return;
            if (e.HasPointerCapture(evt.pointerId)) e.ReleasePointer(evt.pointerId);
            SetDown(TrackpadBits, false);
            evt.StopPropagation();
        });
        // Clears the bits however the capture ends, including the release above; the repeated call
        // changes nothing.
        e.RegisterCallback<PointerCaptureOutEvent>(_ => SetDown(TrackpadBits, false));
    }

    // Lights each feature while the mouse is held down on it, or while the sent state has it down
    public void Refresh(uint sent)
    {
        // Example: localDown 0 and sent holding Trigger lights the trigger; when sent drops it,
        // the next call turns it off.
        var down = localDown | sent;
        SetButtonDown(menu, (down & Menu) != 0);
        SetButtonDown(system, (down & System) != 0);

        var trigger = (down & Trigger) != 0;
        var grip = (down & Grip) != 0;
        var pad = (down & TrackpadPress) != 0;
        // Skips the repaint when none of the three drawn states changed; menu and system track
        // their state by class instead.
        if (trigger == triggerDown && grip == gripDown && pad == padDown) return;

        triggerDown = trigger;
        gripDown = grip;
        padDown = pad;
        MarkDirtyRepaint();
    }

    public void ReleaseAll()
    {
        // Each SetDown raises ButtonChanged only for a bit that was held; the lit flags wait for
        // the next Refresh.
        foreach (var bit in new[] { Menu, System, Trigger, Grip, TrackpadBits })
            SetDown(bit, false);
    }

    VisualElement AddPart(string cls, float x, float y, float w, float h)
    {
        var part = new VisualElement();
        part.AddToClassList(cls);
        part.AddToClassList("vive-part");
        Place(part, x, y, w, h);

        // Half the rendered side, 48 × 0.555 / 2 = 13.32 px, so the border radius makes the square
        // part round.
        var radius = Mathf.Min(w, h) * Scale / 2; // a full pill at any padding
        part.style.borderTopLeftRadius = part.style.borderTopRightRadius = part.style.borderBottomLeftRadius =
            part.style.borderBottomRightRadius = radius;
        Add(part);
        return part;
    }

    static void SetButtonDown(VisualElement e, bool down)
    {
        // Leaves the class and repaint alone when the state already matches.
        if (e.ClassListContains("is-down") == down) return;

        e.EnableInClassList("is-down", down);
        e.MarkDirtyRepaint();
    }

    // Three horizontal lines
    static void MenuIcon(Painter2D p, Vector2 c, float s)
    {
        for (var line = -1; line <= 1; line++)
        {
            // With the parts' 26.64 px size, the lines sit 4 px apart and are about 10.1 px long.
            var y = c.y + line * 0.15f * s;
            p.BeginPath();
            p.MoveTo(new Vector2(c.x - 0.19f * s, y));
            p.LineTo(new Vector2(c.x + 0.19f * s, y));
            p.Stroke();
        }
    }

    // A rhombus, and a shallow V below it
    static void SystemIcon(Painter2D p, Vector2 c, float s)
    {
        // With s = 26.64: half 5.33 and lift 3.46; the rhombus spans c.y − 5.59 to c.y + 1.33, and
        // the V runs from c.y + 2.40 to c.y + 5.86, so the icon sits about the centre.
        var half = 0.2f * s;
        var lift = 0.13f * s;
        var cy = c.y - 0.21f * s;

        p.BeginPath();
        p.MoveTo(new Vector2(c.x, cy));
        p.LineTo(new Vector2(c.x + half, cy + lift));
        p.LineTo(new Vector2(c.x, cy + 2 * lift));
        p.LineTo(new Vector2(c.x - half, cy + lift));
        p.ClosePath();
        p.Stroke();

        var vy = cy + lift + 0.17f * s;
        p.BeginPath();
        p.MoveTo(new Vector2(c.x - half, vy));
        p.LineTo(new Vector2(c.x, vy + lift));
        p.LineTo(new Vector2(c.x + half, vy));
        p.Stroke();
    }

    // Centred in the part's content rect, sized by its laid-out size
    static void DrawIcon(MeshGenerationContext ctx, VisualElement e, Action<Painter2D, Vector2, float> icon)
    {
        var content = e.contentRect;
        // Before layout the content rect is empty, so nothing is drawn until a later repaint.
        if (content.width <= 0) return;

        var painter = ctx.painter2D;
        painter.lineWidth = IconLineWidth;
        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;
        painter.strokeColor = IconColor;

        // The icon is sized by the smaller side of the full layout box but centred in the content
        // rect.
        var size = e.layout.size;
        icon(painter, content.center, Mathf.Min(size.x, size.y));
    }

    // Places an element absolutely, from SVG units multiplied by Scale
    static void Place(VisualElement e, float x, float y, float w, float h)
    {
        e.style.position = Position.Absolute;
        // Example: the menu's x of 154 becomes 85.47 px.
        e.style.left = x * Scale;
        e.style.top = y * Scale;
        e.style.width = w * Scale;
        e.style.height = h * Scale;
    }

    void Wire(VisualElement e, uint bit)
    {
        e.AddToClassList("vive-btn");
        WirePointer(e, bit);
    }

    void WirePointer(VisualElement e, uint bit)
    {
        e.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only the primary button presses or releases a part.
            if (evt.button != 0) return;

            e.CapturePointer(evt.pointerId);
            SetDown(bit, true);
            evt.StopPropagation();
        });
        e.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (evt.button != 0) return;
            if (e.HasPointerCapture(evt.pointerId)) e.ReleasePointer(evt.pointerId);

            SetDown(bit, false);
            evt.StopPropagation();
        });
        // Covers capture lost without an up event, so a bit cannot stay held in localDown.
        e.RegisterCallback<PointerCaptureOutEvent>(_ => SetDown(bit, false));
    }

    void SetDown(uint bit, bool down)
    {
        // Example: localDown = Menu and SetDown(Menu, true) leaves local unchanged, so no event
        // fires; with TrackpadBits both bits are set or cleared together.
        var local = down ? localDown | bit : localDown & ~bit;
        if (local == localDown) return;

        localDown = local;
        ButtonChanged?.Invoke(bit, down);

        // A release leaves the lit flags to Refresh, which also weighs the outside mask.
        if (!down) return;

        // Light the feature now, not only once the sent state comes back
        if (bit == Trigger) triggerDown = true;
        if (bit == Grip) gripDown = true;
        // Matches the trackpad only when the whole TrackpadBits mask is passed, as WireTrackpad
        // does.
        if (bit == TrackpadBits) padDown = true;
        MarkDirtyRepaint();
    }

    // Each shape is plotted in the SVG outline's 358×650 grid, drawn at the size it lays out at
    void Draw(MeshGenerationContext context)
    {
        var rect = contentRect;
        if (rect.width <= 0 || rect.height <= 0) return; // not laid out yet

        // Both axes use the width ratio, so the drawing keeps its shape; at the default width s is
        // 198.69 / 358 = 0.555, matching the hit areas.
        var s = rect.width / GridWidth;
        var painter = context.painter2D;
        painter.lineWidth = LineWidth;
        painter.lineJoin = LineJoin.Round;
        painter.lineCap = LineCap.Round;
        painter.strokeColor = LineColor;

        painter.fillColor = FillFor(triggerDown, triggerHover);
        // Filled as a closed path, then traced again without closing, so the closing edge is
        // filled but not outlined; it is drawn first so the body lines go over it.
        Curve(painter, triggerShape, s);
        painter.ClosePath();
        painter.Fill();
        Curve(painter, triggerShape, s);
        painter.Stroke();

        foreach (var shape in Outline)
        {
            Curve(painter, shape, s);
            painter.Stroke();
        }

        Ellipse(painter, OuterRingCenter * s, OuterRingRadius.x * s, OuterRingRadius.y * s);
        painter.Stroke();
        Ellipse(painter, RingCenter * s, RingRadius.x * s, RingRadius.y * s);
        painter.Stroke();

        // The stroke colour set here is replaced before the grips draw.
        painter.fillColor = FillFor(padDown, padHover);
        painter.BeginPath();
        painter.Arc(PadCenter * s, PadRadius * s, Angle.Degrees(0), Angle.Degrees(360));
        painter.Fill();
        painter.strokeColor = padHover || padDown ? HoverLineColor : LineColor;
        painter.Stroke();

        // While pressed, a dot at the live touch position; SVG y points down, so the vertical axis is flipped
        if (padDown)
        {
            painter.fillColor = PartFill;
            painter.BeginPath();
            // Example: padPosition (1, 0) puts the dot at (230, 288.5) scaled, the pad's right
            // edge.
            painter.Arc((PadCenter + new Vector2(padPosition.x, -padPosition.y) * PadRadius) * s, PadDotRadius,
                Angle.Degrees(0), Angle.Degrees(360));
            painter.Fill();
        }

        // The grips paint after, and over, the body
        for (var i = 0; i < Grips.Length; i += 2)
        {
            var hovered = gripHover == i;
            // One Grip bit lights both grips, while hover lights only the grip under the pointer.
            var line = hovered || gripDown ? HoverLineColor : LineColor;
            // A wider stroke in the line colour, then a fill-coloured one on top, leaves a
            // LineWidth border on each side: (12s + 2.8 − 12s) / 2 = 1.4.
            foreach (var (width, color) in new[] { (GripWidth * s + 2 * LineWidth, line), (GripWidth * s, FillFor(gripDown, hovered)) })
            {
                painter.lineWidth = width;
                painter.strokeColor = color;
                painter.BeginPath();
                painter.MoveTo(Grips[i] * s);
                painter.LineTo(Grips[i + 1] * s);
                painter.Stroke();
            }
        }
    }

    static Color FillFor(bool down, bool hover) => down ? PartDownFill : hover ? PartHoverFill : PartFill;

    // A start point followed by cubic curves, six numbers each
    static void Curve(Painter2D painter, float[] xy, float s)
    {
        painter.BeginPath();
        painter.MoveTo(new Vector2(xy[0] * s, xy[1] * s));
        // Reads only whole six-number groups after the start point, so an array of 8 draws one
        // curve; callers close, fill or stroke the path.
        for (var i = 2; i + 5 < xy.Length; i += 6)
            painter.BezierCurveTo(new Vector2(xy[i] * s, xy[i + 1] * s), new Vector2(xy[i + 2] * s, xy[i + 3] * s),
                new Vector2(xy[i + 4] * s, xy[i + 5] * s));
    }

    // An ellipse as four cubic curves
    static void Ellipse(Painter2D painter, Vector2 c, float rx, float ry)
    {
        const float k = 0.5523f; // the standard cubic-bezier quarter-circle constant
        painter.BeginPath();
        // Starts at the rightmost point and goes through the bottom, left and top quarters; y
        // grows downward here.
        painter.MoveTo(new Vector2(c.x + rx, c.y));
        painter.BezierCurveTo(new Vector2(c.x + rx, c.y + ry * k), new Vector2(c.x + rx * k, c.y + ry), new Vector2(c.x, c.y + ry));
        painter.BezierCurveTo(new Vector2(c.x - rx * k, c.y + ry), new Vector2(c.x - rx, c.y + ry * k), new Vector2(c.x - rx, c.y));
        painter.BezierCurveTo(new Vector2(c.x - rx, c.y - ry * k), new Vector2(c.x - rx * k, c.y - ry), new Vector2(c.x, c.y - ry));
        painter.BezierCurveTo(new Vector2(c.x + rx * k, c.y - ry), new Vector2(c.x + rx, c.y - ry * k), new Vector2(c.x + rx, c.y));
        painter.ClosePath();
    }
}
