/*
 * Wraps typed pixel arrays and recycles them through a static list of weak references, one list
 * per element type. The length constructor takes a fitting array from that list or allocates a new
 * one, and Dispose adds the array back when reuse is enabled, so the garbage collector can still
 * reclaim pooled arrays. FrameBuffer reads the first set slot in the order raw, byte, ushort,
 * uint.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelroVo
{
    internal class PixelBuffer<T> : System.IDisposable
    {
        private static readonly List<System.WeakReference> Available;

        private readonly int count;

        readonly int aau;

        internal PixelBuffer(T[] d)
        {
            Data = d;
            // Wraps the given array without drawing from the pool; a null array gives Length 0.
            aau = d?.Length ?? 0;
        }

        internal PixelBuffer(int length)
        {
            lock (Available)
            {
                Available.ConvertAll((x) => x.Target);

                System.WeakReference item;
                if (DicomGlobal.ReuseOnlyExactArraySize)
                    item = Available.Where(a => a.IsAlive && (a.Target as T[])?.Length == length).OrderBy(a => (a.Target as T[])?.Length ?? 0).FirstOrDefault();
                else
                    item = Available.Where(a => a.IsAlive && (a.Target as T[])?.Length >= length).OrderBy(a => (a.Target as T[])?.Length ?? 0).FirstOrDefault();

                if (item is null)
                {
                    if (DicomGlobal.GetRegWord("OverallocateArrays", 0) > 0)
                    {
                        // Allocates a quarter extra, e.g. 1250 for a request of 1000, which lets a
                        // later request of up to 1250 reuse it when non-exact reuse is on.
                        Data = new T[length * 5 / 4];
                    }
                    else
                    {
                        Data = new T[length];
                    }
                }
                else
                {
                    Available.Remove(item);
                    // The target can be collected between the IsAlive check and this line, so a
                    // fresh array is the fallback.
                    Data = (item.Target as T[]) ?? new T[length];
                }

                // Length reports the requested count even when Data is longer, so callers should
                // go by Length, not Data.Length.
                aau = length;

                if (count++ % 100 == 0 && Available.Count > 10)
                {
                    List<System.WeakReference> aaReusables;
                    aaReusables = Available.Where((a) => a.IsAlive).ToList();
                    Available.Clear();
                    Available.AddRange(aaReusables);
                }
            }
        }

        internal PixelBuffer(uint length)
            : this((int)length)
        {
        }

        internal T[] Data;

        internal int Length => aau;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (DicomGlobal.ReUseArrays)
                    {
                        lock (Available)
                        {
                            Available.Add(new System.WeakReference(Data));
                        }
                    }

                    // Clearing Data stops this wrapper from exposing an array that the pool may
                    // give to another buffer; disposedValue keeps a second Dispose from adding it
                    // twice.
                    Data = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        static PixelBuffer()
        {
            Available = new List<System.WeakReference>();
        }

        private bool disposedValue;
    }
    internal class FrameBuffer
    {
        internal PixelBuffer<byte> ByteBuffer;
        internal PixelBuffer<ushort> UShortBuffer;
        internal PixelBuffer<uint> UIntBuffer;
        internal System.Array RawData;

        internal System.Array Data
        {
            get
            {
                return RawData ?? ByteBuffer?.Data ?? UShortBuffer?.Data ?? (System.Array)UIntBuffer?.Data;
            }
        }

        internal int Length
        {
            get
            {
                if (RawData is not null) return RawData.Length;
                if (ByteBuffer is not null) return ByteBuffer.Length;
                if (UShortBuffer is not null) return UShortBuffer.Length;
                return UIntBuffer?.Length ?? 0;
            }
        }

        internal byte[] ByteArray
        {
            get
            {
                if (ByteBuffer?.Data is not null) return ByteBuffer.Data;
                return RawData as byte[];
            }
        }
        internal ushort[] UShortArray
        {
            get
            {
                if (UShortBuffer?.Data is not null) return UShortBuffer.Data;
                return RawData as ushort[];
            }
        }

        internal uint[] UIntArray
        {
            get
            {
                if (UIntBuffer?.Data is not null) return UIntBuffer.Data;
                return RawData as uint[];
            }
        }
        /// <summary>
        /// Disposes only the first non-null pool buffer; a raw array is left to the garbage
        /// collector.
        /// </summary>
        public void Dispose()
        {
            if (ByteBuffer is not null)
            {
                ByteBuffer.Dispose();
            }
            else if (UShortBuffer is not null)
            {
                UShortBuffer?.Dispose();
            }
            else
            {
                UIntBuffer?.Dispose();
            }
        }
    }
}
