using System;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

internal interface IViewer : IDisposable
{
    /// <summary>
    /// SpecialName marks these methods as special to tools that read the metadata, while they are
    /// still ordinary methods in C#.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    ViewerState CurrentItem();
    [System.Runtime.CompilerServices.SpecialName]
    ViewerMode Mode();
    void Open(ImageRenderer renderer, ViewportItem item);
    void Attach(ViewerState state);
    void Detach(ViewerState state);
    void Resize(Rectangle bounds);
    bool CanRender();
}
