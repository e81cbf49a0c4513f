namespace WelroVo.Video
{
    /// <summary>
    /// Specify the level of a specific profile used for the video.
    /// </summary>
    public enum Level : int
    {
        /// <summary>
        /// Defines the level to be MPEG2 Low.
        /// </summary>
        MPEG2_Low = 10,

        /// <summary>
        /// Defines the level to be MPEG2 Main.
        /// </summary>
        MPEG2_Main = 8,

        /// <summary>
        /// Defines the level to be MPEG2 High.
        /// </summary>
        MPEG2_High = 4,

        /// <summary>
        /// Defines the level to be MPEG2 High1440.
        /// </summary>
        MPEG2_High1440 = 6,

        /// <summary>
        /// Defines the level to be MPEG4 4.1.
        /// </summary>
        MPEG4_41 = 41,

        /// <summary>
        /// Defines the level to be MPEG4 4.2.
        /// </summary>
        MPEG4_42 = 42
    }
}
