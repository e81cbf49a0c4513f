/*
 * Declares a disposable viewer contract that opens items through a renderer, attaches or detaches
 * states, resizes to given bounds and reports whether it can render.
 */
using System;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

internal interface IViewer : IDisposable
{
    ViewerState CurrentItem { get; }
    ViewerMode Mode { get; }
    void Open(ImageRenderer renderer, ViewportItem item);
    void Attach(ViewerState state);
    void Detach(ViewerState state);
    void Resize(Rectangle bounds);
    bool CanRender();
}
