/*
 * Parses a JPEG 2000 codestream marker by marker and decodes the packet data it holds. ReadImage
 * loops over markers: before the first SOT it stores coding parameters on the codec, and after an
 * SOT it stores them on the tile that SOT selects. Each SOD hands the packet bytes of that tile to
 * ReadData. ReadData either walks the tile's sorted packet-header layers through the main stream,
 * or reads JPP bins one layer at a time while holding a lock. DoDecompression then decodes the
 * code blocks and runs the inverse wavelet transform.
 */
using System;
using System.Collections.Generic;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal partial class J2K
    {
        public void ReadImage( bool HeaderOnly )
        {
            MarkerType marker;
            COX_Data thisCOD;
            COX_Data thisCOC;
            QCX_Data thisQCD;
            QCX_Data thisQCC;
            POC_Data thisPOC;
            RGN_Data thisRGN;
            SOT_Data thisSOT;
            // The loop ends at EOC or at the end of the stream; ReadMarker also reports EOC once
            // the stream runs out.
            bool eoc = false;
            ushort Lmar;

            while ( stream.Position < stream.Length && !eoc )
            {
                marker = ReadMarker();

                // If the stream ends right after marker value 216, that marker is taken as EOC,
                // but only when the default read behaviour sets this flag.
                if ( stream.Position == stream.Length && marker == ( MarkerType )216
                        && DicomGlobal.DefaultReadBehaviour?.TreatD8AsD9ForJ2KEOC == true )
                    marker = MarkerType.EOC;

                // A zero marker with padding auto-correction enabled ends parsing quietly instead
                // of reaching HandleUnknownMarker.
                if ( marker == 0 && DicomGlobal.GetRegWord( "J2KAutoCorrectPaddingData", 0 ) > 0 )
                    return;

                switch ( marker )
                {
                    case MarkerType.SOC:
                        continue;
                    case MarkerType.CRG:
                        CRG_Data CRG = new CRG_Data();
                        CRG.Read( this );
                        continue;
                    case MarkerType.RGN:
                        thisRGN = new RGN_Data();
                        thisRGN.Read( this );
                        // CurrentTile stays null until the first SOT, so this split sends
                        // main-header parameters to the codec and tile-part parameters to the
                        // tile. The same split applies to COD, COC, QCD, QCC and POC.
                        if ( CurrentTile == null )
                            rgn = thisRGN;
                        else
                            CurrentTile.rgn = thisRGN;
                        continue;
                    case MarkerType.PLT:
                        // The segment length counts its own two bytes, so Lmar = 10 skips 8 more
                        // bytes.
                        Lmar = ReadShort();
                        ReadBytes( Lmar - 2 );
                        continue;
                    case MarkerType.SIZ:
                        siz = new SIZ_Data();
                        siz.Read( this );
                        ComponentSetup();
                        continue;
                    case MarkerType.COD:
                        thisCOD = new COX_Data( marker );
                        thisCOD.Read( this );
                        if ( CurrentTile == null )
                            cod = thisCOD;
                        else
                            CurrentTile.cod = thisCOD;
                        // Header-only reads stop here, before the coefficient arrays are
                        // allocated.
                        if ( HeaderOnly )
                            return;
                        SetupIntArrays();
                        // Float arrays are added only when the main COD's wavelet transform type
                        // is 0.
                        if ( cod.WaveletTransformType == 0 )
                            SetupFloatArrays();
                        continue;
                    case MarkerType.COC:
                        thisCOC = new COX_Data( marker );
                        thisCOC.Read( this );
                        if ( CurrentTile == null )
                            coc[( int )thisCOC.Ccoc] = thisCOC;
                        else
                            CurrentTile.coc[( int )thisCOC.Ccoc] = thisCOC;
                        continue;
                    case MarkerType.QCD:
                        thisQCD = new QCX_Data( marker );
                        thisQCD.Read( this );
                        if ( CurrentTile == null )
                            qcd = thisQCD;
                        else
                            CurrentTile.qcd = thisQCD;
                        continue;
                    case MarkerType.QCC:
                        thisQCC = new QCX_Data( marker );
                        thisQCC.Read( this );
                        if ( CurrentTile == null )
                            qcc[( int )thisQCC.Cqcc] = thisQCC;
                        else
                            CurrentTile.qcc[( int )thisQCC.Cqcc] = thisQCC;
                        continue;
                    case MarkerType.TLM:
                        Lmar = ReadShort();
                        ReadBytes( Lmar - 2 );
                        continue;
                    case MarkerType.POC:
                        thisPOC = new POC_Data();
                        thisPOC.Read( this );
                        if ( CurrentTile == null )
                            poc = thisPOC;
                        else
                            CurrentTile.poc = thisPOC;
                        continue;
                    case MarkerType.SOT:
                        thisSOT = new SOT_Data(this);
                        thisSOT.Read( this );
                        // The tile index from SOT picks the tile that the markers that follow, and
                        // SOD, apply to.
                        CurrentTile = Tiles[(int)thisSOT.Isot];
                        CurrentTile.sot = thisSOT;
                        continue;
                    case MarkerType.SOD:
                        // Each SOD reads the packet data of the current tile from the main stream;
                        // no bin set is passed.
                        CurrentTile.SetupCache();
                        ReadData( null );
                        continue;
                    case MarkerType.COM:
                        com = new COM_Data();
                        com.Read( this );
                        continue;
                    case MarkerType.EOC:
                        eoc = true;
                        continue;
                    default:
                        HandleUnknownMarker( marker );
                        continue;
                }
            }
        }

        private void HandleUnknownMarker( MarkerType marker )
        {
            ushort Lmar;

            // Marker values 48 to 63 return without reading a length, and zero returns too.
            if ( ( int )marker >= 48 && ( int )marker <= 63 )
                return;

            if ( marker == 0 )
                return;

            // Marker value 216 in this position is an error.
            if ( marker == ( MarkerType )216 )
                throw new DicomException( 732, ( long )marker );

            // Any other marker is skipped using its length field.
            Lmar = ReadShort();
            ReadBytes( Lmar - 2 );
        }

        //Function ReadMarker
        //   Return:
        //       The next J2K marker from the stream
        public MarkerType ReadMarker()
        {
            MarkerType returnMarker;

            // Moves to a byte boundary and discards one byte. Any further MarkerType.FF bytes are
            // skipped, so the byte after that run is returned.
            JumpToNextByte( true );
            ReadByte();
            do
            {
                if ( stream.Position >= stream.Length )
                    return MarkerType.EOC;

                returnMarker = ( MarkerType )ReadByte();
            }
            while ( returnMarker == MarkerType.FF );

            return returnMarker;
        }

        //Function DoDecompression
        //   Does the IDWT all J2K work
        public bool DoDecompression( bool forceArray, WelroVo.Internal.PixelRequest request )
        {
            bool needsMatrix = false;

            LogTime( "Before DecodeBlocks" );
            DecodeBlocks( request );
            LogTime( "After DecodeBlocks" );

            // The NoIDWT override swaps in DummyIDWT, and the method then returns false because
            // needsMatrix is never set.
            if ( Parent.Overrides.ContainsKey( "NoIDWT" ) )
            {
                DummyIDWT( request );
            }
            else
            {
                needsMatrix |= IDWTAll( forceArray, request );
            }
            LogTime( "After IDWT" );
            return needsMatrix;
        }

        internal void LogTime( string s )
        {
            TimeSpan t;
            t = DateTime.Now - baseline;
            s = t.ToString() + " : " + s;
        }

        //Function ReadData
        // Reads packet data into the current tile
        public void ReadData( BinSet binset )
        {
            int b, l;
            PacketHeader thisHeader;
            ProgressionSorter sorter;
            LogTime( "Start ReadData" );

            // The tile setup runs on the first SOD for a tile only; later tile-parts of the same
            // tile reuse the headers, the order and the Dirty flags.
            if ( !CurrentTile.SetupDone )
            {
                // Only do this once
                CurrentTile.SetupDone = true;
                CurrentTile.SetupPacketHeaders( Direction.READ );

                LogTime( "SetupPacketHeaders done" );

                // Sorting happens only when type is 0.
                if ( type == 0 )
                {
                    // Make sure all packetheaders are in the optimum decoding order, since they get
                    // stored in an unsorted Dictionary form when initially read
                    sorter = new ProgressionSorter( CurrentTile.Progression, CurrentTile.ActivePOC );
                    sorter.Prepare( CurrentTile.HeaderLayerList );
                    CurrentTile.HeaderLayerList.Sort( sorter );
                }

                // One flag array per component and level: level 0 gets 1 flag and each later level
                // gets 4. With NL = 2 that gives sizes 1, 4, 4.
                CurrentTile.Dirty = new bool[ siz.Csiz ][][];
                for ( b = 0; b < siz.Csiz; b++ )
                {
                    CurrentTile.Dirty[ b ] = new bool[ CurrentTile.NL[ b ] + 1 ][];
                    for ( l = 0; l <= CurrentTile.NL[ b ]; l++ )
                        CurrentTile.Dirty[ b ][ l ] = l == 0 ? new bool[ 1 ] : new bool[ 4 ];
                }

                LogTime( "1" );
                LogTime( "End of Setup" );
            }

            if ( type != StreamType.JPP )
            {
                foreach ( PacketHeaderLayer thisLayer in CurrentTile.HeaderLayerList )
                {
                    // Reading stops at the first packet that fails or once the position reaches
                    // the end of the tile-part.
                    if ( !thisLayer.ReadPacket() )
                        break;

                    if ( Position >= CurrentTile.sot.End )
                        break;
                }

                // With padding correction enabled, a tile-part that ends early jumps forward to
                // its end, capped at three bytes before the stream end. With End = 5000 and Length
                // = 4000, Position becomes 3997.
                if ( CurrentTile.sot.End != 0 && Position < CurrentTile.sot.End
                        && DicomGlobal.GetRegWord( "J2KAutoCorrectPaddingData", 0 ) > 0 )
                    Position = Math.Min( CurrentTile.sot.End, Length - 3 );
                return;
            }

            // Reads data from JPPStream into CurrentTile
            foreach ( KeyValuePair<int, Bin> pair in binset.bins )
            {
                BinStream binstream;
                J2K thisJ2K = this;
                bool tookLock = false;
                thisHeader = CurrentTile.HeaderJPPList[pair.Key];

                Bin thisBin = pair.Value;

                try
                {
                    // The lock is held on this codec while its stream is swapped to the bin and
                    // read.
                    System.Threading.Monitor.Enter( thisJ2K, ref tookLock ); // preventing conflict with parallel decoding thread

                    //read from the stream
                    binstream = thisBin.ToStream();
                    SetStream( binstream );
                    // Each bin resumes at the position saved after its last layer that read
                    // successfully.
                    Position = thisHeader.Position;

                    // Layers are read until the header's layer count or the layers held in the bin
                    // run out, whichever comes first.
                    while ( Position < stream.Length && thisBin.Layer < thisHeader.layers.Length )
                    {
                        PacketHeader newHeader;

                        if ( thisBin.Layer >= binstream.Layers )
                            break;

                        // The header is cloned before each packet so that a failed read can
                        // restore its earlier state.
                        newHeader = thisHeader.Clone();

                        if ( !new PacketHeaderLayer( thisHeader, thisBin.Layer ).ReadPacket() )
                        {
                            // On failure the saved clone replaces the header in the list, and the
                            // bands drop what this layer added; the layer can then be read again
                            // when more data arrives.
                            CurrentTile.HeaderJPPList[pair.Key] = thisHeader = newHeader;

                            for ( int k = thisHeader.minband; k <= thisHeader.maxband; k++ )
                                thisHeader.bands[k].Revert( thisBin.Layer );
                            break;
                        }

                        // The layer count and position are advanced only after a packet is read
                        // successfully.
                        thisBin.Layer++;
                        thisHeader.Position = Position;
                    }
                }
                finally
                {
                    if ( tookLock )
                        System.Threading.Monitor.Exit( thisJ2K );
                }
            }
        }
    }
}
