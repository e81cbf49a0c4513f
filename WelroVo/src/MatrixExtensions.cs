using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

/// <summary>
/// Matrix extension methods.
/// </summary>
internal static class MatrixExtensions
{
    /// <summary>
    /// Copies the matrix, setting near-zero elements to zero.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>Cleaned copy of the matrix.</returns>
    internal static Matrix CleanElements(this Matrix matrix)
    {
        float[] elements = matrix.Elements.Select(Filter).ToArray();
        
        return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
    }

    private static float Filter(float m)
    {
        // Values under 0.001 in magnitude become exact zero, so rounding residue such as cos(90
        // degrees) near 6e-8 does not spoil axis and zero tests.
        return System.Math.Abs(m) < 0.001f ? 0f : m;
    }

    /// <summary>
    /// Determines whether the second element of the matrix dominates the first.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>
    /// True if the absolute second element is larger than the absolute first element, false otherwise.
    /// </returns>
    public static bool HasDominantY(this Matrix matrix)
    {
        // Compares m12 with m11. For a 90 degree rotation, |1| > |0| gives true; on a tie the
        // result is false.
        return System.Math.Abs(matrix.Elements[1]) > System.Math.Abs(matrix.Elements[0]);
    }

    /// <summary>
    /// Clones the matrix.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="dummy">The dummy.</param>
    /// <returns>Clone of the matrix.</returns>
    public static Matrix Copy(this Matrix matrix, bool dummy)
    {
        return matrix.Clone();
    }

    /// <summary>
    /// Transforms the specified size, returning absolute dimensions.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="size">The size.</param>
    /// <returns>Transformed size.</returns>
    public static SizeF TransformSizeAbs(this Matrix matrix, SizeF size)
    {
        // Rotation or flip can make components negative: a 90 degree rotation maps (4,2) to
        // (-2,4), reported here as (2,4).
        var sizef = matrix.TransformSize(size);

        return new SizeF(System.Math.Abs(sizef.Width), System.Math.Abs(sizef.Height));
    }

    /// <summary>
    /// Transforms the specified rectangle.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="rectangle">The rectangle.</param>
    /// <param name="normalize">Whether to normalize the result.</param>
    /// <returns>Transformed rectangle.</returns>
    public static Rectangle TransformRectangle(this Matrix matrix, Rectangle rectangle, bool normalize)
    {
        Rectangle result;

        var points = new[] { rectangle.Location, DicomMediaUtilities.GetBottomRight(rectangle) };

        matrix.TransformPoints(points);

        // Only two opposite corners are mapped, so under rotation the result is not the rotated
        // area's bounding box. Without normalize, width or height can come out negative.
        result = Rectangle.FromLTRB(points[0].X, points[0].Y, points[1].X, points[1].Y);

        if (normalize)
        {
            result = WelroVo.Utils.NormalizeRect(result);
        }

        return result;
    }

    /// <summary>
    /// Transforms the specified rectangle.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="rectangle">The rectangle.</param>
    /// <param name="normalize">Whether to normalize the result.</param>
    /// <returns>Transformed rectangle.</returns>
    public static RectangleF TransformRectangle(this Matrix matrix, RectangleF rectangle, bool normalize)
    {
        RectangleF result;

        var points = new[] { rectangle.Location, DicomMediaUtilities.GetBottomRightF(rectangle) };

        WelroVo.Utils.EfficientTransformPoints(matrix, points);

        result = RectangleF.FromLTRB(points[0].X, points[0].Y, points[1].X, points[1].Y);

        if (normalize)
        {
            result = WelroVo.Utils.NormalizeRect(result);
        }

        return result;
    }

    /// <summary>
    /// Apply transformation of this matrix to a point.
    /// </summary>
    /// <param name="geometry">The <see cref="PointF"/>.</param>
    /// <returns>Transformation as <see cref="PointF"/>.</returns>
    public static PointF TransformPoint(this Matrix matrix, PointF geometry)
    {
        var points = new PointF[1];
        points[0] = geometry;
        
        WelroVo.Utils.EfficientTransformPoints(matrix, points);
        
        return points[0];
    }

    /// <summary>
    /// Apply transformation of this matrix to a size.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="geometry">The geometry.</param>
    /// <returns>Transformation as <see cref="SizeF"/>.</returns>
    public static SizeF TransformSize(this Matrix matrix, SizeF geometry)
    {
        // Goes through TransformVectors, so the translation dx, dy is ignored, as a size has no
        // position.
        return new SizeF(matrix.TransformVector((PointF)geometry));
    }

    /// <summary>
    /// Apply transformation of this matrix to a vector.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="vector">The vector.</param>
    /// <returns>Transformation as <see cref="PointF"/>.</returns>
    public static PointF TransformVector(this Matrix matrix, PointF vector)
    {
        // TransformVectors overwrites the array in place; a one-element array carries the single
        // value.
        var pointfs = new[] { vector };

        matrix.TransformVectors(pointfs);

        return pointfs[0];
    }

    /// <summary>
    /// Inverts this instance.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>Inversion of this <see cref="Matrix"/>.</returns>
    public static Matrix Inverse(this Matrix matrix)
    {
        // Invert works in place, so it runs on a clone to leave the caller's matrix unchanged.
        // Invert throws on a singular matrix.
        var returnMatrix = matrix.Copy(true);

        returnMatrix.Invert();

        // Cleaning after inversion removes tiny residues the inversion can leave in place of exact
        // zeros.
        return returnMatrix.CleanElements();
    }

    /// <summary>
    /// Determines whether the specified matrix is axis aligned.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>
    /// True if either the off-diagonal or the diagonal elements are near zero, false otherwise.
    /// </returns>
    public static bool IsAxisAligned(this Matrix matrix)
    {
        // Elements are m11, m12, m21, m22, dx, dy. Zero off-diagonal terms mean pure scale or
        // flip; zero diagonal terms mean a 90 or 270 degree rotation, which also keeps edges on
        // the axes.
        if (System.Math.Abs(matrix.Elements[1]) < 0.001 && System.Math.Abs(matrix.Elements[2]) < 0.001)
        {
            return true;
        }

        if (!(System.Math.Abs(matrix.Elements[0]) < 0.001))
        {
            return false;
        }

        return System.Math.Abs(matrix.Elements[3]) < 0.001;
    }

    /// <summary>
    /// Determines whether the specified matrix is flipped.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>
    /// True if the matrix is mirrored, false otherwise.
    /// </returns>
    public static bool IsFlipped(this Matrix matrix)
    {
        // A negative determinant means the transform mirrors. A pure 180 degree rotation, (-1)(-1)
        // - 0 = 1, is not a flip.
        return matrix.Elements[0] * matrix.Elements[3] - matrix.Elements[1] * matrix.Elements[2] < 0f;
    }

    /// <summary>
    /// Scales the matrix.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="xScale">The x scale.</param>
    /// <param name="yScale">The y scale.</param>
    /// <param name="scaleOrigin">The scale origin.</param>
    public static void ScaleAbout(this Matrix matrix, float xScale, float yScale, PointF scaleOrigin)
    {
        // Multiplies by translate(origin) * scale * translate(-origin), so the origin stays put:
        // origin (10,0) with xScale 2 gives offset 10 - 2*10 = -10, and 10 maps to 2*10 - 10 = 10.
        // Multiply uses the default prepend order, so this scale applies before the existing
        // transform.
        matrix.Multiply(new Matrix(xScale, 0f, 0f, yScale, scaleOrigin.X - xScale * scaleOrigin.X, scaleOrigin.Y - yScale * scaleOrigin.Y));
    }
}
