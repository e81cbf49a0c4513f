/*
 * Represents a DICOMweb media type with an optional inner type, transfer syntax and quality, built
 * from a header value or from strings and turned back into header values. The internal
 * constructors fill Type, Multi and Weight, which Rendered, Native, AdjustedWeight, Matches and
 * ToMediaType read. The public constructors fill only MainType, SubType and TransferSyntax, which
 * ToMediaTypeWithQualityHeaderValue reads. Static prefix lists, filled by the static constructor,
 * classify Type as rendered or native.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.WebUtilities;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb { 
	public class ContentType {
		private double weight = 1;
		string mainType;
		string subType;
		string transferSyntax;
		bool multi;
		string type;
		static string[] renderedPrefixes;
		public string MainType {
			get {
				return mainType;
			}
			set {
				mainType = value;
			}
		}
		public string SubType {
			get {
				return subType;
			}
			set {
				subType = value;
			}
		}
		public string TransferSyntax {
			get {
				return transferSyntax;
			}
			set {
				transferSyntax = value;
			}
		}
		public bool Multi {
			get {
				return multi;
			}
			private set {
				multi = value;
			}
		}
		public string Type {
			get {
				return type;
			}

			private set {
				type = value;
			}
		}
		internal static string[] RenderedPrefixes {
			get {
				return renderedPrefixes;
			}
			set {
				renderedPrefixes = value;
			}
		}
		static string[] nativePrefixes;
		internal static string[] NativePrefixes {
			get {
				return nativePrefixes;
			}
			set {
				nativePrefixes = value;
			}
		}
		internal bool Rendered {
			get {
				// Needs Type to be set, and only the internal constructors set it.
				return RenderedPrefixes.Where(k => Type.StartsWith(k)).Any();
			}
		}
		internal bool Native {
			get {
				return NativePrefixes.Where(k => Type.StartsWith(k)).Any();
			}
		}
		public override string ToString() {
			return ToMediaType(true, true).ToString();
		}
		internal double Weight {
			get {
				return weight;
			}
			set {
				weight = value;
			}
		}
		internal double AdjustedWeight {
			get {
				return Weight - Type.Count(k => k == '*');
			}
		}

		// The explicit null weight binds this to the negotiation constructor below (three strings
		// alone bind to the public MainType/SubType/TransferSyntax one, which leaves Type unset).
		internal ContentType(System.Net.Http.Headers.MediaTypeHeaderValue v) : this(v.MediaType, DicomMediaUtilities.GetMediaTypeParameter(v, "type"), DicomMediaUtilities.GetMediaTypeParameter(v, "transfer-syntax"), null) {
			// A missing quality, or a header value without one, counts as weight 1.
			Weight = (v as MediaTypeWithQualityHeaderValue)?.Quality ?? 1;
		}
		
		internal ContentType(string MainType, string Type, string TransferSyntax, float? Weight = null) {
			Multi = (MainType == "multipart/related");
			// For multipart/related the quoted inner type becomes Type; otherwise the main media
			// type itself is Type.
			this.Type = Multi ? DicomMediaUtilities.TrimQuotes(Type) : MainType;
			this.TransferSyntax = DicomMediaUtilities.TrimQuotes(TransferSyntax);
			this.Weight = Weight ?? 1;
			// Native types given no transfer syntax default to Explicit VR Little Endian.
			if (string.IsNullOrEmpty(this.TransferSyntax))
				if (Native)
					this.TransferSyntax = WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian;
		}

		internal ContentType(string MainType, string SubType, float? Weight = null, bool Multi = false) : this(MainType, "", SubType, Weight) {
			// The chained constructor picks Type from MainType before Multi is overwritten, so
			// this flag does not change Type.
			this.Multi = Multi;
		}

		public ContentType(string MainType, string SubType) {
			this.MainType = MainType;
			this.SubType = SubType;
		}

		public ContentType(string MainType, string SubType, string TransferSyntax) : this(MainType, SubType) {
			this.TransferSyntax = TransferSyntax;
		}

		internal static ContentType Parse(string v) {
			// The string is a transfer syntax UID: its media type becomes the inner type, and the
			// instance is always flagged multipart.
			return new ContentType(DicomMediaUtilities.GetMimeType(v), v, null, true);
		}

		public MediaTypeHeaderValue ToMediaType(bool AllowMulti, bool WithQuality) {
			MediaTypeHeaderValue v = null;	
			// With Multi and AllowMulti, the output is multipart/related with the inner type as a
			// quoted type parameter. Otherwise the bare Type is written, still with any
			// transfer-syntax parameter.
			var vt = Multi && AllowMulti ? "multipart/related" : Type;
			v = WithQuality ? new MediaTypeWithQualityHeaderValue(vt, Weight) : new MediaTypeHeaderValue(vt);
			if (Multi && AllowMulti)
				v.Parameters.Add(new NameValueHeaderValue("type", "\""+Type+"\""));
			if (!string.IsNullOrEmpty(TransferSyntax))
				v.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\""+TransferSyntax+"\""));
			return v;
		}

		public MediaTypeWithQualityHeaderValue ToMediaTypeWithQualityHeaderValue() {
			// Uses only the public-constructor fields; Type, Multi and Weight are ignored.
			var v = new MediaTypeWithQualityHeaderValue(MainType);
			if (!string.IsNullOrEmpty(SubType))
				v.Parameters.Add(new NameValueHeaderValue("type", "\""+SubType+"\""));
			if (!string.IsNullOrEmpty(TransferSyntax))
				v.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\""+TransferSyntax+"\""));
			return v;
		}

		static ContentType() {
			RenderedPrefixes = new[] { "image/", "video/","text/", "application/pdf" };
			NativePrefixes = new[] { "application/dicom" };
		}
		internal bool Matches(ContentType other) {
			// A full wildcard on either side matches here only when the other side has no transfer
			// syntax or the same one. Otherwise it falls through to the checks below.
			if (Type == "*/*" || other.Type == "*/*") {
				if (string.IsNullOrEmpty(other.TransferSyntax) || TransferSyntax == other.TransferSyntax)
					return true;
			}
			if (Multi != other.Multi)
				return false;
			// A type without exactly one slash never matches.
			if (Type.Split('/').Length != 2 || other.Type.Split('/').Length != 2)
				return false;
			var sameType = this.Type == other.Type;
			var wildcardType = this.Type.Split('/')[0] == other.Type.Split('/')[0]
				&& (this.Type.Split('/')[1] == "*" || other.Type.Split('/')[1] == "*");
			if (!sameType && !wildcardType)
				return false;
			// An empty or "*" transfer syntax on either side accepts any; otherwise exact string
			// equality decides.
			if (string.IsNullOrEmpty(TransferSyntax) || TransferSyntax == "*")
				return true;
			if (string.IsNullOrEmpty(other.TransferSyntax) || other.TransferSyntax == "*")
				return true;
			return TransferSyntax == other.TransferSyntax;
		}
	}

}
