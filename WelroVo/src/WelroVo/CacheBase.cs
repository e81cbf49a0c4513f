/*
 * Keeps recently used Cacheable items alive behind weak references by also pinning them in a
 * per-cache hard list. Each instance registers itself in a static list, and subclasses call
 * UsedNow to pin an item and stamp its LastUsed time. A timer, started once per closed type T,
 * fires every second: it trims each live cache's hard list to items used within DisplayCacheTime,
 * capped at MaxSize, and prunes dead weak references. Release frees pinned items across caches,
 * oldest first, until a byte amount is covered. All shared state is guarded by LockObject.
 */
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WelroVo.Enums;

namespace WelroVo
{
    abstract class CacheBase<T> where T : Cacheable
    {
        /// <summary>
        /// Static fields of a generic class are separate for each type argument, so each T gets its
        /// own registry and timer; weak references let registered caches still be collected.
        /// </summary>
        static List<WeakReference> ListOfCaches = new List<WeakReference>();
        static Timer timer;
        static object xe;

        protected List<WeakReference> WeakList;
        List<T> HardList = new List<T>();
        abstract protected bool Cleanable { get; }
        /// <summary>
        /// Minus one means unlimited; zero or more keeps only that many most recently used items on
        /// each timer tick.
        /// </summary>
        internal int MaxSize = -1;

        static CacheBase()
        {
            xe = Utils.CacheReduceLock;
            try
            {
                // First tick after one second, then every second.
                timer = new Timer(ClearHardLinks, null, 1000, 1000);
                var items = typeof(T).ToString().Split('.');
            }
            catch(Exception x)
            {
                CLogger.LogException((ILoggable)null, x, "CacheBase constructor exception for "+ typeof(T)?.ToString());
            }
        }

        protected CacheBase()
        {
            // The timer thread enumerates ListOfCaches under the same lock, so adding without it
            // could break that enumeration.
            lock (LockObject)
            {
                ListOfCaches.Add(new WeakReference(this));
            }
        }

        protected static object LockObject
        {
            get => xe;
            set => xe = value;
        }

		static string TypeName
		{
			get
			{
				var items = typeof(T).ToString().Split('.');
				// For example "A.B.Image" gives "Image".
				return items[items.Length - 1];
			}
		}

		internal static int Total
        {
            get
            {
                var v = 0;
                lock (LockObject)
                {
                    foreach (var w in ListOfCaches)
                    {
                        // Only registered caches that are CacheArray<PixelContent> are summed; any
                        // other cache is skipped.
                        var c = w.Target as CacheArray<PixelContent>;
                        if (c == null) continue;
                        for (var i = c.HardList.Count - 1; i >= 0; i--)
                        {
                            v += c.HardList[i].SizeInBytes;
                        }
                    }
                }
                return v;
            }
        }

        protected void UsedNow(T x)
        {
            // A zero cache time turns pinning off, so items are held only weakly. The Contains
            // check keeps duplicates out, while LastUsed is refreshed either way.
            if (DicomGlobal.DisplayCacheTime.TotalSeconds != 0 && x != null)
            {
                lock (LockObject)
                {
                    if (!HardList.Contains(x))
                    {
                        HardList.Add(x);
                    }
                    x.LastUsed = DateTime.Now;
                }
            }
        }

        protected void ClearHardList()
        {
            lock (LockObject)
            {
                HardList.Clear();
            }
        }

        protected void RemoveFromHardList(WeakReference x)
        {
            var temp = x?.Target as T;
            if (temp != null)
            {
                lock (LockObject)
                {
                    if (HardList.Contains(temp)) HardList.Remove(temp);
                }
            }
        }

        static void ClearHardLinks(object x)
        {
            var total = 0;
            var now = DateTime.Now;
            lock (LockObject)
            {
                foreach (var w in ListOfCaches)
                {
                    var cache = w.Target as CacheBase<T>;
                    if (cache != null)
                    {
                        // The comparison is strict, so with 30 seconds an item used exactly 30
                        // seconds ago is dropped. The query is lazy and is run by ToList below.
                        var kept = cache.HardList.Where(h => h.LastUsed + DicomGlobal.DisplayCacheTime > now);
                        if (cache.MaxSize >= 0)
                            kept = kept.OrderByDescending(h => h.LastUsed).Take(cache.MaxSize);
                        cache.HardList = kept.ToList();

                        if (cache.WeakList != null && cache.Cleanable) Clean(ref cache.WeakList);
                    }
                }
                Clean(ref ListOfCaches);
            }

            CLogger.Log((ILoggable)null, Direction.READ, LogLevel.CACHE, "Cache used by "+ TypeName + " = " + total.ToString());
        }

        protected static void Clean(ref List<WeakReference> list)
        {
            // A rebuild needs at least 10 entries, at least 10 dead, and at least a quarter dead:
            // 40 entries with 10 dead rebuilds, 60 with 12 dead does not, since 12 is below 15.
            var releasedFromHeap = 4;
            var maxLength = 10;
            if (list.Count >= maxLength)
            {
                var count = 0;
                lock (LockObject)
                {
                    foreach (var w in list)
                    {
                        if (!w.IsAlive) count++;
                    }
                    if (count >= maxLength && count >= list.Count / releasedFromHeap)
                    {
                        var l = new List<WeakReference>();
                        foreach (var w in list)
                        {
                            if (w.IsAlive) l.Add(w);
                        }
                        // Replacing the list through ref updates the caller's field.
                        list = l;
                    }
                }
            }
        }

        internal static void Release(ref int p)
        {
            lock(LockObject)
            {
                // Cutoffs step from the full cache time down to zero, so items idle longest go
                // first; with 3 seconds, passes use now minus 3, 2, 1, then 0.
                var x = (int)DicomGlobal.DisplayCacheTime.TotalSeconds;
                while (x >= 0)
                {
                    var now = DateTime.Now;
                    var cutOff = now.AddSeconds(-x);
                    foreach (var w in ListOfCaches)
                    {
                        var c = w.Target as CacheBase<T>;
                        if (c != null)
                        {
                            for (var i = c.HardList.Count - 1; i >= 0; i--)
                            {
                                if (c.HardList[i].LastUsed <= cutOff)
                                {
                                    p = p - c.HardList[i].SizeInBytes;
                                    c.HardList.RemoveAt(i);
                                    // Stops once the removed sizes exceed p, leaving p negative;
                                    // otherwise p returns holding what could not be freed.
                                    if (p < 0) return;
                                }
                            }
                        }
                    }
                    x--;
                }
            }
        }
    }
}
