using System;
using System.Net;
using System.Net.Security;
using System.Text;

namespace talriVel.VertecXmlConnector
{
	internal class ConnectorWebClient : WebClient
	{
		private int? _timeOutInSec;
		private RemoteCertificateValidationCallback _certificateValidationCallback;

		// Without a timeout the request keeps WebRequest's default; the callback, when given, checks
		// the server certificate of this client's requests only.
		public ConnectorWebClient(int? timeOutInSec, RemoteCertificateValidationCallback certificateValidationCallback = null)
		{
			this.Encoding = Encoding.UTF8;
			_timeOutInSec = timeOutInSec;
			_certificateValidationCallback = certificateValidationCallback;
		}

		protected override WebRequest GetWebRequest(Uri uri)
		{
			var wr = base.GetWebRequest(uri);
			if (_timeOutInSec.HasValue)
				wr.Timeout = _timeOutInSec.Value * 1000;
			if (_certificateValidationCallback != null && wr is HttpWebRequest httpWr)
			{
				httpWr.ServerCertificateValidationCallback = _certificateValidationCallback;
				// An own connection group keeps the connections checked by this callback from
				// being reused by other requests to the same server.
				httpWr.ConnectionGroupName = "talriVel.VertecXmlConnector.AcceptUnsafeSslCertificate";
			}
			return wr;
		}
	}
}
