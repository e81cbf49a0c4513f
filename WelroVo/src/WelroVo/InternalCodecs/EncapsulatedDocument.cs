/*
 * Wraps a whole input stream as an encapsulated document data set on import, and writes the stored
 * document bytes back out on export. Each import gets a fresh SOP Instance UID, and the input
 * transfer syntax name picks the SOP class and MIME type.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Codecs;
using WelroVo.UIDs;

namespace WelroVo.InternalCodecs
{
	/// <summary>
	/// Compressor/decompressor for the encapsulated document SOP Classes.
	/// </summary>
	internal class EncapsulatedDocument : IImporter, IExporter
	{
		#region IImporter Members

		/// <summary>
		/// The codec instance itself serves as the lock object.
		/// </summary>
		public object LockObject()
		{
			return this;
		}

		public bool Import(ImportArguments args)
		{
			// Rewinding first means the whole stream is copied even if it was read before.
			args.SourceStream.Position = 0;
			
			byte[] bytes = Utils.NewByte(args.SourceStream.Length);
			
			args.SourceStream.Read(bytes, 0, (int) args.SourceStream.Length);
			
			args.DataSet.Add(Keyword.EncapsulatedDocument, bytes);
			args.DataSet.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
			
			// Names other than CDA, PDF or STL leave SOP class and MIME type unset, yet import
			// still reports success.
			switch(args.InputTransferSyntax)
			{
				case "CDA":
					
					args.DataSet.Add(Keyword.SOPClassUID, SOPClasses.EncapsulatedCDA);
					args.DataSet.Add(Keyword.MIMETypeOfEncapsulatedDocument, "text/XML");
					
					break;

				case "PDF":
					
					args.DataSet.Add(Keyword.SOPClassUID, SOPClasses.EncapsulatedPDF);
					args.DataSet.Add(Keyword.MIMETypeOfEncapsulatedDocument, "application/pdf");

					break;

				case "STL":
					
					args.DataSet.Add(Keyword.SOPClassUID, SOPClasses.EncapsulatedSTL);
					args.DataSet.Add(Keyword.MIMETypeOfEncapsulatedDocument, "application/stl");
					
					break;
			}
			
			return true;
		}

		#endregion

		#region IExporter Members

		public void Export(CompressionArguments args)
		{
			// Error 722 is thrown only when the SOP class is none of the three encapsulated
			// classes and the data set also has no EncapsulatedDocument attribute.
			if (args.DataSet.SOPClass != (string) SOPClasses.EncapsulatedPDF
				&& args.DataSet.SOPClass != (string) SOPClasses.EncapsulatedCDA
				&& args.DataSet.SOPClass != (string) SOPClasses.EncapsulatedSTL
				&& args.DataSet[Keyword.EncapsulatedDocument].Exists == false)
				throw new DicomException(null, 722);
			
			byte[] bytes = (byte[]) args.DataSet[Keyword.EncapsulatedDocument].RawData;

			args.DestinationStream.Write(bytes, 0, bytes.Length);
		}

		#endregion
	}
}
