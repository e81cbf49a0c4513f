/*
 * Converts colours between 16-bit-per-channel sRGB (0 to 65535) and CIE L*a*b* under the D65 white
 * point, in both directions. Each direction returns a new three-element array and keeps no state
 * between calls. RGBToCIELab linearises the sRGB channels, maps them to XYZ and then to Lab;
 * CIELabToRGB runs those steps in reverse and clamps the result.
 */
using System;
using WelroVo.Internal;

namespace WelroVo
{
    class ColourConverter : IColourConverter
    {
        public float[] RGBToCIELab(int[] RGB)
        {
            float[] CIELab = Utils.NewFloat(3);
            double R, G, B, X, Y, Z, fx, fy, fz;
            R = RGB[0] / 65535.0;
            G = RGB[1] / 65535.0;
            B = RGB[2] / 65535.0;
            // Removes the sRGB gamma: values at or below 0.04045 lie on the linear segment, and
            // higher ones use the power curve, so full scale 65535 gives 1.0.
            if (R > 0.04045)
            {
                R = Math.Pow(((R + 0.055) / 1.055), 2.4);
            }
            else
            {
                R = R / 12.92;
            }
            if (G > 0.04045)
            {
                G = Math.Pow(((G + 0.055) / 1.055), 2.4);
            }
            else
            {
                G = G / 12.92;
            }
            if (B > 0.04045)
            {
                B = Math.Pow(((B + 0.055) / 1.055), 2.4);
            }
            else
            {
                B = B / 12.92;
            }
            // Scaling to 0..100 puts Y on the same scale as the white reference Y of 100 used
            // below.
            R = R * 100;
            G = G * 100;
            B = B * 100;
            X = R * 0.4124 + G * 0.3576 + B * 0.1805;
            Y = R * 0.2126 + G * 0.7152 + B * 0.0722;
            double Z1 = R * 0.0193 + G * 0.1192 + B * 0.9505;
            // The divisors are the D65 white point, so pure white gives fx = fy = fz of about 1.
            // For input (65535, 65535, 65535), that yields L* near 100 and a*, b* near 0.
            fx = X / 95.047;
            fy = Y / 100;
            fz = Z1 / 108.883;
            // Below 0.008856 the cube root is replaced by a linear segment, which keeps the slope
            // finite near black.
            if (fx > 0.008856)
            {
                fx = Math.Pow(fx, (1.0 / 3.0));
            }
            else
            {
                fx = (7.787 * fx) + (16 / 116.0);
            }
            if (fy > 0.008856)
            {
                fy = Math.Pow(fy, (1.0 / 3.0));
            }
            else
            {
                fy = (7.787 * fy) + (16 / 116.0);
            }
            if (fz > 0.008856)
            {
                fz = Math.Pow(fz, (1.0 / 3.0));
            }
            else
            {
                fz = (7.787 * fz) + (16 / 116.0);
            }
            CIELab[0] = (float)((116 * fy) - 16);
            CIELab[1] = (float)(500 * (fx - fy));
            CIELab[2] = (float)(200 * (fy - fz));
            return CIELab;
        }

        public int[] CIELabToRGB(float[] CIELab)
        {
            int[] RGB = Utils.NewInt(3);
            // Undoes L* = 116·fy − 16, and then recovers fx and fy from a* and b*.
            double fy = (CIELab[0] + 16) / 116;
            double fx = CIELab[1] / 500 + fy;
            double fz = fy - CIELab[2] / 200;
            double[] RGBArray;
            // The cube is tested against the same 0.008856 threshold, so each value takes the
            // branch that is the inverse of the one used in the forward direction.
            if (Math.Pow(fy, 3) > 0.008856)
            {
                fy = Math.Pow(fy, 3);
            }
            else
            {
                fy = (fy - 16 / 116.0) / 7.787;
            }
            if (Math.Pow(fx, 3) > 0.008856)
            {
                fx = Math.Pow(fx, 3);
            }
            else
            {
                fx = (fx - 16 / 116.0) / 7.787;
            }
            if (Math.Pow(fz, 3) > 0.008856)
            {
                fz = Math.Pow(fz, 3);
            }
            else
            {
                fz = (fz - 16 / 116.0) / 7.787;
            }
            double X = 95.047 * fx;
            double Y = 100.000 * fy;
            double Z = 108.883 * fz;
            RGBArray = new double[3];
            // Returns XYZ to the 0..1 scale that the inverse matrix and sRGB gamma expect.
            fx = X / 100;
            fy = Y / 100;
            fz = Z / 100;
            RGBArray[0] = fx * 3.2406 + fy * -1.5372 + fz * -0.4986;
            RGBArray[1] = fx * -0.9689 + fy * 1.8758 + fz * 0.0415;
            RGBArray[2] = fx * 0.0557 + fy * -0.2040 + fz * 1.0570;
            // Reapplies sRGB gamma, using the linear segment at or below 0.0031308.
            if (RGBArray[0] > 0.0031308)
            {
                RGBArray[0] = 1.055 * Math.Pow(RGBArray[0], (1 / 2.4)) - 0.055;
            }
            else
            {
                RGBArray[0] = 12.92 * RGBArray[0];
            }
            if (RGBArray[1] > 0.0031308)
            {
                RGBArray[1] = 1.055 * Math.Pow(RGBArray[1], (1 / 2.4)) - 0.055;
            }
            else
            {
                RGBArray[1] = 12.92 * RGBArray[1];
            }
            if (RGBArray[2] > 0.0031308)
            {
                RGBArray[2] = 1.055 * Math.Pow(RGBArray[2], (1 / 2.4)) - 0.055;
            }
            else
            {
                RGBArray[2] = 12.92 * RGBArray[2];
            }
            // Lab colours outside the sRGB gamut give channels below 0 or above 1. Clamping keeps
            // the products below within 0..65535 for the ushort cast.
            for (int i = 0; i < RGBArray.Length; i++)
            {
                if (RGBArray[i] < 0)
                {
                    RGBArray[i] = 0;
                }
                if (RGBArray[i] > 1)
                {
                    RGBArray[i] = 1;
                }
            }
            // The cast truncates rather than rounds; for example, 0.5 gives 32767.5, which becomes
            // 32767.
            RGB[0] = (ushort)(RGBArray[0] * 65535.0);
            RGB[1] = (ushort)(RGBArray[1] * 65535.0);
            RGB[2] = (ushort)(RGBArray[2] * 65535.0);
            return RGB;
        }
    }
}
