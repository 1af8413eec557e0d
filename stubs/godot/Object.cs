// Stand-in for the Godot engine (GodotSharp 4.4 API): GodotObject, RefCounted, Resource and the
// typed Array that node queries return. Nothing is rendered and no sound is played anywhere in
// this stand-in.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Godot
{
    public class GodotObject : IDisposable
    {
        /// <summary>Set once a node is freed; IsInstanceValid reads it.</summary>
        internal bool Freed;

        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

        /// <summary>Raises the C# event of that signal with the arguments, as Godot's emit_signal.</summary>
        public Error EmitSignal(StringName signal, params Variant[] args) => Signals.Emit(this, signal, args);

        /// <summary>Calls the method of that name at the end of the frame (the deferred-call queue).</summary>
        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            GodotStub.Runtime.Defer(this, method, args);
            return default;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        /// <summary>The names of signals, as the source generator's nested classes extend them.</summary>
        public class SignalName { }

        /// <summary>The names of methods, as the source generator's nested classes extend them.</summary>
        public class MethodName { }
    }

    public class RefCounted : GodotObject { }

    public class Resource : RefCounted
    {
        /// <summary>The res:// path it was loaded from; empty for one made in code.</summary>
        public string ResourcePath { get; set; } = "";
    }
}

namespace Godot.Collections
{
    /// <summary>The typed array that GetChildren and FindChildren return: a snapshot list.</summary>
    public sealed class Array<T> : IList<T>, IReadOnlyList<T>
    {
        readonly List<T> _items;

        public Array() => _items = new List<T>();
        internal Array(IEnumerable<T> items) => _items = new List<T>(items);

        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        bool ICollection<T>.IsReadOnly => false;

        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
