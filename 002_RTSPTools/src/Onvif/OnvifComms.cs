using System.Security.Cryptography;
using System.Text;

namespace RTSPTools.Onvif;

/// <summary>
/// An ONVIF login made on construction: whether it worked, why not, and where the camera's
/// services are. The SOAP work is <see cref="OnvifSoapClient"/>'s.
/// </summary>
public sealed class OnvifComms
{
	readonly OnvifSoapClient _client;

	public OnvifComms(string address, ushort port, string username, string password) {
		_client = new OnvifSoapClient(address, port, username, password);
		try {
			_client.Open();
			Authenticated = true;
		}
		catch (InvalidOperationException ex) { lastException = ex.Message; }
		finally { _client.Dispose(); }
	}

	public bool Authenticated { get; }

	/// <summary>Why the login failed; empty when it did not.</summary>
	public string lastException = "";

	public string ServicePath(string serviceNamespace) => _client.ServicePath(serviceNamespace);

	/// <summary>WS-UsernameToken: Base64(SHA-1(nonce + created + password)), created being now on
	/// the camera's clock (host time less <paramref name="clockOffset"/>).</summary>
	public static void GetPasswordDigest(string password, TimeSpan clockOffset, out string nonce64, out string created, out string digest) {
		var nonce = RandomNumberGenerator.GetBytes(16);
		nonce64 = Convert.ToBase64String(nonce);
		created = (DateTime.UtcNow - clockOffset).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
		digest = Convert.ToBase64String(SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created), .. Encoding.UTF8.GetBytes(password ?? "")]));
	}
}
