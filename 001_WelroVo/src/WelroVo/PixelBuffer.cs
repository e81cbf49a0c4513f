using System.Collections.Generic;
using System.Linq;

namespace WelroVo
{
    /// <summary>
    /// Wraps an array that may come from, and on disposal return to, a static pool shared by all
    /// instances of the same T.
    /// </summary>
    internal class Reusable<T> : System.IDisposable
    {
        /// <summary>
        /// Weak references let the garbage collector reclaim pooled arrays that nobody picks up.
        /// </summary>
        private static readonly List<System.WeakReference> Available;

        private readonly int count;

        readonly int aau;

        internal Reusable(T[] d)
        {
            Data = d;
        }

        internal Reusable(int length)
        {
            lock (Available)
            {
                Available.ConvertAll((x) => x.Target);

                System.WeakReference item;
                // The smallest live array at least as long as requested is chosen, or one of
                // exactly that length when exact sizing is required.
                if (DicomGlobal.ReuseOnlyExactArraySize)
                    item = Available.Where(a => a.IsAlive && (a.Target as T[]).Length == length).OrderBy(a => (a.Target as T[]).Length).FirstOrDefault();
                else
                    item = Available.Where(a => a.IsAlive && (a.Target as T[]).Length >= length).OrderBy(a => (a.Target as T[]).Length).FirstOrDefault();

                if (item is null)
                {
                    if (DicomGlobal.GetRegWord("OverallocateArrays", 0) > 0)
                    {
                        // Gives 25% headroom, e.g. 1000 requested gives 1250 elements.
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
                    // The target can be collected between the check and here, so a fresh array
                    // replaces it.
                    Data = (item.Target as T[]) ?? new T[length];
                }

                // Length reports the requested size, not the possibly larger array length.
                aau = length;

                // Every hundredth call, if more than ten entries exist, the pool is compacted to
                // live references only.
                if (count++ % 100 == 0 && Available.Count > 10)
                {
                    List<System.WeakReference> aaReusables;
                    aaReusables = Available.Where((a) => a.IsAlive).ToList();
                    Available.Clear();
                    Available.AddRange(aaReusables);
                }
            }
        }

        internal Reusable(uint length)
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
                            // The array goes back to the pool only when array reuse is enabled;
                            // either way this instance drops its reference.
                            Available.Add(new System.WeakReference(Data));
                        }
                    }

                    Data = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        static Reusable()
        {
            Available = new List<System.WeakReference>();
        }

        private bool disposedValue;
    }
    internal class ReusableGeneric
    {
        internal Reusable<byte> databyte;
        internal Reusable<ushort> datashort;
        internal Reusable<uint> datauint;
        internal System.Array RawData;

        /// <summary>
        /// RawData takes precedence, then byte, ushort and uint buffers in that order.
        /// </summary>
        internal System.Array Data
        {
            get
            {
                return RawData ?? databyte?.Data ?? datashort?.Data ?? (System.Array)datauint?.Data;
            }
        }

        internal int Length
        {
            get
            {
                if (RawData is not null) return RawData.Length;
                if (databyte is not null) return databyte.Length;
                if (datashort is not null) return datashort.Length;
                return datauint?.Length ?? 0;
            }
        }

        internal byte[] ByteArray
        {
            get
            {
                if (databyte?.Data is not null) return databyte.Data;
                return RawData as byte[];
            }
        }
        internal ushort[] UShortArray
        {
            get
            {
                if (datashort?.Data is not null) return datashort.Data;
                return RawData as ushort[];
            }
        }

        internal uint[] UIntArray
        {
            get
            {
                if (datauint?.Data is not null) return datauint.Data;
                return RawData as uint[];
            }
        }
        /// <summary>
        /// Only the first non-null pooled buffer is disposed; RawData is never pooled.
        /// </summary>
        public void Dispose()
        {
            if (databyte is not null)
            {
                databyte.Dispose();
            }
            else if (datashort is not null)
            {
                datashort?.Dispose();
            }
            else
            {
                datauint?.Dispose();
            }
        }
    }
}
