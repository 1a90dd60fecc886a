/*
 * Holds an immutable byte sequence. Each public constructor copies its input into a private array,
 * and Append, Insert, Remove and GetRange build new instances instead of changing the existing
 * one. When nothing changes, these operations return this, the other operand or Empty, so a result
 * may share its array with an input; no member writes to Data after construction. Equality
 * compares contents through the C runtime's memcmp, and the hash mixes every byte so that equal
 * contents hash alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LambdaGUI.Utils
{
    public class ByteArray : IReadOnlyList<byte>, IEquatable<ByteArray>
    {
        /// <summary>
        /// A shared zero-length instance, which GetRange returns for length 0.
        /// </summary>
        public static readonly ByteArray Empty = new ByteArray(new byte[0]);

        public byte this[int index] => Data[index];
        public int Count => Data.Length;

        /// <summary>
        /// The backing store is never exposed or written after construction, which is what lets
        /// operation results share it.
        /// </summary>
        private readonly byte[] Data;
        /// <summary>
        /// One helper shared by all instances and used only to fill the arrays in BytesRepeated.
        /// </summary>
        private readonly static IMemoryHelper MemoryHelper = new InitblkMemoryHelper();

        #region Constructors
        /// <summary>
        /// Takes the array without copying it; every caller passes an array it has just allocated.
        /// </summary>
        private ByteArray(byte[] data)
        {
            Data = data;
        }

        public ByteArray(byte value, int length) : this(BytesRepeated(value, length)) { }
        public ByteArray(IEnumerable<byte> values) : this(BytesFromEnumerable(values)) { }
        /// <summary>
        /// Because this overload sits beside the IEnumerable one, a List&lt;byte&gt; argument binds
        /// here and is copied by CopyTo in a single call.
        /// </summary>
        public ByteArray(ICollection<byte> values) : this(BytesFromCollection(values)) { }
        public ByteArray(byte value) : this(new byte[] { value }) { }

        #endregion

        private static byte[] BytesRepeated(byte value, int length)
        {
            var array = new byte[length];
            // Fills all length bytes with value from offset 0; when length is 0 nothing is
            // written.
            MemoryHelper.Memset(array, 0, length, value);
            return array;
        }

        private static byte[] BytesFromCollection(ICollection<byte> collection)
        {
            var array = new byte[collection.Count];
            collection.CopyTo(array, 0);
            return array;
        }

        private static byte[] BytesFromEnumerable(IEnumerable<byte> bytes)
        {
            // Collections take the CopyTo path with the size known up front; other sequences are
            // buffered by ToArray.
            if (bytes is ICollection<byte> collection) return BytesFromCollection(collection);
            return bytes.ToArray();
        }

        public ByteArray Append(ByteArray right)
        {
            // An empty side short-circuits, and the other operand is returned as is with no copy.
            if (Data.Length == 0) return right;
            if (right.Data.Length == 0) return this;

            // For example, {1,2}.Append({3}) allocates 3 bytes, copies 1,2 to offsets 0..1 and
            // copies 3 to offset 2.
            var array = new byte[Data.Length + right.Data.Length];

            Buffer.BlockCopy(Data, 0, array, 0, Data.Length);
            Buffer.BlockCopy(right.Data, 0, array, Data.Length, right.Data.Length);

            return new ByteArray(array);
        }

        public ByteArray Insert(int index, ByteArray bytes)
        {
            // index may equal Count, which means insert at the end; that case is handed to Append.
            if (index < 0 || index > Data.Length) throw new ArgumentOutOfRangeException(nameof(index));
            if (Data.Length == 0) return bytes;
            if (bytes.Data.Length == 0) return this;
            if (index == Data.Length) return Append(bytes);

            var array = new byte[Data.Length + bytes.Data.Length];

            Buffer.BlockCopy(Data, 0, array, 0, index);
            Buffer.BlockCopy(bytes.Data, 0, array, index, bytes.Data.Length);
            // The tail after index shifts right by the inserted length: {1,2,3}.Insert(1,{9})
            // copies 1, then 9 at offset 1, then 2,3 at offsets 2..3, giving {1,9,2,3}.
            Buffer.BlockCopy(Data, index, array, index + bytes.Data.Length, Data.Length - index);

            return new ByteArray(array);
        }

        public ByteArray Remove(int index, int length)
        {
            if (index < 0 || index > Data.Length) throw new ArgumentOutOfRangeException(nameof(index));
            // The removed span [index, index+length) must lie inside the data; length 0 returns
            // this unchanged.
            if (length < 0 || index + length > Data.Length) throw new ArgumentOutOfRangeException(nameof(length));
            if (length == 0) return this;

            var array = new byte[Data.Length - length];

            Buffer.BlockCopy(Data, 0, array, 0, index);
            // Bytes after the span close the gap: {1,2,3,4}.Remove(1,2) keeps 1 and then copies 4
            // to offset 1, giving {1,4}.
            Buffer.BlockCopy(Data, index + length, array, index, Data.Length - index - length);

            return new ByteArray(array);
        }

        public ByteArray GetRange(int index, int length)
        {
            if (index < 0 || index > Data.Length) throw new ArgumentOutOfRangeException(nameof(index));
            if (length < 0 || index + length > Data.Length) throw new ArgumentOutOfRangeException(nameof(length));
            if (length == 0) return Empty;

            var array = new byte[length];
            Buffer.BlockCopy(Data, index, array, 0, length);
            return new ByteArray(array);
        }

        public List<byte> ToList() => new List<byte>(Data);

        public IEnumerator<byte> GetEnumerator()
        {
            foreach (var b in Data)
                yield return b;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #region Equals and operators

        /// <summary>
        /// Native comparison from the C runtime; it returns 0 when the first count bytes of both
        /// arrays match.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);

        private static bool AreEqual(ByteArray a, ByteArray b)
        {
            // Lengths are compared first, so memcmp only runs on arrays of equal size, where count
            // covers both.
            if (a.Data.Length != b.Data.Length) return false;
            else return memcmp(a.Data, b.Data, (UIntPtr)a.Data.Length) == 0;
        }

        public bool Equals(ByteArray other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return AreEqual(this, other);
        }

        public override bool Equals(object obj) => Equals(obj as ByteArray);

        /// <summary>
        /// Mixes length and every byte from the last to the first: for Data {1, 2}, the hash is 3,
        /// then (3*257 ^ 2)*257 ^ 1, so equal contents always give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var index = Data.Length;

            var hash = index + 1;
            while (--index >= 0)
            {
                hash *= 257;
                hash ^= Data[index];
            }

            return hash;
        }

        public static bool operator ==(ByteArray a, ByteArray b)
        {
            // This covers both being null and both being the same instance; after that, a single
            // null means unequal before AreEqual reads Data.
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return AreEqual(a, b);
        }

        public static bool operator !=(ByteArray a, ByteArray b) => !(a == b);
        #endregion
    }
}
