using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using talriVel.VertecXmlConnector.SoapElements;
using YAXLib;

namespace talriVel.VertecXmlConnector
{
	/// <summary>
	/// Collects objects and deletes them by ObjectId in a single SOAP request, retrying on web
	/// errors.
	/// </summary>
	public class VertecDelete
	{
		private Connector _connector;

		private List<VertecObject> _objectsToDelete;

		public VertecDelete(Connector connector)
		{
			_connector = connector;
			_objectsToDelete = new List<VertecObject>();
		}

		/// <summary>
		/// Add a VertecObject to the delete request.
		/// </summary>
		/// <param name="vtcObject"></param>
		/// <returns></returns>
		public VertecDelete AddObject(VertecObject vtcObject)
		{
			_objectsToDelete.Add(vtcObject);
			return this;
		}

		/// <summary>
		/// Add an existing VertecObject.ObjectId to the delete request.
		/// </summary>
		/// <param name="objectId">The ObjectId of an existing VertecObject to delete.</param>
		/// <remarks>
		/// Use this method if you do not have the complete set of properties for a VertecObject, but know the ObjectId.
		/// The VertecObject will be marked as Unknown. When a delete fails due to a missing object - you will get a VertecXmlConnectorException.
		/// </remarks>
		/// <returns>Self</returns>
		public VertecDelete AddObject(long objectId)
		{
			var vtcObject = new VertecObject(_connector, "Unknown", objectId);
			return AddObject(vtcObject);
		}

		/// <summary>
		/// Add a set of VertecObjects to the delete request.
		/// </summary>
		/// <param name="vtcObjects"></param>
		/// <returns></returns>
		public VertecDelete AddObjects(IEnumerable<VertecObject> vtcObjects)
		{
			_objectsToDelete.AddRange(vtcObjects);
			return this;
		}

		/// <summary>
		/// Executes the prepared delete request and returns the result text of the deletion.
		/// </summary>
		/// <exception cref="VertecXmlConnectorException">thrown on a soap fault and various other reasons depending on the actual problem and any VertecObject supplied.</exception>
		/// <returns>The result of the deletion.</returns>
		public VertecDeleteResult Execute()
		{
			// An empty request is rejected before any authentication or network call.
			if (_objectsToDelete.Count < 1)
				throw new VertecXmlConnectorException("Missing objects to delete.");

			// With GetMaxRetries() returning 3, retriesLeft starts at 2 and at most three attempts
			// are made.
			bool retry = true;
			int retriesLeft = _connector.GetMaxRetries() - 1; // minus one because we already did the first sending
			int retryDelay = _connector.GetRetryDelayInMs();

			while (retry)
			{
				try
				{
					// Checked on every attempt because a protocol error below clears the flag.
					if (!_connector._isAuthenticated)
						_connector.Authenticate();

					// Built inside the loop so a token renewed after a failed attempt goes into
					// the retried message.
					var soapMessage = GenerateSoapDeleteRequest();
					var soapResult = VertecCommunication.GetResponseFromVertec(_connector, soapMessage);
					var soapEnvelope = DeserializeSoapDeleteResponse(soapResult);
					var result = new VertecDeleteResult
					{
						DeleteResultText = soapEnvelope.Body.SoapDeleteResponse.Text
					};
					return result;
				}
				catch (WebException ex)
				{
					if (ex.Status == WebExceptionStatus.ProtocolError)
					{
						if (!_connector.UseBearerTokenHeader())
						{
							_connector._isAuthenticated = false;
							// ReCreate AuthenticationTokenCache since on a protocol error, with a StatusCode 401 the
							// current token seems to be invalid.
							_connector.CreateAuthenticationTokenCache();
						}
					}
					// Only WebExceptions reach this point; every other exception leaves the loop
					// at once.
					retriesLeft--;
					if (retriesLeft < 0)
					{
						retry = false;
					}
					else if (retryDelay > 0)
					{
						Thread.Sleep(retryDelay);
					}
				}
				catch (VertecXmlConnectorFaultException)
				{
					// Rethrown unchanged so a SOAP fault is neither retried nor wrapped; this
					// clause must stay ahead of the general catch.
					throw;
				}
				catch (Exception ex)
				{
					throw new VertecXmlConnectorException("Unknown exception while executing deletion.", ex);
				}
			}

			// Reached only after every attempt ended in a WebException.
			throw new VertecXmlConnectorException("Max retries reached in VertecDelete.Execute().");
		}

		private SoapEnvelope DeserializeSoapDeleteResponse(string soapResult)
		{
			// A fault response is turned into a VertecXmlConnectorFaultException before the
			// regular deserialization.
			if (soapResult.IndexOf("<Fault>") > 0)
				GetSoapFaultAsQueryResult(soapResult); // This will throw an Exception so no return statement 

			YAXSerializer queryResultDeserializer = new YAXSerializer(typeof(SoapEnvelope), YAXExceptionHandlingPolicies.DoNotThrow);
			SoapEnvelope envelope = (SoapEnvelope)queryResultDeserializer.Deserialize(soapResult);
			return envelope;
		}

		private void GetSoapFaultAsQueryResult(string soapResult)
		{
			YAXSerializer queryResultDeserializer = new YAXSerializer(typeof(SoapEnvelope), YAXExceptionHandlingPolicies.DoNotThrow);
			SoapEnvelope queryResult = (SoapEnvelope)queryResultDeserializer.Deserialize(soapResult);
			throw new VertecXmlConnectorFaultException(queryResult.Body.Fault);
		}

		private string GenerateSoapDeleteRequest()
		{
			var soap = new SoapEnvelope();
			if (!_connector.UseBearerTokenHeader())
			{
				// Without bearer header the token travels in the SOAP header of each request.
				soap.Header.BasicAuth = new SoapBasicAuth
				{
					Token = _connector.GetAuthToken()
				};
			}
			else // Setting Header to null since we do not use authentication query as when using BearerToken
			{
				soap.Header = null;
			}

			soap.Body.SoapDelete = new List<long>();
			foreach (VertecObject vertecObject in _objectsToDelete)
			{
				// A null or zero ObjectId aborts the whole request before anything is sent.
				if (vertecObject.ObjectId == null || vertecObject.ObjectId == 0)
				{
					throw new VertecXmlConnectorException("Object with ObjectId null supplied.");
				}

				soap.Body.SoapDelete.Add(vertecObject.ObjectId.Value);
			}

			YAXSerializer serializer = new YAXSerializer(typeof(SoapEnvelope));
			var soapMessage = serializer.Serialize(soap);
			return soapMessage;
		}
	}
}
