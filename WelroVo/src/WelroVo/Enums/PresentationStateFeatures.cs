using System;

namespace WelroVo.Enums
{
    /// <summary>
    /// Select which presentation state features to gather from a presentation state DICOM object.
    /// </summary>
    [Flags]
    public enum PresentationStateFeatures
    {
        /// <summary>
        /// Only render transformations in the Modality module
        /// </summary>
        ModalityTransform = 0x0001,

        /// <summary>
        /// Only render transformations in the VOI module
        /// </summary>
        VoiTransform = 0x0002,

        /// <summary>
        /// Only render transformations in the Presentation module
        /// </summary>
        PresentationTransform = 0x0004,

        /// <summary>
        /// Only render graphical layers containing text annotations
        /// </summary>
        TextAnnotations = 0x0008,

        /// <summary>
        /// Only render graphical layers containing graphical annotations
        /// </summary>
        GraphicAnnotations = 0x0010,

        /// <summary>
        /// Only render the display areas
        /// </summary>
        DisplayArea = 0x0020,

        /// <summary>
        /// Only render the zoom and scroll parameters
        /// </summary>
        SpatialTransform = 0x0040,

        /// <summary>
        /// Only render image shutters
        /// </summary>
        Shutters = 0x0080,

        /// <summary>
        /// Only render overlays
        /// </summary>
        Overlays = 0x0100,

        /// <summary>
        /// Only render image masks
        /// </summary>
        Masking = 0x0200,

        /// <summary>
        /// Only render the Gamma presentation state parameter
        /// </summary>
        Gamma = 0x0400,

        /// <summary>
        /// Render all presentation state features
        /// </summary>
        All = 0xffff
    }
}
