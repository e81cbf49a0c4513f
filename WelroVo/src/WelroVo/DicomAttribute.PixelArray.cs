/*
 * Resets a data element's fields and builds a three-dimensional pixel array from a data set's
 * image attributes. CreatePixelArray sizes the array from bits allocated, image size, plane count,
 * planar configuration and frame count. It then fills a flat buffer one frame at a time, with one
 * parallel pass per frame, and copies that buffer into the result. It reads the pixels field, so
 * that field must be set beforehand, after Initialize has cleared it to null.
 */
using System;
using System.Threading.Tasks;
namespace WelroVo
{
   /// <summary>
   /// Represents a DICOM data element.
   /// </summary>
   public partial class DicomAttribute : IDisposable
   {
      /// <summary>
      /// Puts the element back in a dirty, valueless state tied to the given data set, with fresh
      /// four-element UInt16 and UInt32 buffers.
      /// </summary>
      void Initialize ( DicomDataSet dataSet ) {
         data = null;
         sequence = null;
         IsEmptyValue = false;
         VR2 = CVRType.Unspecified;
         pixels = null;
         ParentDataSet = dataSet;
         IsDirty = true;
         UShortValues = DicomMediaUtilities.CreateUInt16Array ( 4L );
         UIntValues = DicomMediaUtilities.CreateUInt32Array ( 4L );
      }

      Array CreatePixelArray ( DicomDataSet dataSet ) {
         var layout = new ArrayLayout ();
         Type elementType;
         int bytesPerSample;
         // Picks the narrowest element type that holds the allocated bits: up to 8 bits uses byte,
         // up to 16 uses ushort, and anything wider uses uint.
         if ( dataSet.BitsAllocated <= 8 ) {
            elementType = typeof ( byte );
            bytesPerSample = 1;
         }
         else if ( dataSet.BitsAllocated <= 16 ) {
            elementType = typeof ( ushort );
            bytesPerSample = 2;
         }
         else {
            elementType = typeof ( uint );
            bytesPerSample = 4;
         }

         layout.Rows = dataSet.Size.Height;
         layout.Stride = dataSet.Size.Width;
         int planes = dataSet.Planes;
         int planarConfig = dataSet.PlanarConfig;
         layout.Columns = dataSet.FrameCount;
         // A nonzero planar configuration stacks planes along rows, while zero interleaves them
         // along the stride. For 512x512 with 3 planes, that gives 512 by 1536 or 1536 by 512.
         if ( planarConfig != 0 ) {
            layout.Rows = checked ( layout.Rows * planes );
         }
         else {
            layout.Stride = checked ( layout.Stride * planes );
         }

         // The dimensions are stride, rows, then frames, so 1536x512 over 10 frames holds
         // 7,864,320 elements.
         Array result = Array.CreateInstance ( elementType , layout.Stride , layout.Rows , layout.Columns );
         layout.Owner = null;

         switch ( bytesPerSample ) {
            case 1:
               layout.Owner = new byte [checked ( layout.Stride * layout.Rows * layout.Columns )];
               var byteCursor = new ByteCursor ();
               byteCursor.Layout = layout;
               byteCursor.Offset = 0;
               // Offset is the zero-based frame index, and Offset + 1 passes a frame number
               // starting at one.
               while ( byteCursor.Offset < byteCursor.Layout.Columns ) {
                  var byteWriter = new ByteArrayWriter ();
                  byteWriter.Context = byteCursor;
                  byteWriter.Data = pixels.ConvertFrame ( byteWriter.Context.Offset + 1 , dataSet , null , true ).GetBytes ();
                  // Each frame is written in parallel, one index per stride position, into the
                  // shared flat Owner buffer.
                  Parallel.For ( 0 , byteWriter.Context.Layout.Stride , new Action < int > ( byteWriter.WriteBytes ) );
                  byteCursor.Offset = byteCursor.Offset + 1;
               }
               break;
            case 2:
               layout.Owner = new ushort [checked ( layout.Stride * layout.Rows * layout.Columns )];
               var ushortCursor = new UShortCursor ();
               ushortCursor.Layout = layout;
               ushortCursor.Offset = 0;
               while ( ushortCursor.Offset < ushortCursor.Layout.Columns ) {
                  var ushortWriter = new UShortArrayWriter ();
                  ushortWriter.Context = ushortCursor;
                  ushortWriter.Data = pixels.ConvertToBytes ( ushortWriter.Context.Offset + 1 , dataSet , null , true ).GetUShorts ();
                  Parallel.For ( 0 , ushortWriter.Context.Layout.Stride , new Action < int > ( ushortWriter.WriteUShorts ) );
                  ushortCursor.Offset = ushortCursor.Offset + 1;
               }
               break;
            case 4:
               layout.Owner = new uint [checked ( layout.Stride * layout.Rows * layout.Columns )];
               var frameLayout = new FrameLayout ();
               frameLayout.Layout = layout;
               frameLayout.Offset = 0;
               while ( frameLayout.Offset < frameLayout.Layout.Columns ) {
                  var frameWriter = new FrameWriter ();
                  frameWriter.Context = frameLayout;
                  frameWriter.Data = pixels.ConvertToUShorts ( frameWriter.Context.Offset + 1 , dataSet , null , true ).GetUInts ();
                  Parallel.For ( 0 , frameWriter.Context.Layout.Stride , new Action < int > ( frameWriter.WriteSlice ) );
                  frameLayout.Offset = frameLayout.Offset + 1;
               }
               break;
         }

         // Buffer.BlockCopy counts bytes, and Owner matches result in element type and count, so
         // the copy fills the whole array.
         Buffer.BlockCopy ( layout.Owner , 0 , result , 0 , Buffer.ByteLength ( layout.Owner ) );
         return result;
      }
   }
}
