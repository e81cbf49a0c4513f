/*
 * Moves a whole document between a raw stream and a DICOM data set: Import stores the stream's
 * bytes, a new SOP Instance UID, and a SOP class and MIME type, while Export writes those bytes
 * back out.
 */
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;

class EncapsulatedDocumentCodec : IImporter, ICodecBase, IExporter
{
    public void Export(CompressionArguments args)
    {
        // Throws only when the SOP class is none of the three encapsulated types and the document
        // element is also absent, so either condition alone lets export go on.
        if (args.DataSet.SOPClass != SOPClasses.EncapsulatedPDF
            && args.DataSet.SOPClass != SOPClasses.EncapsulatedCDA
            && args.DataSet.SOPClass != SOPClasses.EncapsulatedSTL
            && !args.DataSet[Keyword.EncapsulatedDocument].Exists)
            throw new DicomException((DicomStreamBase) null, 722);

        byte[] b = (byte[]) args.DataSet[Keyword.EncapsulatedDocument].RawData;
        args.DestinationStream.Write(b, 0, b.Length);
    }

    public object LockObject() => this;

    public bool Import(ImportArguments args)
    {
        // Rewinding makes the read start at byte 0 even if the stream was already read.
        args.SourceStream.Position = 0;
        byte[] buffer = DicomMediaUtilities.CreateByteArray(args.SourceStream.Length);
        args.SourceStream.Read(buffer, 0, (int)args.SourceStream.Length);
        args.DataSet.Add(0x0042, 0x0011, buffer);
        args.DataSet.Add(0x0008, 0x0018, DicomGlobal.NewUID());

        if (args.InputTransferSyntax == "PDF")
        {
            args.DataSet.Add(0x0008, 0x0016, SOPClasses.EncapsulatedPDF);
            args.DataSet.Add(0x0042, 0x0012, "application/pdf");
        }
        else if (args.InputTransferSyntax == "CDA")
        {
            args.DataSet.Add(0x0008, 0x0016, SOPClasses.EncapsulatedCDA);
            args.DataSet.Add(0x0042, 0x0012, "text/XML");
        }
        else if (args.InputTransferSyntax == "STL")
        {
            args.DataSet.Add(0x0008, 0x0016, SOPClasses.EncapsulatedSTL);
            args.DataSet.Add(0x0042, 0x0012, "application/stl");
        }

        // Any other InputTransferSyntax also returns true but leaves the SOP class and MIME type
        // unset.
        return true;
    }
}
