// Stand-in for UnityEngine.UIElements (UI Toolkit; its renderer is not rebuilt here): the element tree
// built from a UXML file, with styles, enabled state and events, and only the members that the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color value) { this.value = value; }
    }

    public class Style
    {
        public DisplayStyle display;
        public StyleColor? color;
    }

    public class EventBase { }
    public class ClickEvent : EventBase { }
    public class PointerEnterEvent : EventBase { }

    public delegate void EventCallback<in T>(T evt);

    public class VisualElement
    {
        public string name;
        public VisualElement parent { get; private set; }
        public readonly List<VisualElement> children = new List<VisualElement>();
        public readonly Style style = new Style();
        public bool enabledSelf { get; private set; } = true;
        readonly List<(Type type, Action<EventBase> callback)> callbacks = new List<(Type, Action<EventBase>)>();

        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public bool displayed => style.display != DisplayStyle.None && (parent == null || parent.displayed);

        public void Add(VisualElement child)
        {
            child.parent = this;
            children.Add(child);
        }

        public void SetEnabled(bool value) => enabledSelf = value;

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase =>
            callbacks.Add((typeof(T), evt => callback((T)evt)));

        // A click reaches only an enabled element that is shown
        public void SendEvent(EventBase evt)
        {
            if (evt is ClickEvent && !(enabledInHierarchy && displayed)) return;
            // Unlike Unity, the event reaches no parent element: only this element's callbacks
            // run, and only those registered for exactly the event's type.
            foreach (var registered in callbacks.Where(c => c.type == evt.GetType()).ToList()) registered.callback(evt);
        }

        public List<T> Query<T>(string name = null) where T : VisualElement
        {
            var found = new List<T>();
            if (this is T self && (name == null || this.name == name)) found.Add(self);
            children.ForEach(child => found.AddRange(child.Query<T>(name)));
            return found;
        }

        public T Q<T>(string name = null) where T : VisualElement => Query<T>(name).FirstOrDefault();
    }

    public class TextElement : VisualElement
    {
        public string text = string.Empty;
    }

    public class Label : TextElement { }
    public class Button : TextElement { }

    public class Column
    {
        public Action<VisualElement, int> bindCell;
    }

    public class MultiColumnListView : VisualElement
    {
        public readonly List<Column> columns = new List<Column>();
        public IList itemsSource;
        public int selectedIndex = -1;

        public object selectedItem => itemsSource != null && selectedIndex >= 0 && selectedIndex < itemsSource.Count ? itemsSource[selectedIndex] : null;

        // One row for each item, its cells bound through the columns
        public void Rebuild()
        {
            children.Clear();
            for (int index = 0; index < itemsSource.Count; index++)
            {
                var row = new VisualElement();
                foreach (Column column in columns)
                {
                    var cell = new Label();
                    column.bindCell?.Invoke(cell, index);
                    row.Add(cell);
                }
                Add(row);
            }
        }
    }

    public class VisualTreeAsset : Object
    {
        internal string uxml;

        public VisualElement CloneTree()
        {
            var root = new VisualElement();
            Build(XElement.Parse(uxml), root);
            return root;
        }

        static void Build(XElement xml, VisualElement parent)
        {
            foreach (XElement child in xml.Elements())
            {
                string type = child.Name.LocalName;
                if (type == "Columns") Build(child, parent);
                else if (type == "Column") ((MultiColumnListView)parent).columns.Add(new Column());
                else
                {
                    // Unlike Unity's CloneTree, this build ignores every attribute except name and
                    // text, styles included, and turns any unknown element type into a plain
                    // VisualElement.
                    VisualElement element = type == "Label" ? new Label() : type == "Button" ? new Button() : type == "MultiColumnListView" ? new MultiColumnListView() : new VisualElement();
                    element.name = (string)child.Attribute("name");
                    if (element is TextElement textElement) textElement.text = (string)child.Attribute("text") ?? string.Empty;
                    parent.Add(element);
                    Build(child, element);
                }
            }
        }
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualTreeAsset visualTreeAsset;
        VisualElement root;

        public VisualElement rootVisualElement => root ??= visualTreeAsset.CloneTree();
    }
}
