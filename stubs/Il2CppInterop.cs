// Stand-in for Il2CppInterop, the runtime that lets BepInEx 6 plug-ins reach the game's IL2CPP objects:
// object wrappers with a native pointer, delegate conversion, class injection, IL2CPP arrays, and the
// Il2CppSystem collections the game's fields hold. Here every "native" object is a managed one; the
// pointer is a unique number per object, and a wrapper made from a pointer finds the object behind it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer = 0x10000;
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> byPointer = new();

        public IntPtr Pointer { get; private set; }

        /// <summary>True once the object behind the pointer has been freed; nothing here is freed.</summary>
        public bool WasCollected => false;

        public Il2CppObjectBase() { Pointer = NewPointer(); byPointer[Pointer] = this; }

        /// <summary>A pointer that's already known makes a wrapper of that object; a new one registers this.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) pointer = NewPointer();
            Pointer = pointer;
            if (!byPointer.ContainsKey(pointer)) byPointer[pointer] = this;
        }

        internal static IntPtr NewPointer() => new IntPtr(System.Threading.Interlocked.Add(ref nextPointer, 16));

        /// <summary>Gives a copy its own pointer (Object.Instantiate).</summary>
        internal void Repoint() { Pointer = NewPointer(); byPointer[Pointer] = this; }

        /// <summary>The object behind this wrapper as T, or null when it isn't one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T self) return self;
            return byPointer.TryGetValue(Pointer, out var o) ? o as T : null;
        }

        public Il2CppSystem.Type GetIl2CppType()
        {
            var real = byPointer.TryGetValue(Pointer, out var o) ? o : this;
            return new Il2CppSystem.Type(real.GetType().Name);
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>The same method as a delegate of the IL2CPP side's type.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate
        {
            if (d == null) return null;
            return d.Target == null
                ? (T)Delegate.CreateDelegate(typeof(T), d.Method)
                : (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();

        public static void RegisterTypeInIl2Cpp<T>() => RegisterTypeInIl2Cpp(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type t) { lock (registered) registered.Add(t); }

        /// <summary>A managed class from outside the game must be registered before the engine can make one.</summary>
        internal static bool IsRegistered(Type t) { lock (registered) return registered.Contains(t); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] values) { items = values ?? Array.Empty<T>(); }
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public T[] ToArray() => (T[])items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] values) : base((T[])values.Clone()) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] values) : base((T[])values.Clone()) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(System.IntPtr pointer) : base(pointer) { }
    }

    public class Type
    {
        public Type(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public List(IEnumerable<T> values) { items.AddRange(values); }
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int i) => items.RemoveAt(i);
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public Enumerator GetEnumerator() => new Enumerator(items.ToArray());
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)items.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.ToArray().GetEnumerator();

        /// <summary>Walks a copy, as the game's own lists can change while they're walked.</summary>
        public class Enumerator
        {
            private readonly T[] snapshot;
            private int index = -1;
            internal Enumerator(T[] values) { snapshot = values; }
            public bool MoveNext() => ++index < snapshot.Length;
            public T Current => snapshot[index];
        }
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public void Clear() => items.Clear();
        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() =>
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, TValue>>(items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
