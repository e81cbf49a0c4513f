/*
 * Holds uncompressed pixel data as per-frame arrays in memory, leaving the storage itself to
 * subclasses through AllocateStorage, SetStorage and Handle422Data. SetData turns caller arrays of
 * several shapes into one flat array and hands it to SetDataFromArray, which checks its size
 * against the data set's frame lengths and splits it into frames. Transfer fills the same
 * per-frame storage from an association when reading, accepts short data in some cases, and passes
 * writing to WriteUncompressed. Frames are stored by zero-based index, and 422 handling runs only
 * after every frame has been stored.
 */
using System;
using System.Runtime.InteropServices;

using WelroVo.Interfaces;
using WelroVo.IO;
using WelroVo.Enums;

namespace WelroVo.Internal {

   abstract class CPixelDataUncompressedMemoryBase : CPixelDataUncompressed, IMemoryData {
      protected abstract void AllocateStorage( int FrameCount, DicomDataSet parent );
      protected abstract void SetStorage( Array data, int frame0, DicomDataSet parent );
      protected abstract void Handle422Data( DicomDataSet parent );
      protected abstract void SetDataFromArrayOfArrays( Array[] da, DicomDataSet parent );
      #region IMemoryData Members

      #region SetData

      /// <summary>
      /// Accepts an array of per-frame arrays, a flat byte, ushort or uint array, or a two- or
      /// three-dimensional array of those types; any other object raises exception 26. ForceCopy
      /// affects only the flat byte[] case, while flat ushort[] and uint[] arrays are passed on as
      /// given.
      /// </summary>
      public void SetData( object d, string TS, DicomDataSet parent, bool ForceCopy ) {
         byte[] ba;
         // One array per frame is expected; a count different from FrameCount raises exception 503
         // before any storage is touched.
         if ( d is Array[] ) {
            Array[] aa = d as Array[];
            if ( aa.Length != parent.FrameCount )
               throw new DicomException( ( CAssociationBase )null, 503 );
            SetDataFromArrayOfArrays( aa, parent );
            return;
         } else if ( d is byte[,] ) {
            byte[,] ddb = ( byte[,] )d;
            byte[] db = Utils.NewByte( ddb.Length );
            uint k = 0;
            // Flattens with the first index varying fastest: for a [2,3] array the order is [0,0],
            // [1,0], [0,1], [1,1], [0,2], [1,2].
            for ( int i = ddb.GetLowerBound( 1 ); i <= ddb.GetUpperBound( 1 ); i++ ) {
               for ( int j = ddb.GetLowerBound( 0 ); j <= ddb.GetUpperBound( 0 ); j++ ) {
                  db[k++] = ddb[j, i];
               }
            }
            SetDataFromArray( db, parent );
            return;
         } else if ( d is byte[] ) {
            ba = d as byte[];
         } else if ( d is byte[,,] ) {
            byte[,,] dddb = ( byte[,,] )d;
            byte[] db = Utils.NewByte( dddb.Length );
            uint k = 0;
            // Same ordering in three dimensions: index 0 changes fastest and index 2 slowest.
            for ( int i = dddb.GetLowerBound( 2 ); i <= dddb.GetUpperBound( 2 ); i++ ) {
               for ( int j = dddb.GetLowerBound( 1 ); j <= dddb.GetUpperBound( 1 ); j++ ) {
                  for ( int l = dddb.GetLowerBound( 0 ); l <= dddb.GetUpperBound( 0 ); l++ ) {
                     db[k++] = dddb[l, j, i];
                  }
               }
            }
            SetDataFromArray( db, parent );
            return;
         } else if ( d is ushort[,] ) {
            ushort[,] dsa = ( ushort[,] )d;
            ushort[] sa = Utils.NewUshort( dsa.Length );
            uint k = 0;
            for ( int i = dsa.GetLowerBound( 1 ); i <= dsa.GetUpperBound( 1 ); i++ ) {
               for ( int j = dsa.GetLowerBound( 0 ); j <= dsa.GetUpperBound( 0 ); j++ ) {
                  sa[k++] = dsa[j, i];
               }
            }
            SetDataFromArray( sa, parent );
            return;
         } else if ( d is ushort[] ) {
            ushort[] sa = d as ushort[];
            SetDataFromArray( sa, parent );
            return;
         } else if ( d is ushort[,,] ) {
            ushort[,,] dsa = ( ushort[,,] )d;
            ushort[] sa = Utils.NewUshort( dsa.Length );
            uint k = 0;
            for ( int i = dsa.GetLowerBound( 2 ); i <= dsa.GetUpperBound( 2 ); i++ ) {
               for ( int j = dsa.GetLowerBound( 1 ); j <= dsa.GetUpperBound( 1 ); j++ ) {
                  for ( int l = dsa.GetLowerBound( 0 ); l <= dsa.GetUpperBound( 0 ); l++ ) {
                     sa[k++] = dsa[l, j, i];
                  }
               }
            }
            SetDataFromArray( sa, parent );
            return;
         } else if ( d is uint[,] ) {
            uint[,] dia = ( uint[,] )d;
            uint[] ia = Utils.NewUint( dia.Length );
            uint k = 0;
            for ( int i = dia.GetLowerBound( 1 ); i <= dia.GetUpperBound( 1 ); i++ ) {
               for ( int j = dia.GetLowerBound( 0 ); j <= dia.GetUpperBound( 0 ); j++ ) {
                  ia[k++] = dia[j, i];
               }
            }
            SetDataFromArray( ia, parent );
            return;
         } else if ( d is uint[] ) {
            SetDataFromArray( d as uint[], parent );
            return;
         } else if ( d is uint[,,] ) {
            uint[,,] diaa = ( uint[,,] )d;
            uint[] ia = Utils.NewUint( diaa.Length );
            uint k = 0;
            for ( int i = diaa.GetLowerBound( 2 ); i <= diaa.GetUpperBound( 2 ); i++ ) {
               for ( int j = diaa.GetLowerBound( 1 ); j <= diaa.GetUpperBound( 1 ); j++ ) {
                  for ( int l = diaa.GetLowerBound( 0 ); l <= diaa.GetUpperBound( 0 ); l++ ) {
                     ia[k++] = diaa[l, j, i];
                  }
               }
            }
            SetDataFromArray( ia, parent );
            return;
         }
         else {
            throw new DicomException( 26 );
         }
         // Only the flat byte[] branch reaches this point, because every other branch has already
         // returned or thrown.
         if ( !ForceCopy ) {
            SetDataFromArray( ba, parent );
         } else {
            // Take a copy
            int l = ba.Length;
            byte[] db = Utils.NewByte( l );
            Array.Copy( ba, db, l );
            SetDataFromArray( db, parent );
         }
         return;
      }


