// Stand-in for Unity.Profiling.ProfilerMarker (no profiler here: a named marker whose scopes do
// nothing) and Unity.Collections.NativeArray (a managed array that must be disposed, after which
// it cannot be used, as Unity's safety checks report).
using System;

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        readonly string markerName;
        public ProfilerMarker(string name) { markerName = name; }

        public AutoScope Auto() => new AutoScope();

        public struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        // Shared by every copy of the struct, so Dispose through one copy shows in all.
        sealed class Buffer { internal T[] items; }
        Buffer buffer;

        public NativeArray(int length, Allocator allocator)
        {
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            buffer = new Buffer { items = new T[length] };
        }

        T[] Items => buffer?.items ?? throw new ObjectDisposedException($"The {GetType()} has been deallocated, it is not allowed to access it");

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public T[] ToArray() => (T[])Items.Clone();

        public void Dispose()
        {
            if (buffer == null || buffer.items == null) throw new ObjectDisposedException($"The {GetType()} has been deallocated, it is not allowed to access it");
            buffer.items = null;
        }
    }
}
