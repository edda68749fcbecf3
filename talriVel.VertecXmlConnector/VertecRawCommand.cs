/*
 * Sends a caller-supplied command string to Vertec wrapped in a SOAP envelope. Execute rejects an
 * empty command, authenticates the connector if needed, builds the request and posts it through
 * VertecCommunication, discarding the response. The envelope is serialized with YAXLib, then the
 * serialized Create element is cut out and the raw command is spliced in verbatim.
 */
using talriVel.VertecXmlConnector.SoapElements;
using System;
using YAXLib;

namespace talriVel.VertecXmlConnector
{
    public class VertecRawCommand
    {
        private Connector _connector;
        private string _command;
        /// <summary>
        /// The lock belongs to this instance, so it orders authentication only among calls on this
        /// object, not across other commands sharing the connector.
        /// </summary>
        private readonly object _authenticateLock = new object();

        public VertecRawCommand(Connector connector, string command)
        {
            _connector = connector;
            _command = command;
        }

        public void Execute()
        {
            if (string.IsNullOrEmpty(_command))
            {
                throw new VertecXmlConnectorException("Command is empty.");
            }

            lock (_authenticateLock)
            {
                if (!_connector._isAuthenticated)
                {
                    _connector.Authenticate();
                }
            }

            try
            {
                var requestXmlString = GenerateSoapCreateRequest();
                var xmlResult = VertecCommunication.GetResponseFromVertec(_connector, requestXmlString);
            }
            catch (VertecXmlConnectorFaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new VertecXmlConnectorException(
                    "Unknown exception while executing raw command.", e);
            }
        }

        private string GenerateSoapCreateRequest()
        {
            //build soap request object
            var soapRequestObject = new SoapEnvelope();
            // With bearer tokens the SOAP header is removed entirely, so no BasicAuth element is
            // serialized.
            if (!_connector.UseBearerTokenHeader())
            {
                soapRequestObject.Header.BasicAuth = new SoapBasicAuth { Token = _connector.GetAuthToken() };
            }
            else
            {
                // OAuth version will use Header {Authorization: Bearer <token>} added in VertecCommunication.
                soapRequestObject.Header = null;
            }

            soapRequestObject.Body = new SoapBody();
            soapRequestObject.Body.Create = _command;

            //build soap request
            var soapRequest = new YAXSerializer(typeof(SoapEnvelope));
            var soapRequestString = soapRequest.Serialize(soapRequestObject);

            var index = soapRequestString.IndexOf("<Create>");
            if (index > -1)
            {
                var endIndex = soapRequestString.IndexOf("</Create>");
                // Replaces everything from <Create> through </Create> (9 characters, hence
                // endIndex + 9) with the command; "a<Create>x</Create>b" becomes "a" + command +
                // "b".
                var request = soapRequestString.Substring(0, index) + _command + soapRequestString.Substring(endIndex + 9);
                return request;
            }
            else
            {
                throw new VertecXmlConnectorException("Error in generating soap request for raw command.");
            }
        }
    }
}
