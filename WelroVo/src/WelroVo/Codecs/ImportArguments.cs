/*
 * Holds the inputs for importing encoded data into a dataset: the source stream and its transfer
 * syntax, fixed at construction, plus a settable lossy type and a flag saying whether pixel data
 * is imported, which starts out true.
 */
namespace WelroVo.Codecs
{
	public class ImportArguments: DicomCodecBaseArguments
	{
		private string m_LossyType;
		private bool m_ImportPixelData;
		private readonly System.IO.Stream m_SourceStream;
		private readonly string m_InputTransferSyntax;

		internal ImportArguments(DicomDataSet aDataSet, System.IO.Stream aSourceStream, string aInputTransferSyntax) : base(aDataSet)
		{
			m_InputTransferSyntax = aInputTransferSyntax;
			m_SourceStream = aSourceStream;

			this.ImportPixelData = true;
		}

		public string LossyType
		{
			get
			{
				return m_LossyType;
			}
			set
			{
				m_LossyType = value;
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

		public bool ImportPixelData
		{
			get
			{
				return m_ImportPixelData;
			}
			set
			{
				m_ImportPixelData = value;
			}
		}
	}
}
