using System.Collections.Generic;
using System;
using System.Drawing;

using WelroVo.Enums;
using WelroVo.UIDs;
using WelroVo.Validation;

namespace WelroVo
{
	/// <summary>
	/// Implements the DICOM Print Service Class User
	/// </summary>
	public class DicomPrint
	{
		#region Private Data
		
		//identifies the current film box
		string FilmBoxUID;
		//stores the SOPClasses of each image box
		List<string> ImageSOPClasses;
		//stores the SOPInstanceUIDs of each image box
		List<string> SOPInstanceUIDs;
		//determines whether colour printing will be used
		bool PrintColor;
		//determines whether the next image starts a new film box
		bool FirstPrint;
		//determines position of the next image
		int FNextPosition;
		//stores the SOPInstanceUID of the film session
		string SOPInstanceUID;
		//Any object that has been associated with this print request
		object FTag;

		//These DicomDataSets are used to store images and attribute lists for printing
		DicomDataSet FSession;
		DicomDataSet FPrinter;
        DicomDataSet FFilmBox;
        DicomDataSet FImageBox;
        DicomDataSetCollection FAnnotations;
        DicomAssociation FConnection;

		int BitsPerSample;

		#endregion
		#region Construction / Destruction
		
		/// <summary>
		/// Constructs the DicomPrint Service Class User.
		/// </summary>
		public DicomPrint()
		{
			// The film box and session data sets must exist before the property setters below
			// write into them.
			FFilmBox= DicomDataSet.CreateDefault();
			FSession= DicomDataSet.CreateDefault();
			Printer= DicomDataSet.CreateDefault();
			FAnnotations= new DicomDataSetCollection();
			FImageBox= DicomDataSet.CreateDefault();
			ImageSOPClasses= new List<string>();
			SOPInstanceUIDs= new List<string>();

			FNextPosition= 0;
			FirstPrint= true;
			// Colour is off by default, so the grayscale print class and a 12-bit depth apply
			// unless changed before Open.
			BitDepth= 12;
			PrintColor= false;
			Orientation="PORTRAIT";
			FilmSize= "";
			AnnotationFormat ="";
			// The escaped backslash gives the DICOM multi-value separator, so the value is
			// STANDARD\1,1.
			Format= "STANDARD\\1,1";
			Copies= 1;
		}

		#endregion

		
		#region Public Properties

		/// <summary>
		/// Stores custom data associated with this print request.
		/// </summary>
		public object Tag
		{
			get
			{
				return FTag;
			}
			set
			{
				FTag= value;
			}
		}

		/// <summary>
		/// The DicomDataSet containing attributes related to the current print session.
		/// </summary> 
        public DicomDataSet Session
        {
            get
            {
                return FSession;
            }
        }

		/// <summary>
		/// Stores the current MetaSOPClass.
		/// </summary>
		/// <remarks>Basic Color Print when Colour is true, otherwise Basic Grayscale Print.</remarks>
		public string MetaSOPClass  
		{
			get
			{
				if (PrintColor)
					return MetaSOPClasses.BasicColorPrint;
				else
					return MetaSOPClasses.BasicGrayscalePrint;
			}
		}

		/// <summary>
		/// Describes the number of copies to be printed of each film box (Session).
		/// </summary>
		/// <remarks>Default = 1.</remarks>
		public short Copies 
		{
			get
			{
				// This throws if Number of Copies is missing or is not a valid short.
				return Int16.Parse(Session.GetAttributeByKeyword(Keyword.NumberOfCopies).ToString());
			}
			set
			{
				Session.SetString(Keyword.NumberOfCopies, value.ToString());
			}
		}

		/// <summary>
		/// The DicomDataSet containing the printer data returned by the SCP during DicomPrint.Open.
		/// </summary>
		public DicomDataSet Printer
		{
			get
			{
				return FPrinter;
			}
			private set
			{ 
				FPrinter= value; 
			}
		}

		/// <summary>
		/// Gets the DicomDataSet containing attributes related to the current film box.
		/// </summary>
		public DicomDataSet FilmBox
		{
			get
			{
				return FFilmBox;
			}
		}

	    /// <summary>
	    /// Gets the DicomDataSet containing attributes describing the current image box content.
	    /// </summary>
	    public DicomDataSet ImageBox
	    {
	        get
	        {
	            return FImageBox;
	        }
	    }

