/*
 * Holds settings for JPEG-LS compression: three integer thresholds and a near value. Setters store
 * values without validation, and Clone gives callers a separate copy.
 */
using System;

namespace WelroVo.Codecs
{
    public class JpegLSCompressionOptions : ICloneable
    {
        private int _threshold1;
        private int _threshold2;
        private int _threshold3;
        private byte _near;

        public int Threshold1
        {
            get => _threshold1;
            set => _threshold1 = value;
        }

        public int Threshold2
        {
            get => _threshold2;
            set => _threshold2 = value;
        }

        public int Threshold3
        {
            get => _threshold3;
            set => _threshold3 = value;
        }

        /// <summary>
        /// Stored as a byte, so only values from 0 to 255 can be set.
        /// </summary>
        public byte Near
        {
            get => _near;
            set => _near = value;
        }

        #region ICloneable Members

        /// <summary>
        /// Shallow copy, but every field is a value type, so the clone shares no state with the
        /// source.
        /// </summary>
        public object Clone() => MemberwiseClone();

        #endregion
    }
}
