/*
 * Copies samples from a row-major source buffer into one flat target array, one source column or
 * frame per call. Each writer holds its source data and a cursor. The cursor points at a shared
 * layout, which holds the sizes and the target array, and at an offset picked for that copy, so
 * several writers can fill different slots of the same target. The three writers differ only in
 * element type.
 */
using System;

namespace WelroVo
{
   public partial class DicomAttribute : IDisposable
   {
      #region body

      public delegate byte[] DelayedDataRoutine(DicomDataSet ds);

      #endregion

      /// <summary>
      /// The flat buffer that CreatePixelArray fills: Stride × Rows × Columns (frames) samples.
      /// </summary>
      private sealed class ArrayLayout
      {
         internal int Rows;
         internal int Stride;
         internal int Columns;
         /// <summary>
         /// Target array. The byte and ushort writers cast it to their own element type, so a
         /// target of another type throws InvalidCastException.
         /// </summary>
         internal Array Owner;
      }

      /// <summary>
      /// The layout and the zero-based frame being copied, shared by the writers of one frame.
      /// </summary>
      private sealed class ByteCursor { internal ArrayLayout Layout; internal int Offset; }
      private sealed class UShortCursor { internal ArrayLayout Layout; internal int Offset; }
      private sealed class FrameLayout { internal ArrayLayout Layout; internal int Offset; }

      private sealed class ByteArrayWriter
      {
         internal ByteCursor Context;
         internal byte[] Data;

         internal void WriteBytes(int column)
         {
            byte[] target = (byte[])Context.Layout.Owner;
            for (int row = 0; row < Context.Layout.Rows; row++)
               target[column * Context.Layout.Rows * Context.Layout.Columns + row * Context.Layout.Columns + Context.Offset] = Data[row * Context.Layout.Stride + column];
         }
      }

      private sealed class UShortArrayWriter
      {
         internal UShortCursor Context;
         internal ushort[] Data;

         internal void WriteUShorts(int column)
         {
            ushort[] target = (ushort[])Context.Layout.Owner;
            for (int row = 0; row < Context.Layout.Rows; row++)
               target[column * Context.Layout.Rows * Context.Layout.Columns + row * Context.Layout.Columns + Context.Offset] = Data[row * Context.Layout.Stride + column];
         }
      }

      private sealed partial class FrameWriter
      {
         internal FrameLayout Context;
         internal uint[] Data;

         internal void WriteSlice(int frame)
         {
            for (int row = 0; row < Context.Layout.Rows; row++)
            {
               // The indexer is bound at runtime, so Owner may be any array whose element type
               // accepts the uint sample being assigned.
               dynamic target = Context.Layout.Owner;
               target[frame * Context.Layout.Rows * Context.Layout.Columns + row * Context.Layout.Columns + Context.Offset] = Data[row * Context.Layout.Stride + frame];
            }
         }
      }
   }
}
