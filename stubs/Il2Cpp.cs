/*
 * Stand-in for Il2CppInterop and the game's Il2CppSystem: managed objects that carry a unique
 * native Pointer each, and the few Il2CppSystem collections and delegates over the BCL's.
 */
using System.Collections;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Every game object: a unique Pointer per object, and a checked Cast.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        /// <summary>
        /// Pointer here is only a counter value that steps by 16 from 0x10000; in Il2CppInterop it
        /// is the address of a native object.
        /// </summary>
        public Il2CppObjectBase() => Pointer = (IntPtr)Interlocked.Add(ref _next, 16);

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; }

        /// <summary>
        /// This is a plain managed downcast, so it fails unless the object was made as T.
        /// Il2CppInterop's Cast instead checks the native class and wraps the same pointer in a new
        /// T.
        /// </summary>
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers a managed type with the runtime; here every type is already known.</summary>
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() { }
    }
}

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public sealed class Type : Il2CppObjectBase
    {
        public Type(System.Type type) => Managed = type;

        public System.Type Managed { get; }

        public override bool Equals(object obj) => obj is Type other && other.Managed == Managed;

        public override int GetHashCode() => Managed.GetHashCode();
    }

    public sealed class Action<T> : Il2CppObjectBase
    {
        private readonly System.Action<T> _action;

        public Action(System.Action<T> action) => _action = action;

        public void Invoke(T value) => _action(value);

        public static implicit operator Action<T>(System.Action<T> action) => new Action<T>(action);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>The game's collection interface, a class as the interop layer makes it.</summary>
    public class ICollection<T> : Il2CppObjectBase, System.Collections.Generic.IEnumerable<T>
    {
        protected readonly System.Collections.Generic.ICollection<T> Items;

        protected ICollection(System.Collections.Generic.ICollection<T> items) => Items = items;

        public int Count => Items.Count;

        public bool Contains(T item) => Items.Contains(item);

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class List<T> : ICollection<T>
    {
        public List() : base(new System.Collections.Generic.List<T>()) { }

        private System.Collections.Generic.List<T> Inner => (System.Collections.Generic.List<T>)Items;

        public T this[int index] { get => Inner[index]; set => Inner[index] = value; }

        public void Add(T item) => Inner.Add(item);

        public void Clear() => Inner.Clear();

        public void Insert(int index, T item) => Inner.Insert(index, item);

        public void RemoveAt(int index) => Inner.RemoveAt(index);
    }

    public class HashSet<T> : ICollection<T>
    {
        public HashSet() : base(new System.Collections.Generic.HashSet<T>()) { }

        public bool Add(T item) => ((System.Collections.Generic.HashSet<T>)Items).Add(item);

        public void Clear() => Items.Clear();
    }

    public class Dictionary<TKey, TValue> : Il2CppObjectBase, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;

        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }

        public System.Collections.Generic.IEnumerable<TKey> Keys => _items.Keys;

        public System.Collections.Generic.IEnumerable<TValue> Values => _items.Values;

        public bool ContainsKey(TKey key) => _items.ContainsKey(key);

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
