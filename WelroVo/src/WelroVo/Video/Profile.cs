namespace WelroVo.Video
{
    /// <summary>
    /// Specify the profile - which is higher level information about the use of a video.
    /// </summary>
    public enum Profile : int
    {
        /// <summary>
        /// Defines the profile to be MPEG2 Simple.
        /// </summary>
        MPEG2_Simple = 5,

        /// <summary>
        /// Defines the profile to be MPEG2 Main.
        /// </summary>
        MPEG2_Main = 4,

        /// <summary>
        /// Defines the profile to be MPEG2 High.
        /// </summary>
        MPEG2_High = 1,

        /// <summary>
        /// Defines the profile to be MPEG4 High.
        /// </summary>
        MPEG4_High = 100
    }
}