      #endregion

      #region Cache membership

      /// <summary>
      /// Memory-held data never reports a cache hit, so result is always null and false is
      /// returned.
      /// </summary>
      internal override bool Cached( int Frame1, out PixelContent result, PixelRequest request, DicomDataSet parent ) {
         result = null;
         return false;
      }

      #endregion

      #region Caching

      /// <summary>
      /// frame is one-based here, while SetStorage takes a zero-based index, so frame 1 lands in
      /// slot 0. frames and request are not used.
      /// </summary>
      internal virtual void CacheResult( PixelContent result, int frame, int frames, DicomDataSet parent, PixelRequest request ) {
         SetStorage( result.Data, frame - 1, parent );
         return;
      }

      #endregion

      #region SetDataFromArray

      /// <summary>
      /// Rejects the array with exception 501 unless its byte size, rounded up to even, equals the
      /// rounded total of either the expanded or the native frame length over all frames.
      /// </summary>
      internal virtual void SetDataFromArray<T>( T[] d, DicomDataSet parent ) where T : struct {
         uint ul = parent.NativeFrameLength;
         uint expandFrameLen = parent.ExpandedFrameLength;
         int nFrames = parent.FrameCount;
         int elementSize = Marshal.SizeOf( typeof( T ) );

         bool exp;
         uint rem_len;
         bool ex422;

         // Is expanded data and array length same? (They can be different when 422 filtering occurs).
         exp = ( ( nFrames * ( long )expandFrameLen + 1 ) & ~1L ) == ( ( d.Length * elementSize + 1 ) & ~1 );

         // Worked case: 3 frames of expanded length 5 give (15+1)&~1 = 16, which matches a 15-byte
         // array or 8 ushorts. In the ushort case the extra element is carried along as padding.
         if ( exp ) {
            rem_len = expandFrameLen;
            ex422 = false;
         }
         else {
            // Falls back to comparing against the total native length of all frames. A match here means the caller
            // supplied 422 data, which is then handled after storage is filled.
            exp = ( ( nFrames * ( long )ul + 1 ) & ~1L ) == ( ( d.Length * elementSize + 1 ) & ~1 );
            rem_len = ul;
            ex422 = true;
         }
         if ( !exp )
            throw new DicomException( 501 );
         // Storage is sized for all frames before any SetStorage call.
         AllocateStorage( nFrames, parent );
         // A single frame takes the caller's array as is, padding included. More frames are cut
         // into copies of rem_len bytes each: rem_len 512 with ushort gives 256 elements per
         // frame, with frame i starting at element 256*i.
         if ( nFrames == 1 ) {
            SetStorage( d, 0, parent );
         }
         else {
            for ( int i = 0 ; i < nFrames ; i++ ) {
               T[] sa = Utils.New<T>( rem_len / elementSize );
               Utils.ArrayCopy( d, ( ( long )i * rem_len / elementSize ), sa, 0, rem_len / elementSize );
               SetStorage( sa, i, parent );
            }
         }
         // Runs after every frame is stored, so the subclass sees the full native data.
         if ( ex422 )
            Handle422Data( parent );
      }

