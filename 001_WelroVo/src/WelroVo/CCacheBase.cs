using System;

namespace WelroVo
{
	internal abstract class Cacheable
	{
		DateTime xd;

		protected Cacheable()
		{ }

		public abstract int SizeInBytes { get; }

		public DateTime LastUsed { get { return xd; } set { xd = value; } }
	}



	internal class CacheArray<T> : CacheBase<T> where T : Cacheable
	{
		private readonly WeakReference[] array;

		internal CacheArray(long n)
		{
			array = new WeakReference[n];
		}

        protected override bool Cleanable => true;

        public T this[int n]
		{
			get
			{
                // An empty slot gives null without touching the usage time.
                if (array == null || array[n] == null) return default;
                // The target may already have been collected, in which case the result is null.
                T tData = array[n].Target as T;
				UsedNow(tData);
				return tData;
			}
			set
			{
				// The old entry is released before being replaced.
				RemoveFromHardList(array[n]);
				UsedNow(value);
				array[n] = new WeakReference(value);
			}
		}
	}
}
