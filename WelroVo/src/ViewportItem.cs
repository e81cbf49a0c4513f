/*
 * Holds the placement state of one item drawn on a canvas: its bounds, clip, transform, tint,
 * level, depth, scale and image flags. Bounds and Clip have private setters, so only the
 * constructor and Offset change them. Offset keeps bounds, clip and transform in step. ScaledSize
 * and ScaledRect derive unscaled dimensions from Bounds and Scale.
 */
using System.Drawing.Drawing2D;
using System.Drawing;

internal class ViewportItem
{
  private bool isVisible;
  private bool isEnabled;
  private readonly int depth;
  private IGraphicsCanvas target;
  private ImageFlags map;
  /// <summary>
  /// The field is readonly, but the Matrix it refers to is mutable. Offset changes it in place, and
  /// that same object is the one passed to the constructor.
  /// </summary>
  private readonly Matrix transform;
  private Rectangle bounds;
  private Rectangle clip;
  private readonly Color tint;
  private readonly int level;
  private readonly float scale;
  private bool isLocked;

  internal ViewportItem(
    IGraphicsCanvas target,
    Matrix transform,
    Rectangle bounds,
    Rectangle clip,
    Color tint,
    int level,
    int depth,
    float scale,
    ImageFlags map)
  {
    this.Target = target;
    this.transform = transform;
    this.Bounds = bounds;
    this.Clip = clip;
    this.tint = tint;
    this.level = level;
    this.depth = depth;
    this.scale = scale;
    this.Map = map;
    // A new item starts enabled and locked. IsVisible keeps its default of false until it is set.
    this.IsEnabled = true;
    this.IsLocked = true;
  }

  internal bool IsVisible
  {
    get => this.isVisible;
    set => this.isVisible = value;
  }

  internal bool IsEnabled
  {
    get => this.isEnabled;
    set => this.isEnabled = value;
  }

  internal int Depth => this.depth;

  internal IGraphicsCanvas Target
  {
    get => this.target;
    set => this.target = value;
  }

  internal ImageFlags Map
  {
    get => this.map;
    set => this.map = value;
  }

  public Matrix Transform => this.transform;

  public Rectangle Bounds
  {
    get => this.bounds;
    private set => this.bounds = value;
  }

  public Size ScaledSize
  {
    get
    {
      Rectangle rectangle = this.Bounds;
      // Each dimension is divided by Scale and truncated. For example, a width of 1000 at scale 3
      // gives 333.
      int width = (int) (rectangle.Width / this.Scale);
      rectangle = this.Bounds;
      int height = (int) (rectangle.Height / this.Scale);
      return new Size(width, height);
    }
  }

  public Rectangle ScaledRect
  {
    get
    {
      Rectangle rectangle = this.Bounds;
      int width = (int) (rectangle.Width / this.Scale);
      rectangle = this.Bounds;
      int height = (int) (rectangle.Height / this.Scale);
      // This is the same size as ScaledSize, placed at the origin instead of at the bounds'
      // position.
      return new Rectangle(0, 0, width, height);
    }
  }

  public Rectangle Clip
  {
    get => this.clip;
    private set => this.clip = value;
  }

  public Color Tint => this.tint;

  public int Level => this.level;

  public float Scale => this.scale;

  public bool IsLocked
  {
    get => this.isLocked;
    set => this.isLocked = value;
  }

  internal void Offset(int dx, int dy)
  {
    Rectangle rectangle = this.Clip;
    int x1 = rectangle.X + dx;
    rectangle = this.Clip;
    int y1 = rectangle.Y + dy;
    rectangle = this.Clip;
    int width1 = rectangle.Width;
    rectangle = this.Clip;
    int height1 = rectangle.Height;
    // Clip and Bounds are rebuilt rather than edited in place, because the properties return
    // copies of the Rectangle struct.
    this.Clip = new Rectangle(x1, y1, width1, height1);
    rectangle = this.Bounds;
    int x2 = rectangle.X + dx;
    rectangle = this.Bounds;
    int y2 = rectangle.Y + dy;
    rectangle = this.Bounds;
    int width2 = rectangle.Width;
    rectangle = this.Bounds;
    int height2 = rectangle.Height;
    this.Bounds = new Rectangle(x2, y2, width2, height2);
    // MatrixOrder.Append applies the translation after the existing transform, so the shift
    // happens in output coordinates and matches the bounds and clip shift.
    this.Transform.Translate((float) dx, (float) dy, MatrixOrder.Append);
  }
}
