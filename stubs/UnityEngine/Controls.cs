// A stand-in for Unity's UI Toolkit controls and UIDocument, written for this project: labels, buttons and text
// fields with the events Bridge listens to, and a document whose tree is built from a UXML file.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public sealed class ClickEvent : EventBase { }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        /// <summary>Raised by a click on the button, which a disabled button does not take.</summary>
        public event Action clicked;

        public Button() { RegisterCallback<ClickEvent>(_ => clicked?.Invoke()); }
    }

    public class TextField : VisualElement
    {
        string text = "";

        /// <summary>Setting a new value sends a ChangeEvent.</summary>
        public string value
        {
            get => text;
            set
            {
                if (value == text) return;
                var change = new ChangeEvent<string> { previousValue = text, newValue = value };
                text = value;
                SendEvent(change);
            }
        }

        public void SetValueWithoutNotify(string newValue) { text = newValue; }
        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<string>> callback) => RegisterCallback(callback);
    }

    /// <summary>Stand-in only: a UXML file, read as it is cloned.</summary>
    public sealed class VisualTreeAsset
    {
        readonly XElement document;

        public VisualTreeAsset(string uxmlPath) { document = XDocument.Load(uxmlPath).Root; }

        /// <summary>Builds the file's elements under target: names, classes, text and [UxmlAttribute] properties.</summary>
        public void CloneTree(VisualElement target)
        {
            foreach (XElement child in document.Elements()) Build(child, target);
        }

        static void Build(XElement xml, VisualElement parent)
        {
            string tag = xml.Name.LocalName;
            if (tag == "Style") return;
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).First(t =>
                typeof(VisualElement).IsAssignableFrom(t) && (t.FullName == "UnityEngine.UIElements." + tag
                    || (t.FullName == tag && t.IsDefined(typeof(UxmlElementAttribute)))));
            var element = (VisualElement)Activator.CreateInstance(type);
            foreach (XAttribute attribute in xml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string key = attribute.Name.LocalName;
                if (key == "name") element.name = attribute.Value;
                else if (key == "class")
                    foreach (string className in attribute.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(className);
                else if (key == "text" && element is TextElement textElement) textElement.text = attribute.Value;
                else
                {
                    PropertyInfo property = type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<UxmlAttributeAttribute>() is UxmlAttributeAttribute a
                        && (a.name ?? Regex.Replace(p.Name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant()) == key);
                    property?.SetValue(element, Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            parent.Add(element);
            foreach (XElement child in xml.Elements()) Build(child, element);
        }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        VisualElement root;

        public VisualTreeAsset visualTreeAsset { get; set; }

        /// <summary>The document's root, with the UXML cloned into it when first read.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (root != null) return root;
                root = new VisualElement();
                visualTreeAsset?.CloneTree(root);
                return root;
            }
        }
    }
}
