using System;
using System.ComponentModel;

namespace WelroVo.Enums
{
    /// <summary>
    /// Defines the <see cref="ScaleMode" />
    /// </summary>
    public enum ScaleMode : int
    {
        /// <summary>
        /// Defines the doLabelScaleOutput
        /// </summary>
        [Obsolete("Use Output Instead"), EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleOutput = 0,

        /// <summary>
        /// Defines the doLabelScaleImage
        /// </summary>
        [Obsolete("Use Image Instead"), EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleImage = 1,

        /// <summary>
        /// Defines the doLabelScaleCell
        /// </summary>
        [Obsolete("Use Cell Instead"), EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleCell = 2,

        /// <summary>
        /// Defines the doLabelScaleCell1000
        /// </summary>
        [Obsolete("Use Cell1000 Instead"), EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleCell1000 = 3,

        /// <summary>
        /// Defines the Output
        /// </summary>
        Output = doLabelScaleOutput,

        /// <summary>
        /// Defines the Image
        /// </summary>
        Image = doLabelScaleImage,

        /// <summary>
        /// Defines the Cell
        /// </summary>
        Cell = doLabelScaleCell,

        /// <summary>
        /// Defines the Cell1000
        /// </summary>
        Cell1000 = doLabelScaleCell1000,

        /// <summary>
        /// Defines the Image3D
        /// </summary>
        Image3D = 4,

        /// <summary>
        /// Defines the Unspecified
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Unspecified = 99
    }
}