	    /// <summary>
	    /// Gets the DicomDataSetCollection containing DicomDataSet instances describing annotation attributes.
	    /// </summary>
	    /// <remarks>Each item in the collection has a corresponding position value.</remarks>
	    public DicomDataSetCollection Annotations
	    {
	        get
	        {
	            return FAnnotations;
	        }
	    }

		/// <summary>
		/// Stores the Film Box size.
		/// </summary>
		public string FilmSize
		{
			get
			{
				return FilmBox.GetAttributeByKeyword(Keyword.FilmSizeID).ToString();
			}
			set
			{ 
				FilmBox.SetString(Keyword.FilmSizeID,value);
			}
		}

	    /// <summary>
	    /// Describes the orientation of the images on the film.
	    /// </summary>
	    public string Orientation
	    {
	        get
	        {
	            return FilmBox.GetAttributeByKeyword(Keyword.FilmOrientation).ToString();
	        }
	        set
	        {
	            FilmBox.SetString(Keyword.FilmOrientation, value);
	        }
	    }

	    /// <summary>
	    /// Describes the layout of the print page.
	    /// </summary>
	    /// <remarks>Default = STANDARD\1,1. </remarks>
	    public string Format
	    {
	        get
	        {
	            return FilmBox.GetAttributeByKeyword(Keyword.ImageDisplayFormat).ToString();
	        }
	        set
	        {
	            FilmBox.SetString(Keyword.ImageDisplayFormat, value);
	        }
	    }

	    /// <summary>
	    /// Describes the layout of the annotation.
	    /// </summary>
	    /// <remarks>An empty string removes the attribute from the film box.</remarks>
	    public string AnnotationFormat
	    {
	        get
	        {
				if ((FilmBox.GetAttributeByKeyword(Keyword.AnnotationDisplayFormatID).ExistsWithValue))
					return FilmBox.GetAttributeByKeyword(Keyword.AnnotationDisplayFormatID).ToString();
				else
					return "";
			}
	        set
	        {
	            // An empty string removes the attribute entirely, so no empty Annotation Display
	            // Format ID is sent to the SCP.
	            if (value == "")
	                FilmBox.Remove(Keyword.AnnotationDisplayFormatID);
	            else
	                FilmBox.SetString(Keyword.AnnotationDisplayFormatID, value);
	        }
	    }

		/// <summary>
		/// Determines the position of the next image.
		/// </summary>
		/// <remarks>The value must not be negative.  Once a film box has been created, it may not
		/// exceed the number of image boxes on the film.  The value is reset by DicomPrint.PrintFilm
		/// and DicomPrint.Close.
		/// </remarks>
        public int NextPosition
        {
            get
            {
                return FNextPosition;
            }
            set
            {
                if (value < 0)
                    throw new DicomException((DicomErrorSource)null, 420);
                // The upper bound is only enforced once a film box exists and its image box count
                // is known. SOPInstanceUIDs.Count is the number of boxes on the film, and the value
                // must be less than the count.
                if (value >= SOPInstanceUIDs.Count && !FirstPrint)
                    throw new DicomException((DicomErrorSource)null, 420);
                FNextPosition= value;
			}
		}

		/// <summary>
		/// Returns the DicomAssociation object used to connect to the printer.
		/// </summary>
		/// <remarks>The instance is created during DicomPrint.Open.</remarks>
		public DicomAssociation Connection
		{
			get
			{
				return FConnection;
			}
			private set 
			{
				FConnection= value;
			}
		}

		/// <summary>
		/// Determines whether colour printing will be used.
		/// </summary>
		/// <remarks>The value can only be changed when Connection is null.</remarks>
		public bool Colour
		{
			get
			{
				return PrintColor;
			}
			set
			{
				// The grayscale or colour meta class is negotiated in Open, so a later change
				// would not match the association.
				if (FConnection != null)
					throw new DicomException(514);
				PrintColor= value;
		}
		}

