/*
 * Walks every attribute of a data set, asks the caller's store function for a URI, and records any
 * URI returned as that attribute's bulk data URI.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Internal
{
	internal abstract class WebConverter
	{
		static List<string> VRs = new List<string> { "FL", "FD", "IS", "LT", "OB", "OD", "OF", "OW", "SL", "SS", "ST", "UL", "UN", "US", "UT" };

		public static void PrepareBulkData(DicomDataSet DataSet, Func<SequencePath, Uri> StoreData)
		{
			DataSet.ForEachAttribute(
					delegate(SequencePath x)
					{
						Uri bulkDataUri = StoreData(x);

						// A null URI leaves the attribute's bulk data URI untouched.
						if (bulkDataUri != null)
							x.TargetAttribute.BulkDataUri = bulkDataUri.ToString();
					}
				);
		}
	}
}
