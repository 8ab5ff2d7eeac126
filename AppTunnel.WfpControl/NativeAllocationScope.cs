/*
 * Owns unmanaged memory for WFP structures that are built for one native call. String, Structure
 * and Array each allocate from the HGlobal heap, copy the value in, record the pointer and return
 * it. Dispose frees the recorded blocks in reverse order and empties the list, so a second Dispose
 * does nothing. Pointers inside copied structures are copied as-is, so whatever they point at must
 * outlive the call separately.
 */
using System.Runtime.InteropServices;

namespace AppTunnel.WfpControl
{
    internal sealed class NativeAllocationScope : IDisposable
    {
        private readonly List<IntPtr> _allocations = [];

        public IntPtr String(string value)
        {
            IntPtr pointer = Marshal.StringToHGlobalUni(value);
            _allocations.Add(pointer);
            return pointer;
        }

        public IntPtr Structure<T>(T value) where T : struct
        {
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, pointer, false);
            _allocations.Add(pointer);
            return pointer;
        }

        public IntPtr Array<T>(IReadOnlyList<T> values) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            IntPtr pointer = Marshal.AllocHGlobal(size * values.Count);
            for (int index = 0; index < values.Count; index++)
            {
                // Elements sit back to back at index × size; for example, the third of three
                // 40-byte items starts at offset 80.
                Marshal.StructureToPtr(values[index], pointer + index * size, false);
            }
            _allocations.Add(pointer);
            return pointer;
        }

        public void Dispose()
        {
            for (int index = _allocations.Count - 1; index >= 0; index--)
            {
                Marshal.FreeHGlobal(_allocations[index]);
            }
            _allocations.Clear();
        }
    }
}
