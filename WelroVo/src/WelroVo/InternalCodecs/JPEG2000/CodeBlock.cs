using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using WelroVo.Internal;
using WelroVo.Enums;
using System.Runtime.CompilerServices;
using WelroVo.Codecs;

namespace WelroVo.InternalCodecs.JPEG2000
{
	#region Code Block

	/// <summary>
	/// A code block of an Image Tile Component
	/// </summary>
	internal class CodeBlock
	{
        /// <summary>
        /// Table B-1 Pass length table
        /// </summary>
        public int[] codings;
        /// <summary>
        /// d-by-pass table
        /// </summary>
        public double[] DbyPass;
        public Rectangle ImageArea;
        public bool[] includes;
        public MemoryStream[] InputStreams;
        public int[][] Lengths;
        public int max;
        public int maxpasses;
        public Stream OutputStream;
        public PacketHeaderBand PcktBand;
        /// <summary>
        /// resolution for which the code block to be generated
        /// </summary>
        public int r;
        /// <summary>
        /// sub-band number
        /// </summary>
        public int band;
        /// <summary>
        /// x-index of the code block
        /// </summary>
        public int x;
        /// <summary>
        /// y-index of the code block
        /// </summary>
        public int y;
        public int[] RatesByPass;
        public bool[] Terminates;
        /// <summary>
        /// The n truncated then arithmetically coded bit planes from Table B.3
        /// </summary>
        public int ZeroPlanes;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="Layers"></param>
		/// <param name="r1"></param>
		/// <param name="band1"></param>
		/// <param name="x1"></param>
		/// <param name="y1"></param>
		/// <param name="p"></param>
		public CodeBlock(int Layers,int r1, int  band1, int x1, int y1, PacketHeaderBand p)
		{
            Lengths = new int[Layers][];
            includes = new bool[Layers];
            codings = Utils.NewInt(Layers);
            Terminates = new bool[Layers];
            r = r1;
			band = band1;
			PcktBand = p;
            x = x1;
			y = y1;
            Rectangle ra = p.tile.CBArea(r, p.i, p.k, x, y, band);
            int f = 1 << p.tile.NL[p.i] - J2K.N(r);
            ImageArea = Rectangle.FromLTRB(ra.Left * f, ra.Top * f, ra.Right * f, ra.Bottom * f);
        }
		
		public int TotalPasses
		{
			get
			{
				int s=0;

                int[] c = this.codings;
                int i = 0;
                while (i < c.Length)
                {
                    int t = c[i];
                    s += t;
                    i++;
                }
                return s;
			}
		}
		
		public override string ToString()
		{
			return r+" "+band+"("+x+","+y+")-"+PcktBand.k;
		}

		internal int PassesSoFar(int Layer)
		{
			int passes=0;
			int n=0;
			while(n<Layer)
			{
				passes+=codings[n];
				n++;
			}
			return passes;
		}
		
		
		internal int LengthSoFar(int Layer)
		{
			int len=0;
			int n=0;
			while(n<Layer)
			{
				if(Lengths[n]!=null)
					len+=Lengths[n][0];
				n++;
			}
			return len;
		}
		
	}

	#endregion

	#region Marker Segments

	#region COM Marker

	internal class COM_Data
	{
		#region Properties

		private byte[] Ccom;
		private ushort Lcom;
		private ushort Rcom;

		#endregion

		#region Constructors

		public COM_Data()	{}

		public COM_Data(string s)
		{
			Ccom=System.Text.Encoding.ASCII.GetBytes(s);
			Rcom=1;
			Lcom=(ushort) (Ccom.Length+4);
		}

		#endregion

		#region Methods

		public void Read(J2K j2k)
		{
			Exchange(j2k,J2K.Direction.READ);
		}

		public void Write(J2K j2k)
		{
			j2k.WriteMarker(MarkerType.COM);
			Exchange(j2k,J2K.Direction.WRITE);
		}

