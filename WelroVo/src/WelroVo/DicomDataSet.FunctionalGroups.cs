using WelroVo.Enums;
using System;
using System.Collections.Generic;

namespace WelroVo
{
  /// <summary>
  /// Represents a basic DICOM dataset.  This object is a collection of <see cref="DicomAttribute">DicomAttributes</see>.
  /// </summary>
  public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
  {
    /// <summary>
    /// Finds the specified functional group in a multiframe image, looking first in the shared functional groups and then in the per-frame functional groups.
    /// </summary>
    /// <param name="FunctionalGroup"></param>
    /// <param name="FunctionalElement"></param>
    /// <param name="Frame"></param>
    /// <returns>The functional group dataset for the frame, or null if it is not present</returns>
    /// <remarks>
    /// The shared functional group sequence is checked first, then the per-frame functional group sequence.
    /// If the per-frame functional group sequence has fewer items than the requested frame, this is handled as per
    /// Private registry value named MissingPerFrameFunctionalGroupHandling. Valid values are 0 - throw an Exception, 1 - return an empty dataset, 2 - use the first frame of the functional group data.
    /// </remarks>
    public DicomDataSet FunctionalGroupDataSet(int FunctionalGroup, int FunctionalElement, int Frame)
    {
      DicomDataSet dataSet = null;

      // A shared group wins over the per-frame item, so a frame never sees its own copy when both
      // exist.
      if (this[Keyword.SharedFunctionalGroupsSequence].ExistsWithValue)
      {
        var functionalGroups = this[Keyword.SharedFunctionalGroupsSequence].Value as DicomDataSetCollection;
        if (functionalGroups != null && functionalGroups.Count > 0 && functionalGroups[0][FunctionalGroup, FunctionalElement].Exists)
        {
          // Only the first item of the functional group sequence is used; a present tag whose
          // value is not a sequence is treated as absent and falls through to the per-frame
          // lookup.
          if (functionalGroups[0][FunctionalGroup, FunctionalElement].Value is DicomDataSetCollection groups)
            dataSet = groups[0];
          else
            dataSet = null;
        }
      }

      if (dataSet != null)
        return dataSet;

      if (!this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
        return null;

      var funcGroups = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
      if (funcGroups == null)
        return null;

      // Frame is 1-based, so Count 3 serves frames 1 to 3; frame 4 falls into the
      // registry-controlled handling below. Any other registry value leaves Frame unchanged and
      // the index below will fail.
      if (funcGroups.Count < Frame)
      {
        int UseFirstFuncGroup = DicomGlobal.GetRegWord("MissingPerFrameFunctionalGroupHandling", 0);

        switch (UseFirstFuncGroup)
        {
          case 0: throw new DicomException(713, Frame);
          case 1: return Empty;
          // Frame 1 maps to index 0, so this reuses the first per-frame item for every
          // out-of-range frame.
          case 2: Frame = 1; break;
        }
      }

      DicomDataSet localDataSet = funcGroups[Frame - 1];

      if (!localDataSet[FunctionalGroup, FunctionalElement].Exists)
        return null;

      if (localDataSet[FunctionalGroup, FunctionalElement].Value is DicomDataSetCollection dicomDataSets)
        return dicomDataSets[0];

      return null;
    }

    /// <summary>
    /// Finds the specified functional group in a multiframe image, looking first in the shared functional groups and then in the per-frame functional groups.
    /// </summary>
    /// <param name="Macro">Keyword for the functional group</param>
    /// <param name="Frame"></param>
    /// <returns>The functional group dataset for the frame, or null if it is not present</returns>
    /// <remarks>
    /// The shared functional group sequence is checked first, then the per-frame functional group sequence.
    /// If the per-frame functional group sequence has fewer items than the requested frame, this is handled as per
    /// Private registry value named MissingPerFrameFunctionalGroupHandling. Valid values are 0 - throw an Exception, 1 - return an empty dataset, 2 - use the first frame of the functional group data.
    /// </remarks>
    public DicomDataSet FunctionalGroupDataSet(Keyword Macro, int Frame)
      => FunctionalGroupDataSet((int)DicomGlobal.KeywordGroup(Macro), (int)DicomGlobal.KeywordElement(Macro), Frame);

    /// <summary>
    /// Finds a functional group based on the keyword specified 
    /// </summary>
    /// <param name="FunctionalAttribute">Keyword of the functional group</param>
    /// <param name="keyword">Keyword of the attribute</param>
    /// <param name="Frame"></param>
    /// <returns>Absent attribute or the sought attribute.</returns>
    /// <remarks>
    /// If the functional group is found, the attribute is taken from it. Otherwise, if the attribute
    /// is not in the root level of the data set, an empty attribute is returned.
    /// The function group is not checked for validity.
    /// </remarks>
    public DicomAttribute FunctionalGroupOrRootLevelAttribute(Keyword FunctionalAttribute, int Frame, Keyword keyword)
    {
      var dataSet = FunctionalGroupDataSet(FunctionalAttribute, Frame);
      if (dataSet != null)
        return dataSet[keyword];

      // An attribute that exists at the root but has no value yields the empty attribute rather
      // than itself.
      if (this[keyword].ExistsWithValue)
        return this[keyword]; // Top level data set
      else
        return DicomAttribute.EmptyAttribute;
    }

    /// <summary>
    /// Finds a functional group based on the group and element numbers
    /// </summary>
    /// <param name="FunctionalGroup">Group specification for functional group tag</param>
    /// <param name="FunctionalElement">Element specification for funcitonal group tag</param>
    /// <param name="Frame"></param>
    /// <param name="Group">Group for the attribute tag</param>
    /// <param name="Element">Element for the attribute tag</param>
    /// <returns>The requested attribute</returns>
    /// <remarks>
    /// If the functional group is found, the attribute is taken from it. Otherwise, if the attribute
    /// is not in the root level of the data set, null is returned.
    /// The function group is not checked for validity.
    /// </remarks>
    public DicomAttribute FunctionalGroupOrRootLevelAttribute(int FunctionalGroup, int FunctionalElement, int Frame, int Group, int Element)
    {
      var dataSet = FunctionalGroupDataSet(FunctionalGroup, FunctionalElement, Frame);
      if (dataSet != null)
        return dataSet[Group, Element];

      // This overload returns null where the keyword overload returns
      // DicomAttribute.EmptyAttribute, so callers must test for null.
      if (this[Group, Element].ExistsWithValue)
        return this[Group, Element]; // Root level data set
      else
        return null;
    }

    /// <summary>
    /// Finds the specified attribute tag in the data set even if is in a Functional group
    /// </summary>
    /// <param name="Macro"></param>
    /// <param name="Item"></param>
    /// <param name="Frame"></param>
    /// <returns>The requested attribute</returns>
    /// <remarks>
    /// The root level of the data set is checked first, then the functional group.
    /// If the attribute is in neither, an empty attribute is returned.
    /// The function group is not checked for validity.
    /// </remarks>
    public DicomAttribute FindAttribute(Keyword Macro, Keyword Item, int Frame)
    {
      // Unlike FunctionalGroupOrRootLevelAttribute, the root level is checked first here, and
      // Exists rather than ExistsWithValue is used, so an empty root attribute hides the
      // functional group value.
      if (this[Item].Exists)
        return this[Item];

      var dataSet = FunctionalGroupDataSet(Macro, Frame);
      if (dataSet != null)
        return dataSet[Item];

      return DicomAttribute.EmptyAttribute;
    }

    internal void GetRescaleSlopeIntercept(out float slope, out float intercept, bool correctPet, int frame)
    {
      slope = 1.0f; intercept = 0.0f;

      // Colour images always get the identity transform of slope 1 and intercept 0.
      if (!IsMonochromeImage())
        return;

      // Intercept and slope are parsed in separate blocks so that a bad value in one still lets
      // the other be read; a failure leaves the default and is only logged.
      try
      {
        var rescaleIntercept = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleIntercept, frame);
        if (rescaleIntercept.ExistsWithValue)
          intercept = DicomMediaUtilities.ParseSingle(rescaleIntercept.String);
      }
      catch (Exception ex)
      {
        DicomLogger.LogExceptionChain(null, ex, "Error getting offset");
      }
      try
      {
        var rescaleSlope = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleSlope, frame);
        if (rescaleSlope.ExistsWithValue)
          slope = DicomMediaUtilities.ParseSingle(rescaleSlope.String);
      }
      catch (Exception ex)
      {
        DicomLogger.LogExceptionChain(null, ex, "Error getting slope");
      }
      // A zero slope would map every stored value to the intercept, so it is replaced by 1; a
      // slope that failed to parse keeps its default of 1 as well.
      if (slope == 0.0)
      {
        slope = 1f;
      }

      if (!correctPet) return;

      // The PET correction applies only when slope is below 0.01, the caller asked for it, the SOP
      // class is PET and the ForcePetRescale registry value is 0 or absent.
      if (!(slope < 0.01f)) return;

      if (!DicomMediaUtilities.IsPetSopClass(SOPClass)) return;

      if (DicomGlobal.GetRegWord("ForcePetRescale", 0) != 0) return;

      // Slope 0.004 with intercept 0 becomes slope 1 with intercept 0.1.
      slope = 1.0f;
      intercept = 0.1f;
    }

