// Stand-in for the Unity engine: live objects, frames, time, focus, and the UIElements tree.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class Object
    {
        // Host only: the live objects, in the order they were made.
        public static readonly System.Collections.Generic.List<Object> Live = new();

        public Object() { Live.Add(this); }

        public string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr ptr) { }

        // Host only: one frame, as Unity runs it: time moves on, then Update() of every live behaviour.
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var b in FindObjectsOfType<MonoBehaviour>())
            {
                b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            }
        }
    }

    public static class Time { public static float unscaledTime; }

    public static class Application { public static bool isFocused = true; }

    // Host only: presses and releases keys on the stand-in keyboard (stubs/keys.c).
    public static class Keyboard
    {
        [DllImport("user32.dll")]
        public static extern void SetKeyDown(int vKey, int down);
    }
}

namespace UnityEngine.UIElements
{
    public enum Align { Auto, Center }

    public class Style { public float marginLeft; public Align alignSelf; }

    public class VisualElement : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<VisualElement> _children = new();
        private readonly Il2CppSystem.Collections.Generic.List<string> _classes = new();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public Style style { get; } = new();

        public void Insert(int index, VisualElement child)
        {
            child.parent?.Remove(child);
            _children.Insert(index, child);
            child.parent = this;
        }

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Remove(VisualElement child)
        {
            _children.Remove(child);
            child.parent = null;
        }

        public int IndexOf(VisualElement child) => _children.IndexOf(child);

        public Il2CppSystem.Collections.Generic.IEnumerable<string> GetClasses() => new Il2CppSystem.Collections.Generic.List<string>(_classes);

        public void AddToClassList(string className) => _classes.Add(className);

        // Host only: the first element of this tree with that name, or null.
        public VisualElement Find(string elementName)
        {
            if (name == elementName) { return this; }
            return _children.Select(c => c.Find(elementName)).FirstOrDefault(f => f != null);
        }
    }

    public class TextElement : VisualElement { public string text { get; set; } }

    public class Label : TextElement { }

    public class Clickable { public Action clicked; }

    public class Button : TextElement
    {
        public Clickable clickable { get; } = new();

        // Host only: a player's click.
        public void Click() => clickable.clicked?.Invoke();
    }

    public class UIDocument : Object { public VisualElement rootVisualElement { get; set; } }
}
