// Stand-in for Il2CppInterop's wrapper base and arrays, and the Il2CppSystem collection the plug-in uses:
// plain managed objects with a unique fake native pointer and arrays over managed arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
	public class Il2CppObjectBase
	{
		private static long _nextPointer = 0x1000;
		public IntPtr Pointer { get; }
		public Il2CppObjectBase() : this(IntPtr.Zero) { }
		/// <summary>
		/// Gives each object that has no pointer a distinct made-up address; no native object lies
		/// behind it.
		/// </summary>
		public Il2CppObjectBase(IntPtr pointer) =>
			Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Add(ref _nextPointer, 16));
		public T TryCast<T>() where T : Il2CppObjectBase => this as T;
	}
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
	public class Il2CppArrayBase<T> : IEnumerable<T>
	{
		private readonly T[] _items;
		public Il2CppArrayBase(T[] items) => _items = items;
		public int Length => _items.Length;
		public T this[int index] { get => _items[index]; set => _items[index] = value; }
		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
	}

	public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
	{
		public Il2CppReferenceArray(T[] items) : base(items) { }
		public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
	}

	public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T>
	{
		public Il2CppStructArray(T[] items) : base(items) { }
		public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
	}
}

namespace Il2CppSystem.Collections.Generic
{
	/// <summary>
	/// A plain managed set, not one wrapping native IL2CPP memory.
	/// </summary>
	public class HashSet<T> : System.Collections.Generic.HashSet<T> { }
}
