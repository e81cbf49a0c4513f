/*
 * Turns a WebContent into HttpContent for sending, wrapping several parts in a multipart/related
 * envelope and sending a lone part directly. Each part streams through its own writer and carries
 * its location when set; only PackDICOM copies the envelope's location and type parameters.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;

namespace WelroVo.DicomWeb
{
	public static class RestfulRequest
	{
		internal static HttpContent ToHttpContent(WebContent data)
		{
			// The first part's content type alone decides the multipart choice.
			if (data.Parts[0].GetContentType().Multi) {
				MultipartContent outgoing = new MultipartContent("related");
				foreach (var part in data.Parts)
					outgoing.Add(PackPart(part));
				return outgoing;
			}

			if (data.Parts.Count == 1)
				return PackPart(data.Parts[0]);

			// Reached when a non-multi first part has siblings.
			throw new DicomException(999, "Single part response must have one part");
		}
		public static HttpContent PackDICOM(WebContent data)
		{
			if (data.MultiPart) {
				MultipartContent outgoing = new MultipartContent("related");
				ApplyHeaders(outgoing, data);
				foreach (var part in data.Parts) {
					outgoing.Add(PackPart(part));
				}
				return outgoing;
			}
			return PackPart(data.Parts.First());
		}
		private static HttpContent PackPart(WebContent.ContentPart part)
		{
			// The writer runs only when the body is sent; closing the stream ends the part.
			System.Net.Http.PushStreamContent content = new PushStreamContent((stream, httpContent, context) => { part.GetWriter().Invoke(stream); stream.Close(); }, part.GetContentType().ToMediaType(false, false));
			if (part.GetLocation() != null)
				content.Headers.ContentLocation = part.GetLocation();
			return content;
		}
		private static void ApplyHeaders(HttpContent content, WebContent part)
		{
			if (part.ContentLocation != null)
				content.Headers.ContentLocation = part.ContentLocation;

			foreach (var item in part.ContentParameters)
				content.Headers.ContentType.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue(item.Key, "\"" + item.Value + "\""));
		}
	}
}
