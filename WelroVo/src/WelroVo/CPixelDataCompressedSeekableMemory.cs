using System;
using System.Collections.Generic;

using WelroVo.IO;
using WelroVo.Internal;
using static WelroVo.CPixelData;
using static WelroVo.Utils;

namespace WelroVo {

    /// <summary> 
    /// Compressed pixel data coming in off the disk is decoded through the 
    /// instance of this class. The set of Fragment objects is initialized,
    /// which allows on-demand decoding of individual frames.
    /// </summary>

    internal class CPixelDataCompressedSeekableMemory : CPixelDataCompressed,IMemoryData  {

        protected CRefCountedStream DelayedStream;

        private int lastframeread; 
        private long lastpos;   

        // This is a weird thing happening. sometimes it seems to have been useful to have fragment
        // relative offsets, and sometimes absolute offsets.
        private long MappedStartOffset;

        public CPixelDataCompressedSeekableMemory(UIDString TS) : base(TS) { }

        internal override CPixelData Clone(bool deep) {
            CPixelDataCompressedSeekableMemory c = MemberwiseClone() as CPixelDataCompressedSeekableMemory;
            if(!deep) return c;
            DeepCloneCompressed(c);
            if(DelayedStream != null && c != null) c.DelayedStream = DelayedStream.Copy();
            ClearCacheForClone(c);
            return c;
        } // gives you a clone

        /// <summary>
        /// Reading normally scans every fragment; a quick read instead keeps only the offset table
        /// and defers scanning until a frame is requested.
        /// </summary>
        internal override uint Transfer(CAssociationBase a,Direction d,DicomDataSet parent,uint len) {
            uint u=0,n;  bool done=false;
            CAssociationFile af=null;
            bool quickread = a.IsSeekable() && a.Depth <= 0 && DicomGlobal.GetRegWord("DisableQuickRead",0) == 0;

            n=ExchangeBOT(a,d,parent,ref u);
            // With an empty offset table there is nothing to locate frames by, so every fragment
            // must be scanned now.
            if(u==0) quickread=false;

            if(d!=Direction.READ) {
                n+=WriteFragments(a,d,parent);
                return n;
            }

            af=a as CAssociationFile;
            if(af!=null) {
                System.IO.Stream s=parent.OurFileStream ?? af.StreamCopy();
                SetDelayedStream(s,af.totalin);
                if(quickread) {
                    MappedStartOffset=af.totalin;
                    // When the table has two or more entries, the second entry is checked against
                    // the length of the first fragment item read from the file; if the table
                    // points before that fragment ends it is dropped and a full scan is done.
                    if(u>4) {
                        uint second=BitConverter.ToUInt32(Utils.BytesAt(DelayedStream,MappedStartOffset+4,4u),0);
                        if(BasicOffsetTableRead[1]<second) { BasicOffsetTableRead=null; quickread=false; }
                    }
                    if(quickread) {
                        // On a quick read the association is marked finished, leaving the
                        // fragments unread in the stream.
                        af.MarkFinished();
                        return 0;
                    }
                }
            }

            while(!done && a.MoreMessage()) {
                long pos=af.totalin;
                Fragment f=new Fragment((System.IO.Stream)DelayedStream,ref pos,ref done);
                // Fragment offsets are stored relative to the start of the fragment data.
                if(!done) AddFragmentToFrame(f,af.totalin-MappedStartOffset);
                af.totalin=pos;
                af.Seek(af.totalin,d);
            }
            return n;
        }


        private void SetDelayedStream(System.IO.Stream s,long StartOffset) { 
            DelayedStream=new CRefCountedStream(s);
            MappedStartOffset=StartOffset;
            lastpos=MappedStartOffset;
         }

        internal override int ReadFragments(int Frame1) {
            int f=Frame1-1;
            if(Utils.IsSingleFragment(SourceTransferSyntax)) f=0;

            CPixelDataCompressedSeekableMemory pixdata = this;
            bool monitor=false;

            try {
              // The lock keeps concurrent frame requests from interleaving reads on the shared
              // stream and appending frames out of order.
              System.Threading.Monitor.Enter(pixdata,ref monitor);
              // Frames already scanned are returned at once, so each frame is only read from the
              // stream once.
              if(FragmentsByFrame.Count > f && FragmentsByFrame[f].Count > 0) { return f; }

              if(BasicOffsetTableRead == null) throw new DicomException(708,Frame1.ToString()); //corrupt with no BOT
              int LastKnownPopulatedFrame;
              long last;
              // For a frame beyond the offset table, scanning resumes from where the previous call
              // stopped instead of seeking.
              if(BasicOffsetTableRead.Length > f)  {  
                 last=BasicOffsetTableRead[f]+MappedStartOffset;
                 LastKnownPopulatedFrame=f;
              } else {
                 last=lastpos;
                 LastKnownPopulatedFrame=lastframeread;
              }

              for(int i=LastKnownPopulatedFrame;i<=f; i++) {  
                 bool done=false;
                 List<Fragment> l = new List<Fragment>(); 
                 // A frame's fragments end where the next frame's offset begins; the last frame
                 // runs to the sequence delimiter.
                 long limit = (BasicOffsetTableRead != null && BasicOffsetTableRead.Length > i+1)
                              ? BasicOffsetTableRead[i+1]+MappedStartOffset
                              : long.MaxValue;
                 while(!done && last < limit) { // limit is either the next frame or the end of the fragments
                    Fragment fs = new Fragment((System.IO.Stream)DelayedStream,ref last,ref done); 
                    if(!done) l.Add(fs); 
                 }
                 // Frames may be asked for in any order, so each list goes to its own frame's slot.
                 while(FragmentsByFrame.Count <= i) FragmentsByFrame.Add(new List<Fragment>());
                 FragmentsByFrame[i] = l; 
              }

              // Remembering the position lets the next call continue scanning from here.
              lastpos=last;
              lastframeread=Frame1;

            } finally { 
              if(monitor) System.Threading.Monitor.Exit(pixdata);                
            }
            return f;
        }

        public void SetData(object d,string TS,DicomDataSet parent,bool ForceCopy)  {
            throw new NotSupportedException();
        }

        }
}
