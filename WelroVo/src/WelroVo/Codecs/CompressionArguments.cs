using System;
using System.IO;

namespace WelroVo.Codecs
{
	/// <summary>
	/// Arguments handed to a compressor or exporter: the uncompressed source array of one frame and
	/// the stream that receives the output.
	/// </summary>
	public class CompressionArguments : DicomCodecBaseArguments
	{
		internal CompressionArguments(DicomDataSet aDataSet, DicomDataSet aParent, Array aSourceArray, Stream aDestinationStream, string aOutputTransferSyntax, object aQuality, WriteBehaviours aWriteBehaviour) : base(aDataSet)
		{
			SourceArray = aSourceArray;
			DestinationStream = aDestinationStream;
			OutputTransferSyntax = aOutputTransferSyntax;
			Quality = aQuality;
			WriteBehaviour = aWriteBehaviour;
		}

		public Array SourceArray { get; }
		public Stream DestinationStream { get; }
		public string OutputTransferSyntax { get; }
		public object Quality { get; }
		public WriteBehaviours WriteBehaviour { get; }
	}
}
