/*
 * Holds process-wide JPIP settings and two events: log level, client certificate, base URI and
 * thread count. Internal code reports progress through NotifyProgress, which forwards to
 * StatusUpdate subscribers and does nothing when there are none. ResolveUri turns a dataset into
 * the address to fetch it from.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.Codecs
{
	public static class Jpip
	{
	    private static LogLevel _fedraLogLevel;
        private static X509Certificate2 _clientCertificate;
	    private static string _jpipUriBase;
	    private static int _jpipThreads;

        /// <summary>
        /// Runs once before first use, so the log level is a snapshot of DicomLogger's level at
        /// that moment; later logger changes are not picked up here. Threads default to 4.
        /// </summary>
        static Jpip()
        {
            _fedraLogLevel = DicomLogger.GetLevel();
            _jpipUriBase = "";
            _jpipThreads = 4;
        }

        public static LogLevel LogLevel
        {
            get => _fedraLogLevel;
            set => _fedraLogLevel = value;
        }

        public static X509Certificate2 ClientCertificate
        {
            get => _clientCertificate;
            set => _clientCertificate = value;
        }

        public static string JpipUriBase
        {
            get => _jpipUriBase;
            set => _jpipUriBase = value;
        }

        public static int JpipThreads
        {
            get => _jpipThreads;
            set => _jpipThreads = value;
        }

	    public static event GetUrlHandler GetUri;

	    public static event StatusUpdateHandler StatusUpdate;

	    internal static void NotifyProgress(DicomDataSet dataSet, PixelRequest userState, ProgressiveStatus progress)
	    {
	        StatusUpdate?.Invoke(dataSet, userState, progress);
	    }

	    internal static string ResolveUri(DicomDataSet dataSet)
	    {
	        // A GetUri handler takes priority over JpipUriBase; with several subscribers, the last
	        // handler's return value is used.
	        if (GetUri != null)
	            return GetUri(dataSet);
	        // Adds a slash only when one is missing, so a base of a/b or a/b/ both give a/b/
	        // followed by InstanceUID.
	        if (!string.IsNullOrEmpty(JpipUriBase))
	            return JpipUriBase + (JpipUriBase.EndsWith("/") ? "" : "/") + dataSet.InstanceUID;
	        // Reached only when there is neither a handler nor a non-empty base.
	        throw new DicomException(552);
	    }
	}
}