		/// <summary>
		/// Determines the number of bits per sample used when rendering grayscale images for printing.
		/// </summary>
		/// <remarks>Default = 12.  Colour images are rendered with 8 bits per sample.</remarks>
		public int BitDepth
		{
			get
			{
				return BitsPerSample;
			}
			set
			{
				BitsPerSample= value;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Creates a connection with the desired printer.
		/// </summary>
		/// <param name="Node">Network name or IP address of the SCP</param>
		/// <param name="Port">Port number associated with the SCP</param>
		/// <param name="CallingAE">AE title to identify this SCU</param>
		/// <param name="CalledAE">AE title of the SCP</param>
        /// <remarks>Any existing connection is closed first.  The printer state is read into
        /// Printer and a new film session is created from Session.</remarks>
        public void Open(string Node, int Port, string CallingAE, string CalledAE)
        {
            Open(new DicomAssociation(), Node, Port, CallingAE, CalledAE);
        }

        // Opens the given association as the connection
        internal void Open(DicomAssociation Association, string Node, int Port, string CallingAE, string CalledAE)
        {
            DicomDataSet Attributes;

            // Closing first prints any partly filled film on the previous association before it is
            // replaced.
            Close();

            //Create the new connection
            Connection = Association;

            DicomContextCollection PC = Connection.RequestedContexts;
            // Both the print meta class and the annotation box class are proposed, because
            // PrintImage switches between them on the same association.
            PC.Add(MetaSOPClass);
            PC.Add(SOPClasses.BasicAnnotationBox);
            Connection.Open(Node, Port, CallingAE, CalledAE);
            // The meta class is fixed from Colour at this point, which is why Colour cannot change
            // while Connection is set.
            Connection.MetaSOPClass = MetaSOPClass;

            //obtain current state of the printer
            Attributes = new DicomDataSet(ValidationOptions.None);
            Connection.NGet(SOPClasses.Printer, WellKnownInstances.Printer, Attributes);
            CheckStatus("Failed to Get Printer Object");
            // Printer is replaced with the SCP's reply. The Attributes set only serves as the
            // N-GET request identifier.
            Printer = Connection.ReturnedIdentifier;

            //create the session
            Connection.NCreate(SOPClasses.BasicFilmSession, "", Session);
            CheckStatus("Failed to Create Film Session");
            // LastInstanceUID holds the UID the SCP assigned to the new film session.
            SOPInstanceUID= Connection.LastInstanceUID;
        }

		/// <summary>
		/// Closes the connection with the SCP.
		/// </summary>
		/// <remarks>Any images awaiting printing are printed.  Also resets the 
		/// DicomPrint.NextPosition property.</remarks>
		public void Close()
		{
	        if (Connection != null)
	        {
	            PrintFilm();
	            Connection.Close();
	            Connection = null;
	        }
	        FNextPosition = 0;
		}

        /// <summary>
        /// Sends an image to the next image box of the current FilmBox.
        /// </summary>
        /// <param name="Image">DicomDataSet containing the image</param>
        /// <param name="Raw">When true, the image is sent without being rendered first</param>
        /// <remarks>Requires that Connection was successfully initialized.  For the first image of a film,
        /// the film box is created and the image boxes and annotation boxes returned by the SCP are recorded;
        /// the current Annotations are sent at the same time.  Unless Raw is true, the image is rendered
        /// as colour when Colour is true, otherwise as grayscale with BitDepth bits per sample.
        /// When the last image box has been filled, the film is printed.</remarks> 
        public void PrintImage(DicomDataSet Image, bool Raw)
	    {
            string InstanceUID;
            string ClassUID;
	        ImageRenderer SourceImage;

	        if (Connection == null)
	            throw new DicomException((DicomErrorSource)null, 438);

	        if (FirstPrint)
	        {
	            FirstPrint = false;
	            //establish film box referencing the film session
	            FilmBox.AddReferencedImage(Keyword.ReferencedFilmSessionSequence,
	                DicomUid.FromString(SOPClasses.BasicFilmSession.Value), DicomUid.FromString(SOPInstanceUID));
	            Connection.NCreate(SOPClasses.BasicFilmBox, "", FilmBox);
	            CheckStatus("Failed to Create Film Box");

	            FilmBoxUID = Connection.LastInstanceUID;

	            DicomDataSet DS = Connection.ReturnedIdentifier;
	            DicomDataSetCollection ImageBoxes = DS.GetAttributeByKeyword(Keyword.ReferencedImageBoxSequence).MaterializeSequence();
	            // A film box with no image boxes could never receive an image, so it is treated as
	            // an error.
	            if (ImageBoxes == null || ImageBoxes.Count <= 0)
	                throw new DicomException((DicomErrorSource)null, 419);

	            // NextPosition can be set to any non-negative value before the film box exists, so
	            // it is only checked here against the real image box count; an out-of-range start
	            // falls back to the first box.
	            if (FNextPosition >= ImageBoxes.Count)
	                FNextPosition = 0;

	            //Add information about the image boxes to the remembered lists
	            SOPInstanceUIDs.Clear();
	            ImageSOPClasses.Clear();
	            foreach (DicomDataSet ImageBoxReference in ImageBoxes)
	            {
	                SOPInstanceUIDs.Add(ImageBoxReference.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String);
	                ImageSOPClasses.Add(ImageBoxReference.GetAttributeByKeyword(Keyword.ReferencedSOPClassUID).String);
	            }

	            //send the annotations to the annotation boxes of the film box
	            DicomAttribute AnnotationBoxes = DS.GetAttributeByKeyword(Keyword.ReferencedBasicAnnotationBoxSequence);
	            // The SCP may return no annotation boxes, for example when no AnnotationFormat was
	            // requested. In that case Annotations are not sent.
	            if (AnnotationBoxes.Exists && AnnotationBoxes.sequence != null)
	            {
	                DicomDataSetCollection AnnotationReferences = AnnotationBoxes.MaterializeSequence();
	                // Annotations are paired with annotation boxes by collection index, not by
	                // their AnnotationPosition value. Whichever list is longer has its extra
	                // entries ignored.
	                for (int iCount = 0; iCount < AnnotationReferences.Count && iCount < Annotations.Count; iCount++)
	                {
	                    string AnnotationUID = AnnotationReferences[iCount].GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).ToString();
	                    DicomDataSet Annotation = Annotations[iCount];
	                    // The annotation N-SET is sent under the Basic Annotation Box class. The
	                    // print meta class is restored afterwards so that later image N-SETs and
	                    // film box actions use it again.
	                    Connection.MetaSOPClass = SOPClasses.BasicAnnotationBox;
	                    Connection.NSet(SOPClasses.BasicAnnotationBox, AnnotationUID, Annotation);
	                    CheckStatus("Failed to Send Annotation Data (N-SET)");
	                    Connection.MetaSOPClass = MetaSOPClass;
	                }
	            }
	        }

	        SourceImage = new ImageRenderer(Image);
	        if (!Raw)
	            SourceImage = SourceImage.RenderWithOrigin(PrintColor ? 8 : BitDepth, PrintColor ? 3 : 1, false, 1f, default(Rectangle), false, 1);

	        // FNextPosition counts the boxes already used, while Image Box Position is 1-based, so
	        // it is incremented before use. For example, with NextPosition = 2 the image goes to
	        // position 3, which is list index 2.
	        FNextPosition += 1;
	        ImageBox.SetUShort(Keyword.ImageBoxPosition, (ushort) FNextPosition);

	        // The sequence item holds only the image pixel attributes and Pixel Aspect Ratio
	        // (PS3.4 H.4.3.1); the SCP refuses any other, such as the rendered window.
	        DicomDataSet Item = SourceImage.DataSet.Clone(false) as DicomDataSet;
	        Keyword[] ItemKeywords = { Keyword.SamplesPerPixel, Keyword.PhotometricInterpretation, Keyword.PlanarConfiguration,
	            Keyword.Rows, Keyword.Columns, Keyword.PixelAspectRatio, Keyword.BitsAllocated, Keyword.BitsStored,
	            Keyword.HighBit, Keyword.PixelRepresentation, Keyword.PixelData };
	        foreach (DicomAttribute Attribute in new List<DicomAttribute>(Item))
	            if (Array.IndexOf(ItemKeywords, Attribute.KeywordCode) < 0)
	                Item.Remove(Attribute.KeywordCode);

	        // The image goes into the grayscale or colour sequence that matches the negotiated
	        // meta class.
	        ImageBox.Remove(Keyword.BasicColorImageSequence);
	        ImageBox.Remove(Keyword.BasicGrayscaleImageSequence);
	        if (PrintColor)
	            ImageBox.AddSequenceItem(Keyword.BasicColorImageSequence, Item);
	        else
	            ImageBox.AddSequenceItem(Keyword.BasicGrayscaleImageSequence, Item);

	        // The SCP-assigned image box UIDs and classes are kept in the order returned, so index
	        // FNextPosition - 1 matches the position just written.
	        InstanceUID = SOPInstanceUIDs[FNextPosition - 1];
	        ClassUID = ImageSOPClasses[FNextPosition - 1];
	        Connection.NSet(ClassUID, InstanceUID, ImageBox);
	        CheckStatus("Failed to Send DicomImage Data (N-SET)");
	        // The film is printed as soon as the last box is filled. With STANDARD\2,2 the SCP
	        // returns 4 image boxes, so the fourth image triggers PrintFilm and the fifth starts a
	        // new film box.
	        if (FNextPosition >= SOPInstanceUIDs.Count)
	            PrintFilm();
	    }

	    /// <summary>
	    /// Used to print the page.
	    /// </summary>
	    /// <remarks>Called by DicomPrint.PrintImage when the last image box has been filled and by
	    /// DicomPrint.Close.  If images have been placed on the current film box, it is printed and deleted.
	    /// Afterwards the next image starts a new film box and the collection of SOPClasses 
	    /// and SOPInstanceUIDs is reset.</remarks>
	    public void PrintFilm()
	    {
			DicomDataSet result;

	        // A zero position means no image has been placed on the current film box, so nothing
	        // is printed or deleted. Action ID 1 is the film box print action.
	        if (Connection != null && FNextPosition != 0)
	        {
	            //Action the Film Box
	            result = new DicomDataSet(ValidationOptions.None);
	            Connection.NAction(SOPClasses.BasicFilmBox, FilmBoxUID, 1, result);
	            CheckStatus("Failed to Print Film");

	            //Clear the Film Box
	            Connection.NDelete(SOPClasses.BasicFilmBox, FilmBoxUID);
	            CheckStatus("Failed to Delete Film Box");
	        }

	        // The state is reset whether or not anything was printed, so the next PrintImage
	        // always creates a new film box.
	        FNextPosition = 0;
	        FirstPrint = true;
	        SOPInstanceUIDs.Clear();
	        ImageSOPClasses.Clear();
		}

		/// <summary>
		/// Evaluates Connection.LastStatus and throws exceptions for failure codes or logs messages for warnings.
		/// </summary>
		/// <param name="Message">Description of current operation</param>
		public void CheckStatus(string Message)
        {
            int status = Connection.LastStatus;
	        // Zero is success. Warning statuses are logged and processing continues; any other
	        // status throws with the operation description.
	        if (status == 0)
	            return;
	        if (Utils.IsWarning(status))
	        {
	            string Msg = string.Format("Warning code received during printing: {0:G}.  Status code=0x{1:X}", Message, status);

	                DicomLogger.LogEntry(null, ProcessPhase.Unset, LogLevel.WARNING, Msg);

				return;
			}
	        throw new DicomException((DicomErrorSource)null, 421, Message, status);
	    }

	    /// <summary>
	    /// Add an annotation to the AnnotationCollection (indexed according to position on the film).
	    /// </summary>
	    /// <param name="AnnotationID">Position of the annotation on the film</param>
	    /// <param name="AnnotationString">Content of the annotation</param>
	    /// <remarks>If an annotation is already present at the specified position,
	    /// it is replaced with the new annotation.  Each new annotation is added
	    /// as a new item to Annotations.</remarks>
	    public void AddAnnotation(int AnnotationID, string AnnotationString)
	    {
	        int iCount;
	        DicomDataSet DS;
	        DicomAttribute TextPosition;

	        // The loop runs backwards so that removing an item does not shift the items still to
	        // be checked. Every earlier entry with the same position is removed, not just the
	        // first.
	        for (iCount = Annotations.Count - 1; iCount >= 0; iCount--)
	        {
	            DS = Annotations[iCount];
	            TextPosition = DS.GetAttributeByKeyword(Keyword.AnnotationPosition);
	            if (TextPosition.ExistsWithValue)
	            {
	                if (TextPosition.GetFirstUInt16() == AnnotationID)
	                {
	                    Annotations.Remove(DS);
	                }
	            }
	        }

	        DicomDataSet PrintSCPAnnotations = new DicomDataSet(ValidationOptions.None);
	        // The position is stored as an unsigned short, so values outside 0 to 65535 wrap.
	        PrintSCPAnnotations.SetUShort(Keyword.AnnotationPosition, (ushort) AnnotationID);
	        PrintSCPAnnotations.SetString(Keyword.TextString, AnnotationString);
	        // The new annotation is appended at the end. A replaced position therefore moves later
	        // in the index order used when sending to annotation boxes.
	        Annotations.Add(PrintSCPAnnotations);
		}

		#endregion
	}
}
