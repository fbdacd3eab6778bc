// A stand-in for Unity's UI Toolkit, written for this project: a real element tree with event dispatch and
// pointer capture, but no renderer, so nothing is drawn and layout stays empty.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Event dispatch here differs from Unity's UI Toolkit: callbacks run only in a
    /// target-then-bubble pass with no trickle-down phase, pointer capture is global, and picking
    /// uses inline styles rather than computed layout.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public readonly string name;
        public UxmlAttributeAttribute(string name = null) { this.name = name; }
    }

    public enum Position { Relative, Absolute }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength
    {
        public Length value;

        public StyleLength(Length value) { this.value = value; }
        public static implicit operator StyleLength(float pixels) => new StyleLength(new Length(pixels));
        public static implicit operator StyleLength(Length length) => new StyleLength(length);
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;

        public StyleEnum(T value) { this.value = value; }
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
    }

    /// <summary>The inline style: values are kept as set.</summary>
    public sealed class IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
    }

    public struct Angle
    {
        public float value;

        public static Angle Degrees(float degrees) => new Angle { value = degrees };
    }

    /// <summary>Takes the drawing calls and draws nothing: there is no renderer.</summary>
    public sealed class Painter2D
    {
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 point) { }
        public void LineTo(Vector2 point) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Arc(Vector2 center, float radius, Angle start, Angle end) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill() { }
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        internal virtual bool bubbles => true;

        public void StopPropagation() { isPropagationStopped = true; }
    }

    public abstract class PointerEventBase : EventBase
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        /// <summary>The pointer in the panel's pixels.</summary>
        public Vector3 position { get; set; }
        /// <summary>The pointer in the target's own pixels.</summary>
        public Vector3 localPosition { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { internal override bool bubbles => false; }
    public sealed class PointerLeaveEvent : PointerEventBase { internal override bool bubbles => false; }
    public sealed class PointerCaptureOutEvent : EventBase { internal override bool bubbles => false; }

    public class VisualElement
    {
        /// <summary>
        /// Capture is kept in one static table for the whole process, where Unity keeps it per
        /// panel, so separate element trees share one captor per pointer id.
        /// </summary>
        static readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();

        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly List<(Type type, Action<EventBase> call)> callbacks = new List<(Type, Action<EventBase>)>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style { get; } = new IStyle();
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public Rect contentRect => default;
        public Rect layout => default;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public IEnumerable<VisualElement> Children() => children;

        public void Add(VisualElement child)
        {
            child.parent?.Remove(child);
            children.Add(child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (children.Remove(child)) child.parent = null;
        }

        public IEnumerable<string> GetClasses() => classes;
        public bool ClassListContains(string className) => classes.Contains(className);
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void SetEnabled(bool value) { enabledSelf = value; }

        /// <summary>Nothing is drawn here, so a repaint has nothing to do.</summary>
        public void MarkDirtyRepaint() { }

        /// <summary>
        /// A callback registered twice is stored and called twice here, unlike Unity, which keeps a
        /// single registration. There is also no TrickleDown argument, so every callback runs in
        /// the bubble pass.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase =>
            callbacks.Add((typeof(T), evt => callback((T)evt)));

        /// <summary>Sends the event to this element, or to the pointer's captor, then bubbles it up the tree.</summary>
        public void SendEvent(EventBase evt)
        {
            VisualElement at = this;
            var pointer = evt as PointerEventBase;
            if (pointer != null && evt.bubbles && captures.TryGetValue(pointer.pointerId, out VisualElement captor)) at = captor;
            if (!at.enabledInHierarchy) return;
            evt.target = at;
            if (pointer != null) pointer.localPosition = pointer.position - at.PanelOffset();
            for (; at != null && !evt.isPropagationStopped; at = evt.bubbles ? at.parent : null)
            {
                foreach (var (type, call) in at.callbacks.ToArray())
                    if (type == evt.GetType()) call(evt);
            }
        }

        public void CapturePointer(int pointerId)
        {
            if (captures.TryGetValue(pointerId, out VisualElement old) && old == this) return;
            // Only the old captor is told of the change here; Unity also sends a
            // PointerCaptureEvent to the new captor.
            captures[pointerId] = this;
            old?.SendEvent(new PointerCaptureOutEvent());
        }

        public bool HasPointerCapture(int pointerId) => captures.TryGetValue(pointerId, out VisualElement captor) && captor == this;

        public void ReleasePointer(int pointerId)
        {
            if (!HasPointerCapture(pointerId)) return;
            captures.Remove(pointerId);
            SendEvent(new PointerCaptureOutEvent());
        }

        /// <summary>Where this element stands in its parent: its absolute style position, else the parent's corner.</summary>
        Vector3 Offset() => style.position.value == Position.Absolute
            ? new Vector3(style.left.value.value, style.top.value.value, 0f) : Vector3.zero;

        internal Vector3 PanelOffset() => parent == null ? Offset() : parent.PanelOffset() + Offset();

        /// <summary>The deepest placed child under a point in this element's pixels, last added on top; else this element.</summary>
        public VisualElement Pick(Vector2 local)
        {
            for (int i = children.Count - 1; i >= 0; i--)
            {
                VisualElement child = children[i];
                Vector2 corner = child.Offset();
                var area = new Rect(corner.x, corner.y, child.style.width.value.value, child.style.height.value.value);
                // Only absolute-positioned children, sized by their style width and height, can be
                // hit here. Unity picks by computed layout, so relative-positioned children would
                // be found there but are never picked in this stub.
                if (child.style.position.value == Position.Absolute && area.Contains(local)) return child.Pick(local - corner);
            }
            return this;
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T, this one included, with that name and class where given.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
                return match;
            foreach (VisualElement child in e.Children())
            {
                T found = child.Q<T>(name, className);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// Stand-in only: what Unity's panel does with the mouse pointer. A press picks the element under it inside
    /// <c>origin</c>; moves and the release follow it, through pointer capture, with enter and leave as it goes.
    /// </summary>
    public static class PointerInput
    {
        static VisualElement origin;
        static Vector2 last;
        static readonly List<VisualElement> hovered = new List<VisualElement>();

        public static void Press(VisualElement element, Vector2 local)
        {
            origin = element;
            Send(new PointerDownEvent(), local);
        }

        public static void Move(Vector2 local) => Send(new PointerMoveEvent(), local);
        public static void Release() => Send(new PointerUpEvent(), last);

        static void Send(PointerEventBase evt, Vector2 local)
        {
            if (origin == null) return;
            last = local;
            VisualElement under = origin.Pick(local);
            Vector3 position = origin.PanelOffset() + (Vector3)local;
            var chain = new List<VisualElement>();
            for (VisualElement e = under; e != null; e = e.parent) chain.Add(e);
            foreach (VisualElement left in hovered.ToArray())
                if (!chain.Contains(left)) left.SendEvent(new PointerLeaveEvent { position = position });
            foreach (VisualElement entered in chain)
                if (!hovered.Contains(entered)) entered.SendEvent(new PointerEnterEvent { position = position });
            hovered.Clear();
            hovered.AddRange(chain);
            evt.position = position;
            under.SendEvent(evt);
        }
    }
}
