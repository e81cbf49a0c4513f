using System.Drawing;

namespace WelroVo.Codecs
{
	/// <summary>
	/// Base of the arguments handed to a codec: the data set and the pixel layout read from it.
	/// </summary>
	public class DicomCodecBaseArguments
	{
		private readonly DicomDataSet m_DataSet;

		internal DicomCodecBaseArguments(DicomDataSet aDataSet)
		{
			m_DataSet = aDataSet;
		}

		public DicomDataSet DataSet => m_DataSet;
		public int BitsAllocated => m_DataSet.BitsAllocated;
		public int BitsStored => m_DataSet.BitsStored;
		public int Planes => m_DataSet.Planes;
		public Size Size => m_DataSet.Size;
		public int Planarconfig => m_DataSet.PlanarConfig;
		public bool isSigned => m_DataSet.PixelRepresentation == 1;
	}
}