		public void Exchange(J2K j2k,J2K.Direction d)
		{
			j2k.ExchangeShort(ref Lcom,d);
			if (d == J2K.Direction.READ && Lcom < 4)
				throw new InvalidDataException("Invalid COM marker segment length");
			j2k.ExchangeShort(ref Rcom,d);
			j2k.ExchangeBytes(ref Ccom,Lcom-4,d);
		}
		
        #endregion
	}

	#endregion

	#region COD & COC Marker

	internal class COX_Data
	{
		public byte cbWidth;
		public byte cbHeight;
		public byte cbStyle;
		public ushort Ccoc;
		public ushort Layers;
		/// <summary>
		/// segment length
		/// <ul>
		///	<li>COC: 9+Nppc;
		///		Nppc = (Csiz<=16384) ? 1 : 3;</li>
		///	<li>COD: exactly 12+Nppc bytes if the scod field indicates
		///	    precinct information is present;
		///		Nppc = # bits in SPcoc field = 8(NL + 1);
		///		depends of value of scod field bit 0.
		///		Defined on pg 32.</li>
		///	</ul>
		/// </summary>
		private ushort Lcox;
		/// <summary>
		/// number of decomposition levels Nd(=NL)
		/// </summary>
		public byte Levels;
		private readonly MarkerType Marker;
        /// <summary>
        /// Indicates that the multiple component transformation is used
        /// if the image has 3 components
        /// Values 2 to 255 unspecified
        /// </summary>
        public byte MCT;
        /// <summary>
        /// SPcoc: array of size NL+1, one entry for each decomposition level
        /// indicates packet partition (precinct) size for each resolution level.
        /// xy= (4 bits, 4 bits) = (value&15, value>>4)
        /// The low order 4 bits give the exponent of the horizontal dimension of the PPw
        /// </summary>
        public byte[] PrecintSizes;
        /// <summary>
        /// progression order P (1 byte)
        /// 0=LRCP
        /// 1=RLCP
        /// 2=RPCL
        /// 3=PCRL
        /// 4=CPRL
        ///	other are unspecified
        /// </summary>
        public byte Progression;
        /// <summary>
        /// A little-endian byte containing flags.
        /// <ul>
        ///	<li>bit 0=PPx/PPy are present for COD only.
        ///		For COC, it's a reserved bit.</li>
        ///	<li>bit 1=SOP (Start of Packet) markers may be used to delimit packets.
        ///		For COC, it's a reserved bit.</li>
        ///	<li>bit 2=EPH (End of Packet Header) marker may be used to delimit packet headers.
        ///		For COC, it's a reserved bit.</li>
        ///	<li>bit 3-7=unspecified and reserved
        ///	</ul>
        /// </summary>
        private byte Scox;
        /// <summary>
        /// 0 = 9x7 irreversible
        /// 1 = 5-3 reversible
        /// </summary>
        public byte WaveletTransform;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="m"></param>
		public COX_Data(MarkerType m)
		{
			Marker=m;
		}

		#region Getters

		/// <summary>
		/// Using the selective arithmetic bypass coding mode
		/// </summary>
		public bool Bypass => (cbStyle & 1)>0;

        /// <summary>
        /// We should reset the context probabilities for arithmetic coding at
        /// the boundary between all coding passes.
        /// </summary>
        public bool Reset => (cbStyle & 2)>0;
        /// <summary>
        /// indicates if options of CB requires TERMALL or TERM
        /// </summary>
        public bool Terminate => (cbStyle & 4)>0;
        /// <summary>
        /// indicates if context should be formed only with state info from current and previous stripe
        /// THIS is vertically causal context formation.
        /// </summary>
        public bool VerticallyCausal => (cbStyle & 8)>0;
        /// <summary>
        /// Segmentation Symbol Used for each cleanup pass.
        /// </summary>
        public bool Segmentation => (cbStyle & 32)>0;

        /// <summary>
        /// Indicates the start of packet marker will be used.
        /// </summary>
        public bool UseSOP => (Scox & 2)>0;

        /// <summary>
        /// Indicates the end of packet header marker will be present.
        /// </summary>
        public bool UseEPH => (Scox & 4)>0;

