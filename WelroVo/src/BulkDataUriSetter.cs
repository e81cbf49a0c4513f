/*
 * Stamps bulk data URIs onto a DICOM data set: SetBulkDataUris visits each attribute path through
 * ForEachAttribute, asks the caller's function for a URI, and stores its string form on that
 * path's target attribute.
 */
using System;
using System.Collections.Generic;
using WelroVo;

abstract class BulkDataUriSetter
{
    static List<string> tags;

    static BulkDataUriSetter()
    {
        tags = new List<string>
        {
            "FL",
            "FD",
            "IS",
            "LT",
            "OB",
            "OD",
            "OF",
            "OW",
            "SL",
            "SS",
            "ST",
            "UL",
            "UN",
            "US",
            "UT"
        };
    }

    public static void SetBulkDataUris(DicomDataSet dataset, Func<SequencePath, Uri> getBulkDataUri)
    {
        dataset.ForEachAttribute(path =>
        {
            Uri bulkDataUri = getBulkDataUri(path);
            // A null result leaves that attribute's BulkDataUri as it was, so the callback can
            // skip attributes.
            if (bulkDataUri != null)
                path.TargetAttribute.BulkDataUri = bulkDataUri.ToString();
        });
    }
}