    internal int GetIntOrDefault(Keyword keyword, int defaultValue)
    {
      var attribute = GetAttributeByKeyword(keyword);
      // GetFirstUInt16 reads the value as unsigned 16-bit, so the result is never negative.
      if (attribute.ExistsWithValue)
        return attribute.GetFirstUInt16();

      return defaultValue;
    }

    internal int Planes
    {
      get
      {
        // Only the low four bits of SamplesPerPixel are kept, so 0x13 reads as 3.
        int SamplesPerPixel = GetIntOrDefault(Keyword.SamplesPerPixel, 1) & 0x0f;
        // RGB and YBR interpretations always give 3 planes, whatever SamplesPerPixel says.
        if (EffectivePhotometricInterpretation.StartsWith("RGB")) return 3;
        if (EffectivePhotometricInterpretation.StartsWith("YBR")) return 3;

        return SamplesPerPixel;
      }
    }

    internal int PixelRepresentation
      => GetIntOrDefault(Keyword.PixelRepresentation, 0);

    internal int PlanarConfig
    {
      get
      {
        // Single-plane images are always reported as interleaved; for more planes any positive
        // PlanarConfiguration counts as 1.
        switch (Planes)
        {
          case 1: return 0;
          default:
            if (GetIntOrDefault(Keyword.PlanarConfiguration, 0) > 0)
              return 1;
            return 0;
        }
      }
    }

    public string UncompressedPI
    {
      get
      {
        // With pixel data present the interpretation comes from Pixels, so it can differ from the
        // attribute in the dataset.
        if (Pixels != null)
          return Pixels.GetPhotometricInterpretation(this);

        return EffectivePhotometricInterpretation;
      }
    }

    internal string EffectivePhotometricInterpretation
    {
      get
      {
        var PhotometricInterpretation = GetAttributeByKeyword(Keyword.PhotometricInterpretation);
        if (PhotometricInterpretation.ExistsWithValue)
          return PhotometricInterpretation.String;

        // A missing or empty PhotometricInterpretation is treated as MONOCHROME2, which also makes
        // Planes fall back to SamplesPerPixel.
        return "MONOCHROME2";
      }
    }
  }
}
