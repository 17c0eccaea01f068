// Stand-in for the game's SI.Bindable and SI.Core: typed values, records, the binding tree and its dropdown.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SI.Bindable;

namespace SI.Bindable
{
    public class TypedValue : Il2CppSystem.Object
    {
        private readonly string _text;
        public TypedValue(string text) { _text = text; }
        public override string ToString() => _text;
    }

    public class ReferenceTypedValue : TypedValue
    {
        public ReferenceTypedValue(string text, Il2CppSystem.Object value) : base(text) { Value = value; }
        public Il2CppSystem.Object Value { get; }
    }

    public class Bindings : Il2CppSystem.Object
    {
        public struct Key { public int Id; }

        public class Node : Il2CppSystem.Object
        {
            public string m_name;
            public Key m_key;
            public Node m_parent, m_firstChild, m_nextSibling;
            internal TypedValue Value;
        }

        public class ValueChangedCallback : Il2CppSystem.Object
        {
            internal Action<Key, TypedValue> Invoke;
            public static implicit operator ValueChangedCallback(Action<Key, TypedValue> action) => new() { Invoke = action };
        }

        private readonly List<Node> _nodes = new();

        // Host only: adds a node holding value as the last child of parent (null for the root).
        public Node Add(Node parent, string name, TypedValue value = null)
        {
            var node = new Node { m_name = name, m_key = new Key { Id = _nodes.Count }, m_parent = parent, Value = value };
            _nodes.Add(node);
            if (parent == null) { return node; }
            ref var next = ref parent.m_firstChild;
            while (next != null) { next = ref next.m_nextSibling; }
            next = node;
            return node;
        }

        public TypedValue Get(ref Key key) => GetNode(ref key)?.Value;

        public Node GetNode(ref Key key) => _nodes[key.Id];
    }

    public static class BindingUtils
    {
        // Follows the dotted path by child names from the scope node; a hit hands its value to the callback.
        public static bool TryBindWithinScope(Bindings bindings, ref Bindings.Key scope, ref Il2CppSystem.ReadOnlySpan<char> path,
                                              Il2CppSystem.Object owner, Bindings.ValueChangedCallback callback, ref Bindings.Key expr)
        {
            var node = bindings.GetNode(ref scope);
            foreach (string part in new string(path.Items).Split('.'))
            {
                node = node?.m_firstChild;
                while (node != null && node.m_name != part) { node = node.m_nextSibling; }
            }
            if (node == null) { return false; }
            expr = node.m_key;
            callback.Invoke(expr, node.Value);
            return true;
        }
    }
}

namespace SI.Core
{
    public class Record : Il2CppSystem.Object
    {
        private readonly Dictionary<uint, TypedValue> _fields = new();

        public TypedValue this[uint key] { get => _fields[key]; set => _fields[key] = value; }

        public Il2CppSystem.Collections.Generic.IEnumerable<uint> Keys => new Il2CppSystem.Collections.Generic.List<uint>(_fields.Keys);
    }

    public static class DynamicReference
    {
        // Host only: the names the game gives record fields.
        public static readonly Dictionary<uint, string> Names = new();

        public static string GetPropertyDescriptionInternal(uint key) => Names.GetValueOrDefault(key);
    }

    public class SIDropdown : Il2CppSystem.Object
    {
        public string name { get; set; }
        public Bindings m_bindingSubsystem;
        public Bindings.Key m_selectionValueBindingKey;

        // Host only: the choices the game would show.
        public Il2CppSystem.Collections.Generic.List<TypedValue> Choices { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetChoices(Il2CppSystem.Collections.Generic.List<TypedValue> choices, TypedValue selected, bool notify) { Choices = choices; }
    }
}
