namespace WelroVo.Codecs
{
	/// <summary>
	/// Arguments handed to ICompressor.PrepareFunction before a transcode: the codec may ask for a
	/// rescale (Offset/Scale), another colour space and record the lossy description.
	/// </summary>
	public class ModificationArguments : DicomCodecBaseArguments
	{
		internal ModificationArguments(DicomDataSet aDataSet, string aOutputTransferSyntax, object aQuality) : base(aDataSet)
		{
			OutputTransferSyntax = aOutputTransferSyntax;
			Quality = aQuality;
		}

		public string OutputTransferSyntax { get; }
		public object Quality { get; }
		public string PhotometricInterpretation => DataSet.EffectivePhotometricInterpretation;
		public float Offset { get; set; } = 0;
		public float Scale { get; set; } = 1;
		public string RequestedColourSpace { get; set; } = "";
		public string LossyDescription { get; set; } = "";
		public string LossyMethod { get; set; } = "";
	}
}
