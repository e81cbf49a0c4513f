/*
 * Gathers pooling and small helpers: arrays rented from and returned to the shared ArrayPool, a
 * weak-reference cache of large arrays that callers register with Add and later reclaim by size
 * with FindItem, a byte array wrapper sized for a cache, a deterministic pseudo-random generator,
 * and format and token checks. The cache's list and lock are static per element type, so each T
 * has one cache shared by all threads.
 */
using WelroVo.Codecs.CodecFactories;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

namespace WelroVo
{
    internal static partial class Utils
    {
        internal class ExceptionHolder
        {
            public Exception e;
        }

        /// <summary>
        /// Reports its byte array's length as its size, so data must be non-null before SizeInBytes
        /// is read.
        /// </summary>
        internal class CacheableByteArray : CacheableItem
        {
            internal byte[] data;

            public CacheableByteArray(byte[] p)
            {
                data = p;
            }

            public override int SizeInBytes
            {
                get { return data.Length; }
            }
        }

        public static short[] RentShortArray(int bufferSize)
        {
            return RentArray<short>(bufferSize);
        }

        private static T[] RentArray<T>(uint bufferSize)
        {
            return RentArray<T>((int)bufferSize);
        }

        /// <summary>
        /// Rented arrays can be longer than requested, so callers must track their own length
        /// rather than buffer.Length. Each rented array goes back through ReturnArray.
        /// </summary>
        internal static T[] RentArray<T>(int bufferSize)
        {
            return ArrayPool<T>.Shared.Rent(bufferSize);
        }

        internal static void ReturnArray<T>(T[] buffer)
        {
            ArrayPool<T>.Shared.Return(buffer);
        }

        internal class CachableArray<T>
        {
            static readonly List<CachableArray<T>> list;

            private static readonly object LockObject;

            static CachableArray()
            {
                list = new List<CachableArray<T>>();
                LockObject = new object();
            }

            /// <summary>
            /// The reference is weak, so a listed array can still be collected; a collected one
            /// then reports Size 0 and never matches a positive length.
            /// </summary>
            private WeakReference dataref;
            private int Size
            {
                get { T[] x = dataref.Target as T[]; if (x != null) return x.Length; return 0; }
            }

            public static void Add(T[] p)
            {
                // Arrays under 1024 elements are not cached, and an array already listed by
                // reference is skipped.
                if (p.Length < 1024)
                    return;

                object locker = LockObject;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(locker, ref lockTaken);
                    foreach (var item in list)
                    {
                        if (item.dataref.Target == p)
                        {
                            return;
                        }
                    }
                    list.Add(new CachableArray<T>() { dataref = new WeakReference(p) });
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(locker);
                    }
                }
            }

            public static T[] FindItem(long length)
            {
                if (list.Count == 0)
                    return null;


                object locker = LockObject;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(locker, ref lockTaken);
                    // Accepts sizes in [length, 2*length). For length 3000, arrays of 3000 to 5999
                    // qualify; the smallest is taken and removed from the list before it is
                    // returned.
                    long l2 = length * 2;
                    var cmlist = list.Where(x => (x.Size >= length && x.Size < l2));
                    if (cmlist.Any())
                    {
                        var item = cmlist.OrderBy(x => x.Size).First();
                        list.Remove(item);
                        return item.dataref.Target as T[];
                    }
                    else
                    {
                        return null;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(locker);
                    }
                }
            }

        }

        /// <summary>
        /// A xorshift generator with fixed seeds, so every instance yields the same sequence. Next
        /// shifts the four-word state along and returns the new last word.
        /// </summary>
        internal class Prng
        {
            uint x = 27765142;
            uint y = 1971625;
            uint z = 176524;
            uint w = 15122907;

            public uint Next()
            {
                uint t = x ^ (x << 11);
                x = y;
                y = z;
                z = w;
                return w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));
            }
        }

        internal static bool IsLicenceToken(string val)
        {
            // True only when the pattern matches exactly once in val.
            return LicTokenRegex.Matches(val).Count == 1;
        }

        public static bool IsVideoFormat(string format)
        {
            // The match is by substring on the upper-cased format, so identifiers are expected in
            // upper case.
            // The video factory and its format list come with the FFmpeg adapter, which is not
            // shipped; the callers name every video format as "VIDEO/...".
            return format.ToUpper().Contains("VIDEO/");
        }
    }
}
