/*
 * Describes how a JPEG 2000 encode is set up, and can rebuild part of that setup from a frame
 * already stored as JPEG 2000. Instances are plain mutable holders. Clone gives a shallow
 * field-by-field copy, so options can be varied without touching a shared original.
 */
using System;
using WelroVo.Enums;

namespace WelroVo.Codecs
{
	public class Jpeg2000CompressionOptions: ICloneable
	{
		private bool m_ForJpip;
		private double m_Rate;
		private int m_Levels;
		private bool m_Lossy;
		private WaveletTransform m_WaveletTransform;
		private int m_PrecinctSize;
		private int m_Layers;
		private Progression m_Progression;
		
		public Jpeg2000CompressionOptions()
		{
			Rate = 1.0;
			// -1 means no level count was chosen, and ActualLevels reports it as 5.
			Levels = -1;
			Layers = 1;
			Transform = WaveletTransform.Reversible;
			Progression = Progression.LRCP;
		}

		public bool ForJpip
		{
			get
			{
				return m_ForJpip;
			}
			set
			{
				m_ForJpip = value;
			}
		}

		public double Rate
		{
			get
			{
				return m_Rate;
			}
			set
			{
				m_Rate = value;
			}
		}

		public int Levels
		{
			get
			{
				return m_Levels;
			}
			set
			{
				m_Levels = value;
			}
		}

		public int ActualLevels
		{
			get
			{
				// For example, the default -1 reports 5, while an explicit 3 reports 3.
				if (Levels == -1)
				{
					return 5;
				}
				else
				{
					return Levels;
				}
			}
		}

		public bool Lossy
		{
			get
			{
				return m_Lossy;
			}
			set
			{
				m_Lossy = value;
			}
		}

		internal WaveletTransform Transform
		{
			get
			{
				return m_WaveletTransform;
			}
			set
			{
				m_WaveletTransform = value;
			}
		}

		public int PrecinctSize
		{
			get
			{
				return m_PrecinctSize;
			}
			set
			{
				m_PrecinctSize = value;
			}
		}

		public int Layers
		{
			get
			{
				return m_Layers;
			}
			set
			{
				m_Layers = value;
			}
		}

		public Progression Progression
		{
			get
			{
				return m_Progression;
			}
			set
			{
				m_Progression = value;
			}
		}

		public object Clone()
		{
			return this.MemberwiseClone();
		}

		public static Jpeg2000CompressionOptions OptionsFromImage(DicomDataSet DataSet, int Frame)
		{
			// Returns null for a null dataset, or when the decompressor for the original syntax at
			// this frame is not the Jpeg2000 codec, so callers must check the result.
			if (DataSet == null)
			{
				return null;
			}

			Jpeg2000 oCodec = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false) as Jpeg2000;
			if (oCodec == null)
			{
				return null;
			}

			// Only progression, layers, levels and precinct size come from the coding style. Rate,
			// lossy, JPIP and transform keep their constructor defaults.
			Jpeg2000CompressionOptions oOptions = new Jpeg2000CompressionOptions();
			oOptions.Progression = (Progression)oCodec.j2k.cod.Progression;
			oOptions.Layers = oCodec.j2k.cod.Layers;
			oOptions.Levels = oCodec.j2k.cod.Levels;

			// With no precinct sizes present, PrecinctSize is -1. Otherwise only the first entry
			// is taken.
			if (oCodec.j2k.cod.PrecintSizes == null)
			{
				oOptions.PrecinctSize = -1;
			}
			else
			{
				oOptions.PrecinctSize = oCodec.j2k.cod.PrecintSizes[0];
			}

			return oOptions;
		}
	}
}