      #endregion

      #region Transfer

      /// <summary>
      /// Returns the number of bytes exchanged when reading, the count reported by
      /// WriteUncompressed when writing, and len unchanged for any other direction.
      /// </summary>
      internal override uint Transfer( CAssociationBase a, Direction d, DicomDataSet parent, uint len ) {
         uint ul = parent.NativeFrameLength;
         bool ex422 = parent.ShouldBe422;
         uint trueLen = 0;
         int nframes = parent.FrameCount;
         int Index;
         uint expectedLen;
         // Single-bit data is sized in bits and rounded to an even byte count: 3 frames of 100
         // bits give (300+15)/8 = 39, masked to 38. Other depths round the native total up to
         // even.
         if ( parent.BitsAllocated <= 1 )
            expectedLen = ( uint )( ( ( long )parent.BasicExpandedFrameLengthInBits * nframes + 15 ) / 8 & ~1L );
         else
            expectedLen = ( uint )( ( ( long )ul * nframes + 1 ) & ~1L );
         // Short data throws 502 only when the ValidatePixelLength setting is nonzero (default 1)
         // and the association depth is zero or less. Otherwise it is read as one frame of exactly
         // len bytes.
         if ( len < expectedLen ) {
            IsbadIcon = true; // Detect that we were reading from a bad Icon - and just do the best we can.
            if ( DicomGlobal.GetRegWord( "ValidatePixelLength", 1 ) != 0 && a.Depth <= 0 )
               throw new DicomException( 502 );
            CLogger.Log( a, LogLevel.WARNING, "Pixel data appears short" );
            ul = len;
            nframes = 1;
         }
         if ( d == Direction.READ ) {
            AllocateStorage( nframes, parent );
            for ( int i = 0 ; i < nframes ; i++ ) {
               Array sra;
               // The element type follows BitsAllocated, so ul bytes map to ul, ul/2 or ul/4
               // elements.
               if ( parent.BitsAllocated <= 8 )
                  sra = Utils.New<byte>( ul / 1 );
               else if ( parent.BitsAllocated <= 16 )
                  sra = Utils.New<ushort>( ul / 2 );
               else
                  sra = Utils.New<uint>( ul / 4 );
               uint hlen = 0;
               // On big-endian associations ItemLen is passed to Exchange along with the frame;
               // otherwise zero is passed.
               if ( a.IsBigEndian ) hlen = ItemLen( parent );
               // Each frame is exchanged into its own array, so the index restarts at zero.
               Index = 0;
               trueLen += ( uint )a.Exchange( d, sra, ref Index, ul, default( DataType ), hlen );
               SetStorage( sra, i, parent );
            }
            // Any bytes left after the last frame are read into a separate buffer that is not
            // stored, and they still count towards the returned length.
            if ( ( long )ul * nframes < len ) {
               byte[] padding = Utils.New<byte>( len - ul * nframes );
               int paddingIndex = 0;
               trueLen += ( uint )a.Exchange( d, padding, ref paddingIndex, ( uint )( ( long )len - ( long )ul * nframes ), DataType.DATA, 0 );
            }
            // The 422 step depends on the data set's ShouldBe422 flag, which was read before the
            // frames were stored.
            if ( ex422 )
               Handle422Data( parent );
         }
         else if ( d == Direction.WRITE || d == Direction.MOCKWRITE ) {
            trueLen += WriteUncompressed( a, d, parent );
         }
         else {
            trueLen += len;
         }
         return trueLen;
      }

      #endregion

      #endregion
   }
}
