using System;
using System.Drawing;
using WelroVo.Enums;

/// <summary>
/// Viewer that never renders: every call is a no-op or a fixed answer, except Open, which still
/// has the renderer draw the item (ImageRenderer.Draw).
/// </summary>
internal class ViewerContext : IViewer, IDisposable
{
    public ViewerState CurrentItem
    {
        get
        {
            // A fresh state object on every read, so two reads never return the same instance.
            return new ViewerState();
        }
    }

    public void Open(ImageRenderer renderer, ViewportItem item)
    {
        renderer.Draw(item, this);
    }

    public void Dispose()
    {
    }

    public void Attach(ViewerState state)
    {
    }

    public void Detach(ViewerState state)
    {
    }

    public void Resize(Rectangle bounds)
    {
    }

    public ViewerMode Mode
    {
        get
        {
            return ViewerMode.Default;
        }
    }

    public bool CanRender()
    {
        return false;
    }
}
