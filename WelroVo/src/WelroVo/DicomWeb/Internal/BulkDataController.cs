/*
 * Serves one bulk data attribute of a stored instance over HTTP. The route first splits off an
 * optional frame list and picks a response media type from the visible transfer syntaxes. It then
 * passes a WadoEventArgs to the current DicomWebServer, which must return exactly one dataset. The
 * rest of the path alternates sequence tags and 1-based item numbers down to a final hex tag. That
 * tag's attribute is wrapped in WebContent and returned.
 */
using WelroVo.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace WelroVo.DicomWeb.Internal
{
   public class BulkDataController : RestfulController
   {
      [Route( "bulk/{studyUID}/{seriesUID}/{instanceUID}/{*attributes}" )]
      public IActionResult GetItem( string studyUID, string seriesUID, string instanceUID, string attributes )
      {
         // The asynchronous handler is used when "async=true" appears anywhere in the query
         // string, and the result is then waited on synchronously.
         var task = GetItemAsync( Request.QueryString.Value?.Contains( "async=true" ) == true, studyUID, seriesUID, instanceUID, attributes );

         return task.Result;
      }

      private async Task<IActionResult> GetItemAsync( bool async, string studyUID, string seriesUID, string instanceUID, string attributes )
      {
         var response = new HttpResponseMessage( HttpStatusCode.OK );

         var server = DicomWebServer.GetCurrent();

         string frameList = null;

         // A trailing "/frames/<list>" is split off before the path is parsed. For
         // "00081115/2/7FE00010/frames/1,3", frameList becomes "1,3" and attributes becomes
         // "00081115/2/7FE00010"; 8 is the length of "/frames/".
         if (attributes.Contains( "/frames/" ))
         {
            int n = attributes.IndexOf( "/frames/" );
            frameList = attributes.Substring( n + 8 );
            attributes = attributes.Substring( 0, n );
         }

         ContentType mediaType = SelectContentType( TransferSyntaxLister.VisibleContentTypes() );
         // When no acceptable media type is found, 406 is returned before the server is asked for
         // any data.
         if (mediaType == null)
            return new HttpResponseMessageResult( new HttpResponseMessage( HttpStatusCode.NotAcceptable ) );

         var args = new WadoEventArgs( Request, "instances", mediaType.TransferSyntax, false, studyUID, seriesUID, instanceUID, frameList );

         // Either branch fills args.results, which is read only after the call has finished.
         if (async)
            await server.InvokeWadoAsync( args );
         else
            server.RaiseWadoReceived( args );

         // Zero or several datasets raise an exception rather than returning an HTTP error.
         if (args.results.Count() != 1)
            throw new DicomException( 999, "Single dataset expected" );
         DicomDataSet dataset = args.results.First();

         // JPEG Baseline carries at most 8 bits per sample, so deeper pixel data gets 400.
         if (dataset[Keyword.BitsStored].ExistsWithValue && mediaType.TransferSyntax == WelroVo.UIDs.TransferSyntaxes.JPEGBaseline && Convert.ToInt16( dataset[Keyword.BitsStored].Value ) > 8)
            return new HttpResponseMessageResult( CreateErrorResponse( HttpStatusCode.BadRequest, "Incompatible Transfer Syntax" ) );

         string[] Attributes = attributes.Split( '/' );
         // A valid path alternates sequence tag and item number and ends with one tag, so it has
         // an odd number of segments; "00081115/2" has 2 and is rejected.
         if (Attributes.Length % 2 == 0)
            return new HttpResponseMessageResult( CreateErrorResponse( HttpStatusCode.BadRequest, "Invalid attribute path" ) );
         string attrib = Attributes[0];
         int i = 0;
         // Each pass goes one sequence level deeper. With three segments the loop runs once: it
         // reads the tag at 0 and the item at 1, then sets attrib to segment 2.
         while (i < Attributes.Length / 2)
         {
            if (!TryKeywordFromHex( Attributes[i * 2], out Keyword sequenceKeyword ))
               return new HttpResponseMessageResult( CreateErrorResponse( HttpStatusCode.BadRequest, "Invalid attribute path" ) );
            var items = dataset[sequenceKeyword].Value as DicomDataSetCollection;
            // Item numbers are 1-based and must lie within the sequence. A value that is not a
            // sequence leaves items null and is also rejected.
            if (items == null || !int.TryParse( Attributes[i * 2 + 1], out int itemNumber ) || itemNumber < 1 || itemNumber > items.Count)
               return new HttpResponseMessageResult( CreateErrorResponse( HttpStatusCode.BadRequest, "Invalid attribute path" ) );
            dataset = items[itemNumber - 1];
            attrib = Attributes[i * 2 + 2];
            i++;
         }

         if (!TryKeywordFromHex( attrib, out Keyword bulkKeyword ))
            return new HttpResponseMessageResult( CreateErrorResponse( HttpStatusCode.BadRequest, "Invalid attribute path" ) );

         var webcontent = new WebContent();
         var bulk = dataset[bulkKeyword];
         webcontent.AddAttribute( bulk, GetAbsoluteUri(), mediaType, args.framesReduced );
         response.Content = RestfulRequest.ToHttpContent( webcontent );
         return new HttpResponseMessageResult( response );
      }

      private static Keyword KeywordFromHex( string tag )
      {
         return (Keyword)(uint)long.Parse( tag, NumberStyles.AllowHexSpecifier );
      }

      /// <summary>
      /// Parses plain hex digits with no "0x" prefix and casts the result to a 32-bit keyword. On
      /// failure it returns false and leaves the default keyword.
      /// </summary>
      private static bool TryKeywordFromHex( string tag, out Keyword keyword )
      {
         keyword = default;
         if (!long.TryParse( tag, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long value ))
            return false;
         keyword = (Keyword)(uint)value;
         return true;
      }
   }
}
