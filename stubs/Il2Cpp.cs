// Stand-in for Il2CppInterop and the game's Il2CppSystem interop types.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static readonly System.Collections.Generic.HashSet<System.Type> Registered = new();
        /// <summary>
        /// This stub only records the type in a set, unlike Il2CppInterop, which injects the class
        /// into the IL2CPP runtime; the BasePlugin stub's AddComponent checks this set.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public System.Type GetIl2CppType() => GetType();
    }

    public class String : Object
    {
        // Named as the compiler names an implicit conversion; DropdownSpy finds it by reflection.
        public static ReadOnlySpan<char> op_Implicit(string str) => new(str.ToCharArray());
    }

    public class ReadOnlySpan<T> : Object
    {
        public ReadOnlySpan(T[] items) { Items = items; }
        public T[] Items { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class IEnumerable<T> : Object
    {
        internal readonly System.Collections.Generic.List<T> Items = new();
    }

    public class List<T> : IEnumerable<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) { Items.AddRange(items); }
        public List(IEnumerable<T> items) : this(items.Items) { }
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public void Add(T item) => Items.Add(item);
    }
}
