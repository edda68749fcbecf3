/*
 * WebClient variant that sends text as UTF-8 and gives every request it creates a timeout set in
 * seconds.
 */
using System;
using System.Net;
using System.Text;

namespace talriVel.VertecXmlConnector
{
	internal class ConnectorWebClient : WebClient
	{
		private int _timeOutInSec;

		public ConnectorWebClient(int timeOutInSec)
		{
			this.Encoding = Encoding.UTF8;
			_timeOutInSec = timeOutInSec;
		}

		protected override WebRequest GetWebRequest(Uri uri)
		{
			var wr = base.GetWebRequest(uri);
			// Seconds become milliseconds here, e.g. 120 gives 120000.
			wr.Timeout = _timeOutInSec * 1000;
			return wr;
		}
	}
}
