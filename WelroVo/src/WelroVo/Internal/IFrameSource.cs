using System;

namespace WelroVo.Internal
{
    /// <summary>
    /// The <see cref="IFrameSource"/> interface
    /// </summary>
    public interface IFrameSource
    {
        /// <summary>
        /// The CalculatedNumberOfFrames
        /// </summary>
        /// <returns>The <see cref="int"/></returns>
        public int CalculatedNumberOfFrames();

        /// <summary>
        /// The ReadFrame
        /// </summary>
        /// <param name="frame0">The frame0 <see cref="int"/></param>
        /// <param name="result">The result <see cref="Array"/></param>
        /// <param name="frameCount">The frameCount <see cref="int"/></param>
        public void ReadFrame(int frame0, Array result, int frameCount);

        /// <summary>
        /// The Clone
        /// </summary>
        /// <returns>The <see cref="IFrameSource"/></returns>
        public IFrameSource Clone();
    }
}
