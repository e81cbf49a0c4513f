/*
 * Keeps items only through weak references, so collected ones drop out of lookups. Add and Find,
 * under LockObject, pass each touched item to UsedNow.
 */
using System;
using System.Collections.Generic;

namespace WelroVo
{
    class CacheCollection<T> : CacheBase<T> where T : Cacheable, IComparable<T>
    {
        public CacheCollection(int max)
        {
            WeakList = new List<WeakReference>();

            MaxSize = max;
        }

        protected override bool Cleanable => true;

        public void Add(T x)
        {
            lock(LockObject)
            {
                WeakList.Add(new WeakReference(x));

                UsedNow(x);
            }
        }

        public void Clear() {
            lock(LockObject)
            {
            WeakList.Clear();

                ClearHardList();
            }
        }

        /// <summary>
        /// Returns the first still-live item whose CompareTo with x is zero, or null; dead
        /// references are skipped, not removed.
        /// </summary>
        public T Find(T x)
        {
            T target = null;

            lock (LockObject)
            {
                foreach(var w in WeakList)
                {
                    target = w.Target as T;

                    if (target != null && target.CompareTo(x) == 0)
                    {
                        UsedNow(target);

                        return target;
                    }
                }
            }


            return null;
        }
    }
}
