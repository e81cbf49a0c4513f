/*
 * Decides whether a sequence attribute's value is served by reference. Pixel data always is, and
 * other attributes only when their raw bytes are longer than MaxInlineLength; the URI is the
 * formatted path appended to BaseUri.
 */
using WelroVo;
using WelroVo.Enums;

internal class PathSegment {
	private string baseUri;
	private int maxInlineLength;
	public PathSegment(string baseUri, int maxInlineLength) {
		this.BaseUri = baseUri;
		this.MaxInlineLength = maxInlineLength;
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
	public virtual string GetBulkDataUri(SequencePath path) {
		if (path.TargetAttribute.KeywordCode == Keyword.PixelData)
			return this.BaseUri + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");
		// The test is strictly greater, so with a limit of 1024 a 1024-byte value stays inline and
		// null is returned.
		if (path.TargetAttribute.RawData != null && path.TargetAttribute.RawData.Length > this.MaxInlineLength)
			return this.BaseUri + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");
		return null;
	}
}
