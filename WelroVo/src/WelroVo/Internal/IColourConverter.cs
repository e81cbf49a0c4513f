namespace WelroVo.Internal
{
    /// <summary>
    /// The <see cref="IColourConverter"/> interface
    /// </summary>
    public interface IColourConverter
    {
        /// <summary>
        /// The RGBToCIELab
        /// </summary>
        /// <param name="RGB">The RGB <see cref="int"/></param>
        /// <returns>The <see cref="float[]"/></returns>
        public float[] RGBToCIELab(int[] RGB);

        /// <summary>
        /// The CIELabToRGB
        /// </summary>
        /// <param name="CIELab">The CIELab <see cref="float"/></param>
        /// <returns>The <see cref="int[]"/></returns>
        public int[] CIELabToRGB(float[] CIELab);
    }
}
