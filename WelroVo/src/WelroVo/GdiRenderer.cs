/*
 * Draws a DicomImage by passing each Draw call back to the image's own DrawGdi with the parameters
 * and this renderer, while the other IRenderer members do nothing or return fixed values.
 */
using System;
using System.Drawing;
using ByteArray = System.Byte[];
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using WelroVo.Internal;
using WelroVo.Enums;
using Colour = System.Drawing.Color;

namespace WelroVo
{
    class GdiRenderer : IRenderer
    {
        /// <summary>
        /// Each read allocates a new LockedContext, so no lock object is shared between callers.
        /// </summary>
        public LockedContext SafeContext => new LockedContext();
        public void Draw(DicomImage im, DrawParams p)
        {
            im.DrawGdi(p, this);
        }
        public void Dispose()
        { }
        public void BeginLabelMode(LockedContext cxt)
        { }
        public void EndLabelMode(LockedContext cxt)
        { }
        public void Display(Rectangle dirty)
        { }
        public ViewerMode DisplayName => ViewerMode.Default;
        public bool IsEmpty() { return false; }
    }

    class LockedContext : DxLockObject1 { internal LockedContext() : base() { } }
}
