using System;
using System.Text;

namespace talriVel.VertecXmlConnector
{
	internal class VertecCommunication
	{
		internal static string GetResponseFromVertec(Connector connector, string soapMessage)
		{
			var client = new ConnectorWebClient(connector._timeoutInSecs);
			// Set Headers when using API tokens
			if (connector.UseBearerTokenHeader())
			{
				client.Headers.Add("Authorization", "Bearer " + connector.GetAuthToken());
				client.Headers.Add("VertecSessionTag", $"{connector.GetSessionTag()}");
			}
			var response = client.UploadString(new Uri(connector.GetVertecXmlServerUrl()), soapMessage);

			// When we support Vertec versions prior to 7.x then Vertec still queries in ISO8859-1 and responds with ISO8859-1 so we need to force this to UTF8 to be processed in YaXLib
			// Later on however versions of Vertec respond with UTF-8 and we need ot leave this alone!
			response = ChangeVertecEncodingToUtf8Encoding(connector, response);
			return response;
		}

		internal static string ChangeVertecEncodingToUtf8Encoding(Connector connector, string response)
		{
			if (connector.GetSettingConvertResponseToUnicode())
			{
				var bytes = Encoding.GetEncoding(0).GetBytes(response);
				response = Encoding.UTF8.GetString(bytes);
			}
			return response;
		}
	}
}
