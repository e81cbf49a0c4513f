/*
 * Bundles what one decompression call needs: the stream of compressed data, the array to fill, the
 * input transfer syntax, and the wanted frame out of a frame count. The stream, array and syntax
 * are fixed when the object is built. Frame, frame count and the pixel request can still be
 * changed afterwards.
 */
using System;
using WelroVo.Internal;

namespace WelroVo.Codecs
{
	public class DecompressionArguments: DicomCodecBaseArguments
	{
		private PixelRequest m_PixelRequest = null;
		public ReadBehaviours ReadBehaviour;

		private int m_Frame = 0;
		private readonly Array m_DestinationArray;
		private readonly System.IO.Stream m_SourceStream;
		private readonly string m_InputTransferSyntax;
		private int m_FrameCount;

		internal DecompressionArguments(DicomDataSet aDataSet, System.IO.Stream aSourceStream, Array aDestinationArray, string aInputTransferSyntax, PixelRequest aPixelRequest, int aFrame, int aFrameCount) : base(aDataSet)
		{
			m_InputTransferSyntax = aInputTransferSyntax;
			m_DestinationArray = aDestinationArray;
			m_SourceStream = aSourceStream;

			m_PixelRequest = aPixelRequest;
			this.Frame = aFrame;
			this.FrameCount = aFrameCount;
		}

		public int Frame
		{
			get
			{
				return m_Frame;
			}
			set
			{
				m_Frame = value;
			}
		}

		public PixelRequest PixelRequest
		{
			get
			{
				// With no stored request, each read builds a new full-area synchronous request for
				// the current Frame and Planes. It therefore follows later changes to Frame, but
				// edits made to the returned object are not kept.
				if (m_PixelRequest == null)
				{
					return new PixelRequest(PixelRequest.FullArea, 1, Enums.RequestType.Synchronous, this.Frame, this.Planes);
				}
				else
				{
					return m_PixelRequest;
				}
			}
			set
			{
				m_PixelRequest = value;
			}
		}

		public Array DestinationArray
		{
			get
			{
				return m_DestinationArray;
			}
		}

		public System.IO.Stream SourceStream
		{
			get
			{
				return m_SourceStream;
			}
		}

		public string InputTransferSyntax
		{
			get
			{
				return m_InputTransferSyntax;
			}
		}

		public int FrameCount
		{
			get
			{
				return m_FrameCount;
			}
			set
			{
				m_FrameCount = value;
			}
		}
	}
}
