using System;

namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// Class used to contain parameters for the viewport operation.
    /// </summary>
    public class ViewportParameters
    {
        /// <summary>
        /// Gets or sets the viewport width.
        /// </summary>
        public int? ViewportWidth { get; set; }
        /// <summary>
        /// Gets or sets the viewport height.
        /// </summary>
        public int? ViewportHeight { get; set; }
        /// <summary>
        /// Gets or sets the source x coordinate.
        /// </summary>
        public int? SourceX { get; set; }
        /// <summary>
        /// Gets or sets the source y coordinate.
        /// </summary>
        public int? SourceY { get; set; }
        /// <summary>
        /// Gets or sets the source width.
        /// </summary>
        public int? SourceWidth { get; set; }
        /// <summary>
        /// Gets or sets the source height.
        /// </summary>
        public int? SourceHeight { get; set; }

        /// <summary>
        /// Initializes an instance of the <see cref="ViewportParameters"/> class.
        /// </summary>
        /// <param name="vw">Viewport width.</param>
        /// <param name="vh">Viewport height.</param>
        /// <param name="sx">Source x.</param>
        /// <param name="sy">Source y.</param>
        /// <param name="sw">Source width.</param>
        /// <param name="sh">Source height.</param>
        public ViewportParameters(int? vw, int? vh, int? sx = null, int? sy = null, int? sw = null, int? sh = null)
        {
            ViewportWidth = vw;
            ViewportHeight = vh;
            SourceX = sx;
            SourceY = sy;
            SourceWidth = sw;
            SourceHeight = sh;
        }

        /// <summary>
        /// Convenience method used to create an instance of the <see cref="ViewportParameters"/> class from a query string.
        /// </summary>
        public static ViewportParameters FromQueryString(string viewportParam)
        {
            // A null or empty value yields an instance with every field null, so callers never
            // receive a null result and must treat null fields as "not given".
            if (string.IsNullOrEmpty(viewportParam))
            {
                return new ViewportParameters(null, null, null, null, null, null);
            }
            // Tokens map by position: width, height, source x, y, width, height. For "200,100"
            // only the two viewport sizes are set; for "200,,10" the height is null because the
            // empty token fails to parse.
            var tokens = viewportParam.Split(',');
            // Split never returns null or an empty array, so the null-conditional and length
            // checks only guard the tokens beyond those supplied; a token that is not an integer
            // becomes null rather than failing the request, and tokens after the sixth are
            // ignored.
            var width = tokens?.Length < 1 ? null : (int.TryParse(tokens[0], out var vw) ? (int?)vw : null);
            var height = tokens?.Length < 2 ? null : (int.TryParse(tokens[1], out var vh) ? (int?)vh : null);
            var sourceX = tokens?.Length < 3 ? null : (int.TryParse(tokens[2], out var sx) ? (int?)sx : null);
            var sourceY = tokens?.Length < 4 ? null : (int.TryParse(tokens[3], out var sy) ? (int?)sy : null);
            var sourceWidth = tokens?.Length < 5 ? null : (int.TryParse(tokens[4], out var sw) ? (int?)sw : null);
            var sourceHeight = tokens?.Length < 6 ? null : (int.TryParse(tokens[5], out var sh) ? (int?)sh : null);
            return new ViewportParameters(width, height, sourceX, sourceY, sourceWidth, sourceHeight);
        }
    }
}
