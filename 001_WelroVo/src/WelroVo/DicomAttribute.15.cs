using System;

namespace WelroVo
{
   public partial class DicomAttribute : IDisposable
   {
      #region body

      /// <summary>
      /// Called to produce the attribute's bytes on demand; receives the owning data set.
      /// </summary>
      public delegate byte[] DelayedDataRoutine(DicomDataSet ds);

      #endregion

      private sealed partial class FrameWriter
      {
         internal void WriteSlice(int frame)
         {
            for (int row = 0; row < Context.Layout.Rows; row++)
            {
               dynamic target = Context.Layout.Owner;
               // Destination index is frame*Rows*Columns + row*Columns + Offset; source index is
               // row*Stride + frame. Dynamic indexing resolves at runtime.
               target[frame * Context.Layout.Rows * Context.Layout.Columns + row * Context.Layout.Columns + Context.Offset] = Data[row * Context.Layout.Stride + frame];
            }
         }
      }
   }
}
