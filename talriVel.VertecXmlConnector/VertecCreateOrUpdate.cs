/*
 * Builds and sends a create or update request for a list of objects and returns the parsed result.
 * Fields registered with AddField decide how each value is rendered. Execute logs in if needed,
 * builds the SOAP envelope, inserts the object XML into its empty Create or Update element, posts
 * it through VertecCommunication and parses the reply with VertecQuery. Network errors are retried
 * up to the connector's limit; SOAP faults and other errors end the call at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using talriVel.VertecXmlConnector.SoapElements;
using YAXLib;

namespace talriVel.VertecXmlConnector
{
	public class VertecCreateOrUpdate
	{
		private Connector _connector;

		private List<VertecObject> _objectsToCreate;

		private List<VertecField> _vertecFields;

		/// <summary>
		/// When true, objects are sent in an Update element with their objref, and the reply is not
		/// added to the loaded-object count.
		/// </summary>
		private bool _isUpdate;

		public VertecCreateOrUpdate(Connector connector, bool isUpdate = false)
		{
			_connector = connector;
			_objectsToCreate = new List<VertecObject>();
			_vertecFields = new List<VertecField>();
			_isUpdate = isUpdate;
		}

		public VertecCreateOrUpdate ClearObjects()
		{
			_objectsToCreate.Clear();
			return this;
		}

		public VertecCreateOrUpdate AddObject(VertecObject vtcObject)
		{
			_objectsToCreate.Add(vtcObject);
			return this;
		}

		public VertecCreateOrUpdate AddObjects(IEnumerable<VertecObject> vtcObjects)
		{
			_objectsToCreate.AddRange(vtcObjects);
			return this;
		}

		/// <summary>
		/// Fallback definition for values whose name has no registered field, so they are rendered
		/// as plain strings.
		/// </summary>
		private static VertecField missingStringDef = new VertecField("unknown", VertecFieldType.String);

		public VertecQueryResult Execute()
		{
			if (_objectsToCreate.Count < 1)
				throw new VertecXmlConnectorException("Missing objects to create.");

			// The objects are counted before sending, even if the request then fails. Passing the
			// upsert threshold can drop the login or raise the session tag before the first
			// attempt.
			_connector.AddToUpsertCount(_objectsToCreate.Count);

			string soapMessage = null;
			string soapResult = null;
			bool retry = true;
			// With the default of 10 this starts at 9, giving at most 10 attempts; a limit of 1 or
			// less gives exactly one attempt.
			int retriesLeft = _connector.GetMaxRetries() - 1; // minus one because we already did the first sending
			int retryDelay = _connector.GetRetryDelayInMs();

			while (retry)
			{
				try
				{
					// VertecCreate does not have a NewSessionEvery...
					if (!_connector._isAuthenticated)
						_connector.Authenticate();

					soapMessage = GenerateSoapCreateRequest();
					if (_connector._connectorLogLevel == ConnectorLogLevel.Debug)
						_connector._logger.Log(ConnectorLogLevel.Debug, $"SoapMessage: '{HideAuthToken(soapMessage)}'");

					soapResult = VertecCommunication.GetResponseFromVertec(_connector, soapMessage);
					if (_connector._connectorLogLevel == ConnectorLogLevel.Debug)
						_connector._logger.Log(ConnectorLogLevel.Debug, $"SoapResult: '{soapResult}'");

					var query = new VertecQuery(_connector, this);
					var results = null as VertecQueryResult;
					if (!_isUpdate)
					{
						results = query.DeserializeSoapQueryResponse(soapResult, false, true);
						_connector.AddToLoadedObjectsCount(results.Results);
					}
					else
					{
						results = query.DeserializeSoapQueryResponse(soapResult, false, false, true);
					}
					return results;
				}
				catch (WebException ex)
				{
					// A protocol error means the server answered with an error status. For
					// username logins the connector is marked logged out and gets a new token
					// cache, so the next attempt logs in again.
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
					retriesLeft--;
					// Once retries run out the loop ends and the method throws below; otherwise it
					// waits the configured delay, skipping the wait when the delay is zero or
					// less.
					if (retriesLeft < 0)
					{
						retry = false;
					}
					else if (retryDelay > 0)
					{
						Thread.Sleep(retryDelay);
					}
				}
				catch (VertecXmlConnectorFaultException vtcFaultEx)
				{
					if (_connector._logger != null)
					{
						_connector._logger.Log(ConnectorLogLevel.Error, String.Format("SoapResult: '{0}'\n, SoapMessage: '{1}'\n, Exception: {2}", soapResult, HideAuthToken(soapMessage), vtcFaultEx));
					}
					// SOAP faults are logged with the token masked and rethrown without a retry.
					throw;
				}
				catch (Exception ex)
				{
					if (_connector._logger != null)
					{
						_connector._logger.Log(ConnectorLogLevel.Error, String.Format("SoapResult: '{0}'\n, SoapMessage: '{1}'\n, Exception: {2}", soapResult, HideAuthToken(soapMessage), ex));
					}
					// Any other exception is logged, wrapped and not retried.
					throw new VertecXmlConnectorException("Unknown exception while executing creation.", ex);
				}
			}

			throw new VertecXmlConnectorException("Max retries reached in VertecCreateOrUpdate.Execute().");
		}

		/// <summary>
		/// Replaces every occurrence of the current token with asterisks before logging; an empty
		/// message or token passes through unchanged.
		/// </summary>
		private string HideAuthToken(string message)
		{
			var token = _connector.GetAuthToken();
			if (String.IsNullOrEmpty(message) || String.IsNullOrEmpty(token))
				return message;
			return message.Replace(token, "***");
		}

		public VertecCreateOrUpdate AddField(string name, VertecFieldType type)
		{
			// This compares the name, ignoring case, only with the types of objects already added,
			// so fields added before any object skip this check.
			if (GetExpectedResultTypes().Any(x => x.ToLowerInvariant() == name.ToLowerInvariant()))
				throw new VertecXmlConnectorException("Cannot add a fieldname with the same name as a VertecType.");

			// This duplicate check is case-sensitive, while rendering later matches names ignoring
			// case.
			if (_vertecFields.Any(x => x.Name == name))
				throw new VertecXmlConnectorException("Field with this name is already existing.");

			var field = new VertecField(name, type);
			_vertecFields.Add(field);
			return this;
		}

		public VertecCreateOrUpdate AddField(string name, VertecFieldType type, VertecFieldType subTypeForKeys)
		{
			// Runs the normal checks first, then sets the sub type on the field just stored.
			AddField(name, type);
			var field = _vertecFields.First(x => x.Name == name);
			field.SubType = subTypeForKeys;
			return this;
		}

		/// <summary>
		/// Serializes an envelope with an empty Create or Update element, then inserts the object
		/// XML as raw text right after that start tag. If the tag is missing or found at position
		/// 0, the method throws.
		/// </summary>
		private string GenerateSoapCreateRequest()
		{
			var soap = new SoapEnvelope();
			if (!_connector.UseBearerTokenHeader())
			{
				soap.Header.BasicAuth = new SoapBasicAuth
				{
					Token = _connector.GetAuthToken()
				};
			}
			else // Setting Header to null since we do not use authentication query as when using BearerToken
			{
				soap.Header = null;
			}

			var create = GenerateCreateBodyContent();
			string toAppendAfter = null;
			if (!_isUpdate)
			{
				soap.Body.Create = string.Empty;
				toAppendAfter = "<Create>";
			}
			else
			{
				soap.Body.Update = string.Empty;
				toAppendAfter = "<Update>";
			}

			YAXSerializer serializer = new YAXSerializer(typeof(SoapEnvelope));
			string soapXml = serializer.Serialize(soap);

			var appendindex = soapXml.IndexOf(toAppendAfter);
			if (appendindex > 0)
			{
				var xmlCreate = soapXml.Substring(0, appendindex + toAppendAfter.Length) + create + soapXml.Substring(appendindex + toAppendAfter.Length);
				return xmlCreate;
			}

			throw new VertecXmlConnectorException($"No {toAppendAfter} node found in XML.");
		}

		/// <summary>
		/// Lower-cased, distinct type names of the queued objects, e.g. "Project" and "project"
		/// give one entry.
		/// </summary>
		internal List<string> GetExpectedResultTypes()
		{
			return _objectsToCreate.Select(x => x.VertecType.ToLowerInvariant()).Distinct().ToList();
		}

		/// <summary>
		/// Each object becomes an element named after its lower-cased type; for updates an objref
		/// child with the object id comes first, then each value in order.
		/// </summary>
		private string GenerateCreateBodyContent()
		{
			var sbBodyContent = new StringBuilder();
			foreach (var o in _objectsToCreate)
			{
				sbBodyContent.Append($"<{o.VertecType.ToLowerInvariant()}>");
				if (_isUpdate)
				{
					sbBodyContent.Append($"<objref>{o.ObjectId}</objref>");
				}

				foreach (var v in o.Values)
				{
					sbBodyContent.Append(GetRenderedFieldValue(v));
				}
				sbBodyContent.Append($"</{o.VertecType.ToLowerInvariant()}>");
			}
			return sbBodyContent.ToString();
		}

		private string GetRenderedFieldValue(VertecValue value)
		{
			try
			{
				// Lookup ignores case, so a value named "Name" matches a field registered as
				// "name".
				var field = _vertecFields.FirstOrDefault(x => x.Name.ToLowerInvariant() == value.Name.ToLowerInvariant());
				if (field != null)
				{
					var fieldType = field.Type;
					if (fieldType == VertecFieldType.Keys || fieldType == VertecFieldType.Durations)
						// We need to override the element name.
					{
						// Do not use the Name of the field as the rendered name must be in plural e.g. Keys!
						return value.GetValueAsSoapString(field);
					}

					// Do not use the Name of the field as the rendered name must be lower case!
					return $"<{value.Name.ToLowerInvariant()}>{value.GetValueAsSoapString(field)}</{value.Name.ToLowerInvariant()}>";
				}

				// A value with no registered field is rendered with the string fallback
				// definition.
				return $"<{value.Name.ToLowerInvariant()}>{value.GetValueAsSoapString(missingStringDef)}</{value.Name.ToLowerInvariant()}>";
			}
			catch (Exception ex)
			{
				throw new VertecXmlConnectorFieldException(value.Name, value.Value.ToString(), "Exception while generating field value", ex);
			}

		}
	}
}
