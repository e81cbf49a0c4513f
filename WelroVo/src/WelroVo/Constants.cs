#pragma warning disable 1591
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.Xml.Serialization;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace WelroVo
{
	#region Constants
	/// <summary>
	/// Holds fixed identity values. MYIMPUID is static rather than const because it is built at
	/// runtime from DicomGlobal.FileVersion.
	/// </summary>
	sealed class Constants
	{
		// implementation name
		internal const string MYIMPNAME = "WelroVo.Core";
		// our DICOM implementation UID
		internal static string MYIMPUID = "1.2.826.0.1.3680043.1.2.100." + DicomGlobal.FileVersion;
		// max. number of overlays on/off
		internal const int MAXOVERLAYS = 16;
	}
	#endregion
}