        /// <summary>
        /// MCT Tranfrom Type
        /// </summary>
        public Jpeg2000Base.MultiComponentTransform MCTransformType => (Jpeg2000Base.MultiComponentTransform) MCT;

        public WelroVo.Enums.WaveletTransform WaveletTransformType => (WelroVo.Enums.WaveletTransform) WaveletTransform;

        #endregion

        #region Setters

        /// <summary>
        /// Copy settings from the options
        /// </summary>
        /// <param name="d"></param>
        /// <param name="Options"></param>
        public void FromDataSet(DicomDataSet d, Jpeg2000CompressionOptions Options)
        {
            var UserPrecincts = Options.PrecinctSize != 0;
            var UseSOP = false;
            var Terminate = false;
            Progression = (byte) Options.Progression;
            Layers = (ushort) Options.Layers;
            MCT = (byte) ((d.Planes == 3) ? 1 : 0);
            cbWidth = 4;
            cbHeight = 4;
            Levels = (byte) Options.ActualLevels;
            cbStyle = 0;
            if (UserPrecincts)
            {
                PrecintSizes = new byte [Levels + 1];
                var exponent = (byte) (17*Utils.Log2(Options.PrecinctSize));
                var i = 0;
                for (; i <= Levels; i++)
                {
                    PrecintSizes[i] = exponent;
                }
            }
            Scox = (byte) ((UserPrecincts ? 1 : 0) + (UseSOP ? 2 : 0) + (Terminate ? 4 : 0));
            WaveletTransform = 1; // always using the reversible transform
            Lcox = (ushort) (12 + (UserPrecincts ? Levels + 1 : 0));
        }

        #endregion

        #region Style Switches

        /// <summary>
        /// Indicates if bit x is bypassed.
        /// If the selective arithmetic coding bypass is enabled
        /// then from the 10th coding bit, passes end on every 3rd coding pass.
        /// </summary>
        /// <param name="pass"></param>
        /// <returns></returns>
        public bool IsBypass(uint pass)
        {
            if (!Bypass) return false;
            if (pass <= 9) return false;
            return pass%3 != 0;
        }


		/// <summary>
		/// Indicates if a given pass terminates the arithmetic
		/// coding codeword. When the terminate for all code-block option is enabled
		/// all code block passes end with termination information.  
		/// When the selective arithmetic coding bypass is enabled
		/// and termination is disabled, passes end on the second
		/// code pass in every arithmetic coding bypass group.
		/// </summary>
		/// <param name="pass"></param>
		/// <returns></returns>
		public bool Terminates(int pass)
		{
			if(Terminate) return true;
			if(!Bypass) return false;
			if(pass>=9) return (pass%3)!=1;
			return false;
		}

        /// <summary>
        /// Counts the terminating passes in the given range of coding passes.
        /// </summary>
        /// <param name="FirstPass"></param>
        /// <param name="NumberOfPasses"></param>
        /// <returns></returns>
        public int ByteBlocks(int FirstPass, int NumberOfPasses)
		{
			int SegmentSize=0;
			int p=FirstPass;
			while(p<FirstPass+NumberOfPasses)
			{
				if(Terminates(p)) SegmentSize++;
				p++;
			}
			return SegmentSize;
		}

        #endregion

        #region Marker Segments

        /// <summary>
        /// COD and COC markers share some code in JJ2000
        /// </summary>
        /// <param name="j2k"></param>
        public void Read(J2K j2k) => Exchange(j2k,J2K.Direction.READ);

        public void Write(J2K j2k)
		{
			j2k.WriteMarker(Marker);
			Exchange(j2k,J2K.Direction.WRITE);
		}

