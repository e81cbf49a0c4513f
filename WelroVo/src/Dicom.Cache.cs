/*
 * Keeps time-limited caches of items. Each cache registers itself weakly in a per-type list, and
 * items carry a last-used timestamp. A once-a-second timer drops items older than
 * DicomGlobal.DisplayCacheTime and trims caches to their most recent maxCount items. Static fields
 * exist once per closed generic type, so each T gets its own registry, timer and lock reference.
 * All list changes happen under GetSyncRoot, and RemoveItem(ref int) frees memory on demand by
 * evicting the oldest items first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;
using WelroVo;
using System.Threading;
using System.Drawing;
using System.Security.Cryptography;

abstract class CacheBase<T> where T: CacheableItem
{
    /// <summary>
    /// Caches are held weakly so they can be collected without unregistering; the compacting
    /// RemoveItem removes the dead entries later.
    /// </summary>
    static List<WeakReference> all = new List<WeakReference>();
    /// <summary>
    /// Held in a static field so the timer stays referenced and keeps firing.
    /// </summary>
    static Timer timer;
    protected List<WeakReference> dependents;

    static object syncObject = DicomMediaUtilities.CacheLock;

    List<T> items = new List<T>();
    /// <summary>
    /// A negative value means no count limit. Zero or more makes checkCache keep at most that many
    /// most recently used items, so zero empties the cache on each tick.
    /// </summary>
    internal int maxCount = -1;

    static CacheBase()
    {
        try
        {
            // Fires after one second and then every second on a thread-pool thread; a failure is
            // logged so the type initializer does not throw.
            timer = new Timer(new TimerCallback(checkCache), null, 1000, 1000);
        } catch (Exception ex)
        {
            DicomLogger.LogExceptionChain(null, ex, "CacheBase constructor exception for " + typeof(T));
        }
    }

    protected CacheBase()
    {
        lock (GetSyncRoot())
        {
            all.Add(new WeakReference(this));
        }
    }

    abstract protected bool IsEnabled
    {
        get;
    }

    static protected object GetSyncRoot()
    {
        return syncObject;
    }

    static protected void SetSyncRoot(object value)
    {
        // Every lock in the class fetches its object through GetSyncRoot, so later calls for this
        // T lock on the new object.
        syncObject = value;
    }

    static private string Name
    {
        get
        {
            // Takes the last dot-separated segment of the type name for the log line.
            string[] parts = typeof(T).ToString().Split('.');
            return parts[parts.Length - 1];
        }
    }

    internal static int GetTotalSize()
    {
        int count = 0;

        lock (GetSyncRoot())
        {
            foreach (WeakReference reference in all)
            {
                // Only registered caches that are ItemCache<DecodedFrame> are counted; others add
                // nothing.
                ItemCache<DecodedFrame> cacheBase = reference.Target as ItemCache<DecodedFrame>;
                if (cacheBase != null)
                {
                    for (int i = cacheBase.items.Count - 1; i >= 0; i--)
                    {
                        count += cacheBase.items[i].SizeInBytes;
                    }
                }

            }
        }
        return count;
    }

    protected void AddItem(T item)
    {
        // A cache time of zero disables caching, so nothing is stored.
        if (DicomGlobal.DisplayCacheTime.TotalSeconds == 0)
            return;

        lock (GetSyncRoot())
        {
            if (item != null)
            {
                // A duplicate is not added twice but still gets its timestamp refreshed below.
                if (!items.Contains(item))
                {
                    items.Add(item);
                }

                item.LastUsed = DateTime.Now;
            }


        }
    }

    protected void ClearItems()
    {
        lock (GetSyncRoot())
        {
            items.Clear();
        }
    }

    protected void RemoveItem(WeakReference weak)
    {
        if (weak == null)
            return;
        T key = weak.Target as T;
        // A collected target is ignored.
        if (key == null)
            return;
        lock (GetSyncRoot())
        {
            if (!items.Contains(key))
                return;

            items.Remove(key);
        }

    }

    private static void checkCache(object state)
    {
        CacheBase<T> cache = null;
        IEnumerable<T> enumeration;
        int size = 0;

        DateTime dt = DateTime.Now;

        lock (GetSyncRoot())
        {
            foreach (WeakReference weak in all)
            {
                cache = weak.Target as CacheBase<T>;
                if (cache == null)
                    continue;

                // With a 30-second cache time, an item last used 10 seconds ago stays and one used
                // 40 seconds ago is dropped.
                enumeration = from item in cache.items
                              where item.LastUsed + DicomGlobal.DisplayCacheTime > dt
                              select item;

                // See if the cache should be limited by number of items
                if (cache.maxCount >= 0)
                {
                    enumeration = enumeration.OrderByDescending(item => item.LastUsed).Take(cache.maxCount);
                }

                // The query is materialized into a new list that replaces the old one.
                cache.items = enumeration.ToList<T>();

                if (cache.dependents != null && cache.IsEnabled)
                    RemoveItem(ref cache.dependents);
            }

            // Compacts the registry itself after every cache has been pruned.
            RemoveItem(ref all);

        }

        DicomLogger.LogEntry(null, ProcessPhase.Unset, LogLevel.CACHE, "Cache used by " + Name + " = " + size.ToString());

    }

    /// <summary>
    /// This function will remove the empty weak references from a list once enough of them have accumulated
    /// </summary>
    protected static void RemoveItem(ref List<WeakReference> cacheRefs)
    {
        int threshold = 4;
        int minimum = 10;

        if (cacheRefs.Count < minimum)
            return;

        int dead = 0;

        lock (GetSyncRoot())
        {
            foreach (WeakReference weakRef in cacheRefs)
            {
                if (!weakRef.IsAlive)
                    dead++;
            }

            if (dead < minimum)
                return;

            // With 60 references and 12 dead, 60/4 is 15, so nothing happens; with 16 dead the
            // list is rebuilt with the 44 live ones, and the ref parameter replaces the caller's
            // field.
            if (dead >= (cacheRefs.Count / threshold))
            {
                List<WeakReference> temp = new List<WeakReference>();
                foreach (WeakReference weakRef in cacheRefs)
                {
                    if (weakRef.IsAlive)
                        temp.Add(weakRef);
                }
                cacheRefs = temp;
            }
        }
    }
    internal static void RemoveItem(ref int bytesToFree)
    {

        DateTime limit;
        CacheBase<T> cacheBase = null;
        int j;

        lock (GetSyncRoot())
        {
            var seconds = (int)DicomGlobal.DisplayCacheTime.TotalSeconds;

            // Passes run from the full cache time down to zero, each with a later cutoff, so the
            // oldest items go first; the final pass, with a cutoff of now, removes everything
            // left.
            while (seconds >= 0)
            {
                limit = DateTime.Now.AddSeconds(-seconds);

                foreach (WeakReference weak in all)
                {

                    cacheBase = weak.Target as CacheBase<T>;
                    if (cacheBase == null)
                        continue;

                    // remove the items not used since the limit
                    for (j = cacheBase.items.Count - 1; j >= 0; j--)
                    {
                        if (cacheBase.items[j].LastUsed <= limit)
                        {
                            bytesToFree -= cacheBase.items[j].SizeInBytes;
                            cacheBase.items.RemoveAt(j);

                            // Eviction stops only once the total drops below zero, so exactly zero
                            // keeps evicting. If all passes finish, bytesToFree holds the amount
                            // that could not be freed.
                            if (bytesToFree < 0)
                                return;
                        }
                    }

                }

                seconds--;
            }
        }
    }

}
