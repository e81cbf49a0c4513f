using WelroVo;
using WelroVo.Enums;

internal class PathSegment {
	private string baseUri;
	private int maxInlineLength;
	public PathSegment(string A_0, int A_1) {
		this.BaseUri = A_0;
		this.MaxInlineLength = A_1;
	}
	public string BaseUri {
		get {
			return baseUri;
		}
		set {
			baseUri = value;
		}
	}
	public int MaxInlineLength {
		get {
			return maxInlineLength;
		}
		set {
			maxInlineLength = value;
		}
	}
	/// <summary>
	/// Pixel data always gets a bulk data address; other attributes get one only when their raw
	/// data is longer than MaxInlineLength.
	/// </summary>
	public virtual string GetBulkDataUri(SequencePath A_0) {
		if (A_0.TargetAttribute.KeywordCode == Keyword.PixelData)
			return this.BaseUri + A_0.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");
		if (A_0.TargetAttribute.RawData != null && A_0.TargetAttribute.RawData.Length > this.MaxInlineLength)
			return this.BaseUri + A_0.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");
		// Null means the value stays inline.
		return null;
	}
}