		/// <summary>
		/// Reads or writes the marker segment body
		/// </summary>
		/// <param name="j2k"></param>
		/// <param name="d"></param>
		public void Exchange(J2K j2k,J2K.Direction d)
		{
			j2k.ExchangeShort(ref Lcox,d);
			if(Marker==MarkerType.COC)
			{
				if(j2k.Csiz<257)
				{
					byte component=(byte) Ccoc;
					j2k.ExchangeByte(ref component,d);
					Ccoc=component;
				}
				else
					j2k.ExchangeShort(ref Ccoc,d);
			}
			j2k.ExchangeByte(ref Scox,d);
			if(Marker==MarkerType.COD)
			{
				j2k.ExchangeByte(ref Progression,d);
				j2k.ExchangeShort(ref Layers,d);
				j2k.ExchangeByte(ref MCT,d);
			}
			j2k.ExchangeByte(ref Levels,d);
			j2k.ExchangeByte(ref cbWidth,d);
			j2k.ExchangeByte(ref cbHeight,d);
			j2k.ExchangeByte(ref cbStyle,d);
			j2k.ExchangeByte(ref WaveletTransform,d);
			if((Scox & 1)>0)
				j2k.ExchangeBytes(ref PrecintSizes,Levels+1,d);
        }
        #endregion Marker Segments

        /// <summary>
        /// Get function that Decodes the packet precint size for a given decomposition level.
        /// xcoord = value&15
        /// return PPx;
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public int PPx(int r)
        {
            if ((Scox & 1) == 0)
            {
                return 15;
            }

            return PrecintSizes[r] & 15;
        }

        /// <summary>
        /// For a given decomposition level return the PPSy value.
        /// ycoord = value>>4 : AND with 1111 0000
        /// return PPy
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public int PPy(int r)
        {
            if ((Scox & 1) == 0)
                return 15;

            return PrecintSizes[r] >> 4;
        }

        /// <summary>
        /// Counts the passes from PassesSoFar up to and including the first
        /// terminating pass, limited by MaxPasses.
        /// </summary>
        /// <param name="PassesSoFar"></param>
        /// <param name="MaxPasses"></param>
        /// <returns></returns>
        internal int Passes(int PassesSoFar, int MaxPasses)
		{
			var n=PassesSoFar;
			while(n<MaxPasses-1)
			{
				if(Terminates(n)) break;
				n++;
			}
			// number of passes is the difference, i.e. how many passes have been included (by this packet)
			return n-PassesSoFar+1;
		}
    }	

	#endregion

	#region CRG Region Of Interest

	internal class CRG_Data
	{
		private J2K j2k;
		private ushort  Lcrg;
		private ushort[] Xcrg;
		private ushort[] Ycrg;
		
		public void Read(J2K j) 
		{
			Exchange(j,J2K.Direction.READ);
		}
		
		public void Write(J2K j) 
		{
			j.WriteMarker(MarkerType.CRG);
			Exchange(j,J2K.Direction.WRITE);
		}
		
		public void Exchange(J2K j,J2K.Direction d) 
		{
			j2k = j;
			j2k.ExchangeShort(ref Lcrg,d);
			if (d == J2K.Direction.READ && Lcrg < 2)
				throw new InvalidDataException("Invalid CRG marker segment length");
			int count = (Lcrg-2)/4;
			if (d == J2K.Direction.READ)
			{
				Xcrg=Utils.NewUshort(count);
				Ycrg=Utils.NewUshort(count);
			}
			int n = 0;
			while (n < count)
			{
				j2k.ExchangeShort(ref Xcrg[n], d);
				j2k.ExchangeShort(ref Ycrg[n], d);
				n++;
			}
		}
	}

	#endregion

	#endregion

	#region Progressive Queue

	internal class ExplicitQueueItem : ProgressiveQueueItem
	{
		internal int m_priority;
		private readonly PixelRequest bdt;

		public ExplicitQueueItem(ImageRenderer image,PixelRequest Request,int Priority,bool g,bool d) : base(image,g,d,image.CurrentFrame)
		{
			m_priority=Priority;
			bdt=Request;
		}

		public ExplicitQueueItem(DicomDataSet image,PixelRequest Request,int Priority,bool g,bool d,int Frame) : base(image,g,d,Frame)
		{
			m_priority=Priority;
			bdt=Request;
		}

		public override PixelRequest Request => bdt;

        public override int Priority => m_priority;

        public override bool Volatile => false;
    }

	#endregion
}
