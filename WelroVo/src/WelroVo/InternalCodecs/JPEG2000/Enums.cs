namespace WelroVo.InternalCodecs.JPEG2000
{
	/// <summary>
	/// Second byte of a JPEG 2000 codestream marker (ITU-T T.800 Table A.2); the first is 0xFF.
	/// </summary>
	internal enum MarkerType : byte
	{
		SOC = 0x4F,
		SIZ = 0x51,
		COD = 0x52,
		COC = 0x53,
		TLM = 0x55,
		PLM = 0x57,
		PLT = 0x58,
		QCD = 0x5C,
		QCC = 0x5D,
		RGN = 0x5E,
		POC = 0x5F,
		PPM = 0x60,
		PPT = 0x61,
		CRG = 0x63,
		COM = 0x64,
		SOT = 0x90,
		SOP = 0x91,
		EPH = 0x92,
		SOD = 0x93,
		EOC = 0xD9,
		FF = 0xFF
	}

	/// <summary>
	/// What the J2K reader is reading: a bare codestream, a JP2 file, or JPIP data-bins.
	/// </summary>
	internal enum StreamType
	{
		JPC = 0,
		JP2 = 1,
		JPP = 2
	}

	/// <summary>
	/// JPIP data-bin classes (T.808 Table A.2) divided by two, as JppDecompressor reads them: the
	/// odd "extended" classes 1 and 5 come out as Precinct and Tile with the auxiliary flag set.
	/// </summary>
	internal enum MessageClassType
	{
		Precinct = 0,
		TileHeader = 1,
		Tile = 2,
		MainHeader = 3,
		Metadata = 4
	}

	/// <summary>
	/// The two top bits of a JPIP bin-id VBAS: which of the class and codestream VBAS follow.
	/// </summary>
	internal enum AdditionalVBASType
	{
		Prohibited = 0,
		None = 1,
		ClassOnly = 2,
		Both = 3
	}
}

namespace WelroVo.Codecs
{
	using WelroVo.Internal;
	using WelroVo.InternalCodecs.JPEG2000;

	/// <summary>
	/// A decompressor whose data arrives progressively (JPIP); JpipHandler's threads drive it.
	/// </summary>
	internal interface IProgressiveDecompressor : IDecompressor
	{
		object DownloadLock { get; }
		object DecompLock { get; }
		bool Process(ProgressiveQueueItem progressiveQueueItem);
		void MarkWorkToDo(bool Get, bool Decompress);
		void MarkWorkDone(bool Get, bool Decompress);
		void StatusUpdate(PixelRequest pixelRequest);
		void Log(string p);
		bool AlreadyFullyDecompressed(PixelRequest pr);
	}
}
