/*
 * Reassembles JPEG2000 data bins from byte-range entries sorted by start offset into a reused
 * stream that records completeness and layer count. BinID decodes a bin header from a VBAS value,
 * and BinSet keeps bins by number, creating each one only once.
 */
using System.Collections.Generic;
using System.IO;

namespace WelroVo.InternalCodecs.JPEG2000 {
	internal class Bin {
		public SortedList<int,BinEntry> Entries=new SortedList<int,BinEntry>();
		public int Layer;

		private readonly BinStream ms=new BinStream();
		private long pos=0;

		/// <summary>
		/// Appends only entries that start exactly at pos, so a later call adds just the new
		/// contiguous data. Entries starting earlier are skipped, and a gap stops the loop and
		/// marks the result incomplete.
		/// </summary>
		public BinStream ToStream() {
		bool isComplete=ms.Complete;
		int layers=ms.Layers;
		foreach (var e in Entries.Values) {
			if (e.start<pos) {continue;}
			if (e.start>pos) {isComplete=false; break;}
			ms.Position=pos;
			ms.Write(e.data,0,(int)e.length);
			pos+=e.length;
			isComplete=e.complete;
			layers=e.layers;
		}

		ms.Position=0;
		ms.Complete=isComplete;
		ms.Layers=layers;
		return ms;
		}
	}

	internal class BinEntry {
		public byte[] data;
		public long start;
		public long length;
		public bool complete;
		public int layers;

		public BinEntry(byte[] d,long s,long l,bool c,int ls) {
			data=d; start=s; length=l; complete=c; layers=ls;
		}
	}

	internal class BinID {
		public AdditionalVBASType AdditionalVBAS;
		public long ID;
		public bool isEOR;
		public bool last;

		/// <summary>
		/// The top two bits of the value give the additional type, the next bit the last flag, and
		/// the rest the ID. isEOR holds only for a zero value of length 7.
		/// </summary>
		public static BinID Read(Stream s) {
			VBAS v=VBAS.Read(s);
			return new BinID {
				AdditionalVBAS=(AdditionalVBASType)(int)(v.value>>(v.length-2)),
				last=((v.value>>(v.length-3))&1)==1,
				isEOR=(v.value==0)?(v.length==7):false,
				ID=v.value&~(7<<(v.length-3)),
			};
		}
	}

	internal class BinSet {
		public Dictionary<int,Bin> bins=new Dictionary<int,Bin>();
		public void Create(int number) {
			if (!bins.ContainsKey(number)) {
				bins[number]=new Bin();
			}
		}
	}

	internal class BinStream:MemoryStream {
		public BinStream() {
		}

		private bool complete=false;
		private int layers=0;

		internal bool Complete {
			get {return complete;}
			set {complete=value;}
		}

		internal int Layers {
			get {return layers;}
			set {layers=value;}
		}
	}
}
