// Stand-in for Unity.Collections (NativeArray over a managed array), its LowLevel.Unsafe namespace and Unity.Profiling.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : System.IDisposable where T : struct
    {
        T[] _items;
        internal NativeArray(T[] items) { _items = items; }
        /// <summary>
        /// The allocator is ignored in this stub, so no array expires or needs freeing, unlike
        /// Unity's Temp and Persistent arrays.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { _items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { _items = (T[])array.Clone(); }
        public bool IsCreated => _items != null;
        public void Dispose() => _items = null;
        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        public void CopyTo(T[] array) => System.Array.Copy(_items, array, Length);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.InteropServices.Marshal.SizeOf<T>();
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
    }
}
