/*
 * Keeps one process-wide choice of how lossy JPEG is decompressed, defaulting to
 * CodecUsage.Windows.
 */
using WelroVo.Enums;

namespace WelroVo.Codecs
{
	public static class JpegLossy
	{
		private static CodecUsage decompressionType;

        static JpegLossy() => decompressionType = CodecUsage.Windows;

        public static CodecUsage DecompressionType
        {
            get => decompressionType;
            set => decompressionType = value;
        }

	}
}
