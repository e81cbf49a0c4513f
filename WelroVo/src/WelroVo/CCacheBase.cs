/*
 * Cached items sit in indexed slots through weak references, so one can be collected once nothing
 * else holds it; Get and Set both pass items on to the base cache.
 */
using System;

namespace WelroVo
{
	internal abstract class CacheableItem
	{
		DateTime xd;

		protected CacheableItem()
		{ }

		public abstract int SizeInBytes { get; }

		public DateTime LastUsed { get { return xd; } set { xd = value; } }
	}



	internal class ItemCache<T> : CacheBase<T> where T : CacheableItem
	{
		private readonly WeakReference[] slots;

		internal ItemCache(long n)
		{
			slots = new WeakReference[n];
		}

        protected override bool IsEnabled => true;

        public T Get(int n)
		{
                // An empty slot yields null, and an index outside 0 to n-1 throws.
                if (slots == null || slots[n] == null) return default;
                T tData = slots[n].Target as T;
				AddItem(tData);
				return tData;
		}

		public void Set(int n, T value)
		{
				RemoveItem(slots[n]);
				AddItem(value);
				slots[n] = new WeakReference(value);
		}
	}
}
