/*
 * Fills part of a byte array through a dynamic method whose body is the IL initblk instruction.
 * The method is built once in the static constructor and cached as a delegate. Memset pins the
 * array, computes the address of element start, and passes that address, the value and the count
 * to the delegate.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace LambdaGUI.Utils
{
    public class InitblkMemoryHelper : IMemoryHelper
    {
        private static readonly MemorySetter _memset;

        static InitblkMemoryHelper()
        {
            _memset = CreateMemset();
        }

        private static MemorySetter CreateMemset()
        {
            var method = new DynamicMethod(
                "memset",
                MethodAttributes.Public | MethodAttributes.Static,
                CallingConventions.Standard,
                typeof(void),
                new[] { typeof(IntPtr), typeof(byte), typeof(int) },
                typeof(InitblkMemoryHelper),
                false
            );

            var gen = method.GetILGenerator();
            // Pushes the address, value and count in the order initblk pops them; initblk then
            // writes count copies of value starting at that address.
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldarg_1);
            gen.Emit(OpCodes.Ldarg_2);
            gen.Emit(OpCodes.Initblk);
            gen.Emit(OpCodes.Ret);

            return (MemorySetter)method.CreateDelegate(typeof(MemorySetter));
        }

        private delegate void MemorySetter(IntPtr address, byte value, int count);

        public void Memset(byte[] array, int start, int count, byte value)
        {
            GCHandle gcHandle = default;
            try
            {
                // Pinning stops the garbage collector from moving the array while its raw address
                // is in use; start and count must stay inside the array because the write goes
                // straight to memory.
                gcHandle = GCHandle.Alloc(array, GCHandleType.Pinned);
                var address = gcHandle.AddrOfPinnedObject() + start;
                _memset(address, value, count);
            }
            finally
            {
                // IsAllocated covers the case where Alloc threw and left the handle at its
                // default.
                if (gcHandle.IsAllocated) gcHandle.Free();
            }
        }
    }
}
