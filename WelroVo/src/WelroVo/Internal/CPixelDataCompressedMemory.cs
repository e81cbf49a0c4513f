/*
 * Holds compressed pixel data as in-memory fragments grouped by frame, filled either from one byte
 * array or from encapsulated items read off an association. Reading takes the basic offset table
 * and then each item in turn, repairs byte-swapped baseline JPEG items, and hands the result to a
 * global hook that may rewrite the fragments through ValidateFragments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using WelroVo.EventArguments;
using WelroVo.IO;

namespace WelroVo.Internal
{
	class CPixelDataCompressedMemory : CPixelDataCompressed , IMemoryData
	{
		internal CPixelDataCompressedMemory(string TS) :
			base(TS)
		{
		}

		public void SetData(object d, string TS, DicomDataSet parent, bool ForceCopy)
		{
			FragmentsByFrame.Clear();
			AddFragment(d as byte[]);
		}

		internal override int ReadFragments(int Frame1)
		{
			int Frame=0;
			// Single-fragment transfer syntaxes keep all frames in entry 0; otherwise frame 1 maps
			// to index 0, and a missing or empty entry throws 708.
			if (Utils.IsSingleFragment(SourceTransferSyntax))
				Frame=0;
			else
				Frame=Frame1-1;
			lock (this)
			{
				if (FragmentsByFrame.Count<=Frame) throw new DicomException(708,Frame1.ToString());
				if (FragmentsByFrame[Frame].Count<=0) throw new DicomException(708,Frame1.ToString());
			}
			return Frame;
		}

		internal override CPixelData Clone(bool deep)
		{
			CPixelDataCompressedMemory c=MemberwiseClone() as CPixelDataCompressedMemory;
			if (deep)
			{
				DeepCloneCompressed(c);
				CPixelData.ClearCacheForClone(c);
			}
			return c;
		}

		internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent,uint len)
		{
			uint keylen=0;
			uint total=ExchangeBOT(a,d,parent,ref keylen);
			if (d==Direction.READ)
			{
				ushort gr=0xE000;
				// The loop ends at the first marker that is not an item, or when the message has
				// no more data.
				while (gr==0xE000 && a.MoreMessage())
				{
					uint L=0;
					long streamstart=a.totalin;
					total+=a.ExchangeStartMarker(d,ref gr,ref L);
					if (gr==0xE000)
					{
						byte[] b=Utils.NewByte(L);
						int start=0;
						total+=a.Exchange(d,b,ref start,L,DataType.DATA,0);
						//fix byte-swapped JPEG data
						if (L>=2 && b[0]!=0xFF && b[1]==0xFF && SourceTransferSyntax==(string)UIDs.TransferSyntaxes.JPEGBaseline)
						{
							// An item starting D8 FF has each byte pair swapped, giving FF D8;
							// with an odd length the last byte stays in place.
							for (int i=0;i+1<b.Length;i+=2)
								Utils.Swap(ref b[i],ref b[i+1]);
						}
						AddFragmentToFrame(new Fragment(b),streamstart);
					}
				}
				DicomGlobal.OnValidateFragments(this,parent);
			}
			else
				total+=WriteFragments(a,d,parent);
			return total;
		}

		internal void ValidateFragments(Action<ValidateFragmentsArgs> ValidateFragments, DicomDataSet parent)
		{
			List<List<Stream>> newfragmentlist=new List<List<Stream>>();
			//Clone each frame to create an entirely new fragment stream list.
			foreach (var fragments in FragmentsByFrame)
			{
				// Only the lists are new; the streams are shared with the existing fragments.
				newfragmentlist.Add(new List<Stream>(fragments.Select(s => s.Stream)));
			}
			ValidateFragmentsArgs args= new ValidateFragmentsArgs { Fragments=newfragmentlist };
			if (BasicOffsetTableRead!=null)
				args.BasicOffsetTable=BasicOffsetTableRead.Clone() as UInt32[];
			args.DataSet=parent;
			ValidateFragments(args);
			// Without Modified set, any edits are ignored; otherwise fragments are rebuilt from
			// args, each covering its whole stream.
			if (!args.Modified)
				return;
			BasicOffsetTableRead=args.BasicOffsetTable;
			FragmentsByFrame.Clear();
			foreach (var frameFragments in args.Fragments)
			{
				List<Fragment> frame=new List<Fragment>();
				FragmentsByFrame.Add(frame);
				foreach (var s in frameFragments)
				{
					frame.Add(new Fragment(s,0,s.Length));
				}
			}
		}
	}
}
