/*
 * Holds uncompressed pixel data as one raw byte buffer and unpacks single frames from it on
 * request. Transfer reads the element into RawPixelData and skips any surplus bytes, or hands
 * writing to WriteUncompressed; Length sets the expected size for both directions.
 * UncompressedAddressNative then decodes one frame, converting YBR samples to RGB or unpacking
 * monochrome samples of any bit width from a little-endian bit stream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WelroVo.Internal;
namespace WelroVo{
    internal class CPixelDataUncompressedMemoryGeneric:CPixelDataUncompressedMemoryBase
    {
        private Array[] CachedData;
        protected byte[] RawPixelData;

        protected override uint WriteUncompressed(IO.CAssociationBase a, Direction d,DicomDataSet parent){
            int i=0;
            // Writes the whole buffer from index 0 with the even-padded size from Length, so bytes
            // past that size are not sent.
            return a.Exchange(d,(Array)RawPixelData,ref i,Length(parent,a.CurrentTransferSyntax),DataType.DATA,SwapLen());
        }
        internal override uint Length(DicomDataSet parent,string TransferSyntax)
        {
            // Rounds the total bits up to whole bytes, then clears bit 0 to force an even length:
            // 100 bits in one frame gives (100+15)/8=14.
            return (uint)((((ulong)parent.BasicExpandedFrameLengthInBits*(ulong)parent.FrameCount)+15)/ 8)&0xfffffffe;
        }
        internal override uint  Transfer(IO.CAssociationBase a, Direction d,DicomDataSet parent, uint len) {
            uint totlen=0;
            int FrameCount=parent.FrameCount;
            int frame0=0;
            uint sublen;
            uint framelen=(uint)Length(parent,a.CurrentTransferSyntax);
            bool SomethingToWrite=true;
            CAssociationStore a1=a as CAssociationStore;
            // For a store, sublen is the number of bytes left after the current read or write
            // position; when that is at least len, framelen is set to len so the element is taken
            // at its declared size.
            if(a1!=null){
                long RealLength=a1.GetLength();
                sublen=(uint)(RealLength-(d==Direction.READ ? a.totalin : a.totalout));
                SomethingToWrite=sublen<len;
                if(!SomethingToWrite)
                    framelen=len;
            }
            // Error 502 is raised when a declared length is shorter than the computed pixel data
            // and more than len bytes remain.
            if(len<framelen&&SomethingToWrite)
                throw new DicomException(502);
            totlen=0;
			switch(d){
				case Direction.READ:
				{
					AllocateStorage(FrameCount,parent);
                    // With SomethingToWrite false, framelen already equals len, so the buffer
                    // holds exactly the declared element.
                    RawPixelData=Utils.New<byte>(SomethingToWrite ? len : framelen);
					// On big-endian transfers the swap unit is ItemLen(parent); otherwise no
					// swapping is requested.
					totlen+=a.Exchange(d,(Array)RawPixelData,ref frame0,framelen,DataType.DATA,a.IsBigEndian ? (uint)ItemLen(parent) : 0);
					// Bytes declared beyond the computed pixel length are read into a throwaway
					// buffer so the stream position lands after the element.
					if(framelen<len){
						byte[] dummy=Utils.New<byte>(len-framelen);
						frame0=0;
						totlen+=a.Exchange(d,(Array)dummy, ref frame0 , len-framelen,DataType.DATA,0);
					}
					break;
				}
				case Direction.WRITE:
				case Direction.MOCKWRITE:
					totlen+=WriteUncompressed(a,d,parent);
					break;
				default:
					totlen+=len;
					break;
            }
            return totlen;
        }
        protected override void   AllocateStorage(int FrameCount,DicomDataSet parent)
        {
             CachedData = new Array[FrameCount];
        }
        protected override void SetStorage(Array data,int frame0,DicomDataSet parent)
        {    
            CachedData[frame0]=data;
        }
        protected override void Handle422Data(DicomDataSet parent)
        {
            throw new NotSupportedException();
        }
        protected override void   SetDataFromArrayOfArrays(Array[] da,DicomDataSet parent)
        {
            throw new NotSupportedException();
        }
        internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
        {

            DrawType ImageType=parent.PIType();
            var ImageSize=parent.Size.Width*parent.Size.Height;
            var BitsAllocated  =parent.BitsAllocated;
            // Bit position of the frame start, with frames numbered from 1.
            int BitsOffset=ImageSize*(frame-1)*BitsAllocated;
            ulong getbits=0;
            int WordOffset=BitsOffset/8;//WordSize
            int  Shift=WordOffset*8-BitsOffset;
            ulong mask=((ulong)1<<BitsAllocated)-(ulong)1;

            // Pulls in the bits of a partly used first byte when the frame does not start on a
            // byte boundary.
            while(Shift<0&&WordOffset<RawPixelData.Length){
                getbits|=(ulong) RawPixelData[WordOffset++]>>-Shift;
                Shift+=8;
            }

            switch(ImageType){
                case DrawType.UNCHANGED:
                    return null;
            
                case DrawType.YBR:
                case DrawType.YBR_ICT:
                {
					var Image=Utils.NewByte(ImageSize*3);
					var offset=0;
					var src=ImageSize*3*(frame-1);
					// Each pixel is three bytes Y, Cb, Cr, converted with per-mille integer
					// factors; Y=Cb=Cr=128 gives RGB 128,128,128.
					while(offset+2<ImageSize*3&&src+offset+2<RawPixelData.Length){
						var curr=RawPixelData[src+offset];
						var curr_b=RawPixelData[src+offset+1]-128;
						var curr_r=RawPixelData[src+offset+2]-128;
						Image[offset]  =Utils.ByteClip(curr+curr_r*1402/1000);
						Image[offset+1]=Utils.ByteClip(curr-344*curr_b/1000-714*curr_r/1000);
						Image[offset+2]=Utils.ByteClip(curr+1772*curr_b/1000);
						offset+=3;
					};
				    if(parent.ShouldBe422)
				        Image=CPixelDataUncompressed.Expand422(Image,parent);
				    return new PixelContent((Array)Image,parent);
				}
					
                case DrawType.MONO32:
                {
					var Image=new Reusable<uint>(ImageSize);
					int j=0;
					for(int i=0;i<ImageSize;i++){
						// Refills getbits a byte at a time until it holds at least 32 bits, taking
						// bytes in little-endian bit order; with 12 bits allocated, bytes
						// 0x34,0x12 give a first sample of 0x234.
						while(Shift<32&&WordOffset<RawPixelData.Length){
							getbits|=(ulong) RawPixelData[WordOffset++]<<Shift;
							Shift+=8;
						}
						Image.Data[j]=(uint)(getbits & mask);
						Shift-=BitsAllocated;
						getbits>>=BitsAllocated;
						j++;
					}
					return new PixelContent(Image,parent);
				}
                case DrawType.MONO16:
                    return null;
                case DrawType.MONO8:
                {
					var Image=Utils.NewByte(ImageSize);
					var j=0;
					for(int i=0;i<ImageSize;i++){
						while(Shift<32&&WordOffset<RawPixelData.Length){
							getbits|=(ulong) RawPixelData[WordOffset++]<<Shift;
							Shift+=8;
						}
						Image[j]=(byte)(getbits & mask);
						Shift-=BitsAllocated;
						getbits>>=BitsAllocated;
						j++;
					}
					return new PixelContent((Array)Image,parent);
				}
            }
            return null;
        }
		internal override CPixelData Clone(bool deep)
		{
		// The copy shares RawPixelData unless deep, and never inherits the per-frame cache.
		var Clone=MemberwiseClone() as CPixelDataUncompressedMemoryGeneric;
		Clone.CachedData=null;
		if(deep)
		{
			Clone.RawPixelData=RawPixelData.Clone() as byte[];
		}
		return Clone;
		}
		internal override CPixelData SubSet(IEnumerable<UInt32> Frames,DicomDataSet newParent){
			throw new System.NotSupportedException();
		}
		internal override long ActualFrameCount(DicomDataSet Parent){
			// Uses the raw byte length, or else the cached frame count, divided by the frame
			// length and rounded up: 1000 bytes at 400 per frame gives 3.
			return (long)System.Math.Ceiling((double)(((RawPixelData!=null) ? RawPixelData.Length:((CachedData!=null) ? CachedData.Length:0))
			                                          /(float)Parent.ExpandedFrameLength));
		}
    }
}
