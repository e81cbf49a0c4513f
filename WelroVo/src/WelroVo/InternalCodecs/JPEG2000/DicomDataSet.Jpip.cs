namespace WelroVo
{
	// The two DicomDataSet members JppDecompressor uses.
	public partial class DicomDataSet
	{
		/// <summary>Length asked for by the next asynchronous JPIP request of this data set.</summary>
		internal int m_JpipRequestSize = DicomGlobal.JpipInitialSize;

		/// <summary>Tells the OnUpdate listeners that more of the pixels have been decoded.</summary>
		internal void ForceUpdate()
		{
			frameReader?.Invoke();
		}
	}
}
