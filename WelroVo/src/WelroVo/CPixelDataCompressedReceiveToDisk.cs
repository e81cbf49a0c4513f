/*
 * Copies an incoming compressed pixel data element from the network association to the dataset's
 * receive-to-disk association while noting where each piece lands in the disk stream. The first
 * item is read as a list of 32-bit frame offsets, and each later item is recorded as a Fragment at
 * its disk offset before its bytes are copied across. Writing and mock-writing are left to the
 * base class.
 */
using System;
using System.Collections.Generic;

using WelroVo.IO;

using static WelroVo.CPixelData;
using static WelroVo.Utils;

namespace WelroVo {

    /// <summary>
    /// Compressed pixel data coming in off the wire, remains in native
    /// fragmented format as received.
    /// </summary>
    internal class CPixelDataCompressedReceiveToDisk : CPixelDataCompressedDisk {
        /// <summary>
        /// Disk stream that the recorded fragments and the delayed stream point into; its offsets
        /// are expected to match b.totalout.
        /// </summary>
        private readonly System.IO.Stream stream;
        internal CPixelDataCompressedReceiveToDisk(System.IO.Stream fs,string TS) : base(TS) { 
            stream=fs;
        }

        /// <summary>
        /// Reads items for as long as the start marker tag is 0xE000, and echoes each marker to
        /// disk before looking at it. For example, a first item with u=8 yields two offsets, and a
        /// following item with u=1000 becomes a fragment at the current disk position.
        /// </summary>
        internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len) {

            ushort e;  uint u,n=0;  bool GotBOT=false;
            CAssociationBase b=parent.ReceiveToDiskAssociation;

            switch(d) {
             // The header goes out with uint.MaxValue as an undefined length, because the total
             // size is unknown until the end marker arrives.
             case Direction.READ:    n+=WritePixelHeader(b,uint.MaxValue);
                                    e=0xE000; u=0;
                                    while(e==0xE000) {
                                        n+=a.ExchangeStartMarker(d,ref e,ref u);
                                        // The end marker is written too, so the disk copy keeps
                                        // its terminator.
                                        b.ExchangeStartMarker(Direction.WRITE,ref e,ref u);
                                        if(e!=0xE000) break;
                                        if(!GotBOT) {
                                            List<uint> bot=new List<uint>();
                                            for(int i=0;i<u/4;i++) {
                                                uint offset=0;
                                                a.Exchange(d,ref offset,DataType.DATA,0u);
                                                b.Exchange(Direction.WRITE,ref offset,DataType.DATA,0u);
                                                bot.Add(offset);
                                            }
                                            // Only the first item is treated as the offset table,
                                            // however many items follow.
                                            BasicOffsetTableRead=bot.ToArray();
                                            GotBOT=true;
                                            // Offsets taken after the table is written give the
                                            // disk position where fragment data begins.
                                            SetDelayedStream(stream,b.totalout,0L);
                                        } else {
                                            // The fragment is registered before the copy, so
                                            // b.totalout still holds its starting offset.
                                            AddFragmentToFrame(new Fragment(stream,b.totalout,u),b.totalout);
                                            a.CopyTo(b,u);
                                        }
                                        n+=u;
                                    }
                                    // Flushes the remaining buffered data to disk once the
                                    // terminating marker has been seen.
                                    b.Flush(DataType.DATA,Direction.WRITE,true);
                                    break;
             case Direction.WRITE:
             case Direction.MOCKWRITE: base.Transfer(a,d,parent,len);
                                    break;
                }
            return n;
        }

        internal override void ChangeFileToReadMode() { //#42
            CRefCountedStream.ChangeFileToReadMode(ref DelayedStream);
        }

        }
}
