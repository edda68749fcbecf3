/*
 * Builds a SOAP query from fluent settings, sends it to the XML server and turns the reply into
 * VertecObject instances. Callers set the OCL, an optional base object id, SQL where and order
 * text, the fields or aliased expressions to read, and the element types expected in the result,
 * then call Execute. Execute authenticates through the shared Connector when its flag is cleared,
 * serializes the envelope with YAXSerializer, posts it and retries on WebException. It parses the
 * reply by plain string search: each matching type element becomes one object, with values from
 * the requested fields in the order they were added.
 */
namespace talriVel.VertecXmlConnector
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using YAXLib;
    using SoapElements;

    /// <summary>
    /// An instance keeps its settings after Execute, so the same query can run again. Each attempt
    /// rebuilds the envelope from these fields.
    /// </summary>
    public class VertecQuery
    {
        private Connector _connector;

        /// <summary>
        /// Selection settings. Null ones go into the envelope as null, and the base object id is
        /// set on the selection only when it has a value.
        /// </summary>
        private string _ocl;
        private long? _baseVertecObjectId;
        private string _sqlWhereCondition;
        private string _sqlOrderBy;

        /// <summary>
        /// Requested members and expressions in the order they were added. GetVertecObject reads
        /// them in that order, and no name may equal an expected result type, ignoring case.
        /// </summary>
        private List<VertecField> _vertecFields;
        /// <summary>
        /// Lowercased element names that GetResponseBlocks searches for in the reply. Each match
        /// yields one result object.
        /// </summary>
        private List<string> _expectedResultTypes;
        /// <summary>
        /// Lets Execute run with no expected types. GetResponseBlocks then takes each element it
        /// meets in the reply as an object.
        /// </summary>
        private bool _acceptAllVertecTypes;
        /// <summary>
        /// Captures the digits inside each objref element of an object list, for example 17 from
        /// &lt;objref&gt;17&lt;/objref&gt;. An element with no digits still matches, with an empty
        /// group.
        /// </summary>
        private Regex _findObjrefsRegex = new Regex("<objref>([0-9]*)<\\/objref>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public VertecQuery(Connector connector)
        {
            _connector = connector;
            _vertecFields = new List<VertecField>();
            _expectedResultTypes = new List<string>();
        }

        public VertecQuery AcceptAllVertecTypesInResult()
        {
            // This only matters when no expected types are set. Otherwise GetResponseBlocks still
            // filters by them.
            _acceptAllVertecTypes = true;
            return this;
        }

        /// <summary>
        /// Expect a certain Vertec Object to be present in the result.
        /// </summary>
        public VertecQuery ExpectResultType(string typeName)
        {
            // The clash check ignores case. The type is stored lowercased under the current
            // culture's rules.
            if (_vertecFields.Any(x => x.Name.ToLowerInvariant() == typeName.ToLowerInvariant()))
            {
                throw new VertecXmlConnector.VertecXmlConnectorException(
                    "Cannot add an expected Result Type with the same name as a field.");
            }

            _expectedResultTypes.Add(typeName.ToLower());
            return this;
        }

        public VertecQuery(Connector connector, string ocl) : this(connector)
        {
            SetOcl(ocl);
        }

        /// <summary>
        /// Unlike the other constructors, this one does not chain and sets no OCL. The expected
        /// types come from vertecCreate and replace the list created just before.
        /// </summary>
        public VertecQuery(Connector connector, VertecCreateOrUpdate vertecCreate)
        {
            _connector = connector;
            _vertecFields = new List<VertecField>();
            _expectedResultTypes = new List<string>();
            _expectedResultTypes = vertecCreate.GetExpectedResultTypes();
        }

        public VertecQuery SetOcl(string ocl)
        {
            _ocl = ocl;
            return this;
        }

        public VertecQuery UseBaseObjectId(long baseObjectId)
        {
            _baseVertecObjectId = baseObjectId;
            return this;
        }

        public VertecQuery UseSqlWhere(string whereCondition)
        {
            _sqlWhereCondition = whereCondition;
            return this;
        }

        public VertecQuery UseSqlOrderBy(string orderBy)
        {
            _sqlOrderBy = orderBy;
            return this;
        }

        public VertecQuery AddField(string name, VertecFieldType type)
        {
            // The type-clash check ignores case, but the duplicate check compares exact case. So
            // "Name" and "name" can both be added, and both read the same element, because
            // GetBlockValue lowercases the name.
            if (_expectedResultTypes.Any(x => x.ToLowerInvariant() == name.ToLowerInvariant()))
            {
                throw new VertecXmlConnector.VertecXmlConnectorException(
                "Cannot add a fieldname with the same name as a VertecType.");
            }

            if (_vertecFields.Any(x => x.Name == name))
            {
                throw new VertecXmlConnector.VertecXmlConnectorException("Field with this name is already existing.");
            }

            var vertecField = new VertecField(name, type);
            _vertecFields.Add(vertecField);
            return this;
        }

        public VertecQuery AddExpression(string name, VertecFieldType type, string expression)
        {
            // The same checks as AddField apply. The expression is sent as an aliased OCL
            // expression, and its value is read back from the element named by the alias.
            if (_expectedResultTypes.Any(x => x.ToLowerInvariant() == name.ToLowerInvariant()))
            {
                throw new VertecXmlConnector.VertecXmlConnectorException(
                "Cannot add an expression with the same name as a VertecType.");
            }

            if (_vertecFields.Any(x => x.Name == name))
            {
                throw new VertecXmlConnector.VertecXmlConnectorException("Field with this name is already existing.");
            }

            var vertecField = new VertecField(name, type, expression);
            _vertecFields.Add(vertecField);
            return this;
        }

        public VertecQueryResult Execute()
        {
            // A query must name at least one result type unless all types are accepted. Otherwise
            // GetResponseBlocks would return no blocks.
            if ((_expectedResultTypes.Count < 1) && (_acceptAllVertecTypes == false))
            {
                throw new VertecXmlConnector.VertecXmlConnectorException(
                    "Missing expected result type(s).");
            }

            var tryAgain = true;
            // retryCount starts one below GetMaxRetries and drops on each WebException, and the
            // loop stops once it goes below zero. With 3 it goes 2, 1, 0, -1, giving three
            // attempts. With 0 or 1 there is still one attempt.
            var retryCount = _connector.GetMaxRetries() - 1;
            var retryDelay = _connector.GetRetryDelayInMs();

            while (tryAgain)
            {
                try
                {
                    // prepare the ticket stub
                    if (!_connector._isAuthenticated)
                    {
                        // This is checked on every pass, so a ProtocolError handled below, which
                        // clears the flag, leads to a fresh Authenticate before the next attempt.
                        _connector.Authenticate();
                    }

                    // The envelope is built anew on each attempt, so a token renewed by
                    // Authenticate is the one placed in it.
                    string requestSoapEnvelope = GenerateSoapQuery();

                    // The token is masked only in this request log. The response is logged
                    // unchanged.
                    _connector._logger.Log(
                        ConnectorLogLevel.Debug,
                        $"XMLServer-Request: '{RemoveAuthTokenForLog(requestSoapEnvelope)}'");

                    string response = GetResponseFromVertec(_connector._timeoutInSecs, requestSoapEnvelope);

                    _connector._logger.Log(
                        ConnectorLogLevel.Debug,
                        $"XMLServer-Response: '{response}'");

                    var result = DeserializeSoapQueryResponse(response);

                    // Only a reply that parsed without an exception adds to the connector's
                    // loaded-object count.
                    _connector.AddToLoadedObjectsCount(result.Results);

                    // If nothing broke above, we break out of the loop here, returning the result.
                    return result;
                }
                catch (WebException webEx)
                {
                    // The attempt number shown is GetMaxRetries minus the remaining count, so with
                    // 3 the first failure reports 1.
                    _connector._logger.Log(
                        ConnectorLogLevel.Error,
                        $"Vertec delivered '{webEx}': '{webEx.Status}'. Retrying again. Retry count: {(_connector.GetMaxRetries() - retryCount)} ");

                    // In header-token mode a protocol error clears the authenticated flag and
                    // resets the token cache, so the next pass authenticates again. In bearer mode
                    // the token is kept.
                    if (webEx.Status == WebExceptionStatus.ProtocolError)
                    {
                        if (_connector.UseBearerTokenHeader() == false)
                        {
                            _connector._isAuthenticated = false;
                            _connector.CreateAuthenticationTokenCache();
                        }
                    }

                    retryCount--;
                    if (retryCount < 0)
                    {
                        tryAgain = false;
                    }
                    else
                    {
                        // No pause follows the last failed attempt. The loop exits and the
                        // max-retries exception is thrown.
                        if (retryDelay > 0)
                        {
                            Thread.Sleep(retryDelay);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception, whether from building, sending or parsing, is not
                    // retried. It is logged when a logger is set and rethrown wrapped, with the
                    // original as inner exception.
                    _connector._logger?.Log(ConnectorLogLevel.Error, ex.ToString());
                    throw new VertecXmlConnectorException("Unknown exception while executing query.", ex);
                }
            }

            // Reached only when every attempt ended in a WebException.
            throw new VertecXmlConnectorException(
                "Max retries reached in VertecQuery.Execute().");
        }

        private string RemoveAuthTokenForLog(string message)
        {
            // In bearer mode the token travels in an HTTP header, not in the envelope, so the
            // message is returned as it is. Otherwise each occurrence of the token becomes "***",
            // and an empty token leaves the message unchanged.
            if (message == null || _connector.UseBearerTokenHeader())
            {
                return message;
            }

            string token = _connector.GetAuthToken();
            return string.IsNullOrEmpty(token) ? message : message.Replace(token, "***");
        }

        /// <summary>
        /// Reads the reply as a query response by default. The create and update flags change which
        /// element is looked for, and when several are true the later assignment wins: update over
        /// create over query.
        /// </summary>
        internal VertecQueryResult DeserializeSoapQueryResponse(string soapResult, bool parseQueryReponse = true, bool parseCreateReponse = false, bool parseUpdateResponse = false)
        {
            // A reply containing <Fault> never returns from here, because
            // GetSoapFaultAsQueryResult throws it as VertecXmlConnectorFaultException.
            if (soapResult.IndexOf("<Fault>") > 0)
            {
                // This is a SOAP Fault. It is raised as an exception ..
                return GetSoapFaultAsQueryResult(soapResult);
            }

            string responseElementName = null;
            if (parseQueryReponse) responseElementName = "QueryResponse";
            if (parseCreateReponse) responseElementName = "CreateResponse";
            if (parseUpdateResponse) responseElementName = "UpdateResponse";

            // A special case where the Query element contains no value
            if (soapResult.IndexOf("<" + responseElementName + "/>") > -1)
            {
                // A self-closing response element, such as <QueryResponse/>, means no objects.
                return new VertecQueryResult(new List<VertecObject>());
            }

            if (parseUpdateResponse)
            {
                // An update reply carries only text. It is deserialized with YAXSerializer set not
                // to throw, and its text becomes UpdateResult alongside an empty object list.
                var yaxLib = new YAXSerializer(typeof(SoapElements.SoapEnvelope), YAXExceptionHandlingPolicies.DoNotThrow);
                var updateResult = (SoapElements.SoapEnvelope) yaxLib.Deserialize(soapResult);

                return new VertecQueryResult(new List<VertecObject>(),
                    new VertecUpdateResult()
                    {
                        UpdateResultText = updateResult.Body.SoapUpdateResponse.Text
                    }
                );
            }

            // Examine the resulting XML (regex or xml parsing) 
            // Get the correct Result block
            int startOfResponse = soapResult.IndexOf("<" + responseElementName + ">");
            int endOfOfResponse = soapResult.IndexOf("</" + responseElementName + ">");
            // The first opening and closing response tags bound the content. The start skips 15
            // characters, the length of "<QueryResponse>", so for a query reply the inner text
            // begins right after that tag.
            string innerResponse = soapResult.Substring(
                startOfResponse + 15,
                endOfOfResponse - startOfResponse - 15);

            // A create reply is split on every element, as in accept-all mode, instead of by
            // expected types.
            var innerResponseBlocks = GetResponseBlocks(innerResponse, parseCreateReponse);
            var resultObjects = GetVertecObjects(innerResponseBlocks);

            return new VertecQueryResult(resultObjects);
        }

        /// <summary>
        /// Always throws, carrying the envelope's fault part, so it never returns a value.
        /// </summary>
        private VertecQueryResult GetSoapFaultAsQueryResult(string soapResult)
        {
            var yaxLib = new YAXSerializer(typeof(SoapElements.SoapEnvelope), YAXExceptionHandlingPolicies.DoNotThrow);
            var soapEnvelope = (SoapElements.SoapEnvelope) yaxLib.Deserialize(soapResult);
            throw new VertecXmlConnectorFaultException(soapEnvelope.Body.Fault);
        }


        /// <summary>
        /// Produces one object per block, in the order GetResponseBlocks found them: grouped by
        /// expected type in list order, then by position within the reply.
        /// </summary>
        private List<VertecObject> GetVertecObjects(List<VertecObjectBlock> innerResponseBlocks)
        {
            List<VertecObject> allVertecObjects = new List<VertecObject>();

            foreach (VertecObjectBlock block in innerResponseBlocks)
            {
                var resultObject = GetVertecObject(block.VertecTypeName, block.VertecValueUnparsed);
                allVertecObjects.Add(resultObject);
            }

            return allVertecObjects;
        }

        /// <summary>
        /// Only &amp;lt; and &amp;amp; are decoded, in that order. &amp;gt; and &amp;quot; stay as
        /// written, and "&amp;amp;lt;" ends as the text "&amp;lt;", not "&lt;".
        /// </summary>
        private static string ReplaceHtmlSpecialChars(string input)
        {
            if (input == null)
            {
                return null;
            }

            input = input.Replace("&lt;", @"<");
            input = input.Replace("&amp;", @"&");
            return input;
        }

        /// <summary>
        /// Each requested field is read according to its type and added under its lowercased name
        /// with Values.Add. A field whose element is missing from the block stops the whole parse,
        /// through the exception from GetBlockValue.
        /// </summary>
        private VertecObject GetVertecObject(string vertecTypeName, string innerBlock)
        {
            // Each block must contain an objid that parses as long, or GetIntegerValue throws.
            // With no fields requested, the object carries only this id.
            var objectId = GetIntegerValue("objid", innerBlock);
            var result = new VertecObject(objectId, vertecTypeName);

            foreach (var field in _vertecFields)
            {
                switch (field.Type)
                {
                    // String and Text are read the same way. An empty element such as <name/>
                    // gives null.
                    case VertecFieldType.String:
                    case VertecFieldType.Text:
                        {
                            var value = GetBlockValue(field.Name, innerBlock);
                            value = ReplaceHtmlSpecialChars(value);
                            var vertecValue = new VertecValue(field.Name.ToLower(), value, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;
                    // An empty element or non-numeric text throws, since both null and text fail
                    // TryParse.
                    case VertecFieldType.Integer:
                        {
                            var integerValue = GetIntegerValue(field.Name, innerBlock);
                            var vertecValue = new VertecValue(field.Name.ToLower(), integerValue, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;
                    case VertecFieldType.Currency:
                        {
                            var currencyValue = GetCurrencyValue(field.Name, innerBlock);
                            var vertecValue = new VertecValue(
                                field.Name.ToLower(),
                                currencyValue, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;
                    case VertecFieldType.Boolean:
                        {
                            var boolValue = GetBooleanValue(field.Name, innerBlock);
                            var vertecValue = new VertecValue(
                                field.Name.ToLower(),
                                boolValue, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;
                    case VertecFieldType.DateTime:
                        {
                            var value = GetDateTimeValue(field.Name, innerBlock);
                            var vertecValue = new VertecValue(
                                field.Name.ToLower(),
                                value, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;
                    case VertecFieldType.ObjectReference:
                        {
                            var value = GetObject(field.Name, innerBlock);
                            var vertecValue = new VertecValue(
                                field.Name.ToLower(),
                                value, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;
                    case VertecFieldType.ObjectReferenceList:
                        {
                            var value = GetObjectList(field.Name, innerBlock);
                            var vertecValue = new VertecValue(
                                field.Name.ToLower(),
                                value, _connector);
                            result.Values.Add(vertecValue);
                        }
                        break;

                    // A field type without a case here stops parsing of the whole reply.
                    default:
                        throw new VertecXmlConnectorException(
                            "VertecFieldType for Field '" + field.Name + "' not implemented yet.");
                }
            }

            return result;
        }

        /// <summary>
        /// Serves objid and Integer fields. The range is that of long, and any value outside it
        /// fails the parse and throws.
        /// </summary>
        private long GetIntegerValue(string fieldName, string innerBlock)
        {
            var blockValue = GetBlockValue(fieldName, innerBlock);

            if (long.TryParse(blockValue, out long i))
            {
                return i;
            }

            throw new VertecXmlConnectorException("Parsing to long for field '" + fieldName + "' failed.");
        }

        private bool GetBooleanValue(string fieldName, string innerBlock)
        {
            var blockValue = GetBlockValue(fieldName, innerBlock);
            // Any text other than "Y" or "1", including an empty element, reads as false.
            return blockValue == "Y" || blockValue == "1";
        }

        private decimal GetCurrencyValue(string fieldName, string innerBlock)
        {
            var unparsedValue = GetBlockValue(fieldName, innerBlock);

            // NumberStyles.Any with the server culture accepts signs, group separators, currency
            // symbols and exponents. Under a culture with comma decimals and period grouping,
            // "1.234,50" gives 1234.50. An empty element fails and throws.
            if (decimal.TryParse(unparsedValue, NumberStyles.Any, _connector.XmlServerCultureInfo, out var currencyValue))
            {
                return currencyValue;
            }

            throw new VertecXmlConnectorException("Parsing to decimal for field '" + fieldName + "' and value '" + unparsedValue + "' failed.");
        }

        private DateTime? GetDateTimeValue(string fieldName, string innerBlock)
        {
            var unparsedValue = GetBlockValue(fieldName, innerBlock);
            if (unparsedValue == null)
            {
                return null;
            }

            // AssumeLocal treats text without an offset as local time. Text that cannot be parsed
            // with the server culture throws, while an empty element has already returned null
            // above.
            if (DateTime.TryParse(
                unparsedValue,
                _connector.XmlServerCultureInfo,
                DateTimeStyles.AssumeLocal,
                out DateTime dateTimeValue))
            {
                return dateTimeValue;
            }

            throw new VertecXmlConnectorException("Parsing to DateTime for field '" + fieldName + "' and value '" + unparsedValue + "' failed.");
        }


        /// <summary>
        /// Expects &lt;objlist&gt;…&lt;/objlist&gt; inside the field's element and returns the
        /// numbers of its objref children in order. &lt;objlist/&gt; returns an empty list, and
        /// anything else throws.
        /// </summary>
        private List<long?> GetObjectList(string fieldName, string innerBlock)
        {
            var result = new List<long?>();
            var blockValue = GetBlockValue(fieldName, innerBlock);

            var startPosition = blockValue.IndexOf("<objlist>");
            if (startPosition > -1)
            {
                // 9 is the length of "<objlist>", so the search for the closing tag starts after
                // the opening tag.
                startPosition += 9;
                var endPosition = blockValue.IndexOf("</objlist>", startPosition);
                if (endPosition > -1)
                {
                    var objListElements = blockValue.Substring(startPosition, endPosition - startPosition);
                    var matchObjectIdInObjrefs = _findObjrefsRegex.Matches(objListElements);
                    foreach (Match m in matchObjectIdInObjrefs)
                    {
                        var value = m.Groups[1].Value;
                        // An objref with no digits gives an empty group, which fails TryParse and
                        // makes the whole list throw.
                        if (long.TryParse(value, out long oValue))
                        {
                            result.Add(oValue);
                        }
                        else
                        {
                            throw new VertecXmlConnectorException("Parsing to ObjectList for field '" + fieldName + "' and value '" + blockValue + "' failed.");
                        }
                    }

                    return result;
                }
            }

            // Also reached when <objlist> has no closing tag. Only a self-closing list then avoids
            // the exception.
            startPosition = blockValue.IndexOf("<objlist/>");
            if (startPosition > -1)
            {
                return result;
            }

            throw new VertecXmlConnectorException("Parsing to ObjectList for field '" + fieldName + "' and value '" + blockValue + "' failed.");
        }

        /// <summary>
        /// Reads one &lt;objref&gt;id&lt;/objref&gt;. &lt;objref/&gt; means no reference and
        /// returns null, and anything else throws. The messages reuse the ObjectList wording with
        /// "as ObjRef" added.
        /// </summary>
        private long? GetObject(string fieldName, string innerBlock)
        {
            var blockValue = GetBlockValue(fieldName, innerBlock);

            var startPosition = blockValue.IndexOf("<objref>");
            if (startPosition > -1)
            {
                // 8 is the length of "<objref>".
                startPosition += 8;
                var endPosition = blockValue.IndexOf("</objref>", startPosition);

                if (endPosition > -1)
                {
                    var objListElements = blockValue.Substring(startPosition, endPosition - startPosition);
                    if (long.TryParse(objListElements, out long oValue))
                    {
                        return oValue;
                    }
                    else
                    {
                        throw new VertecXmlConnectorException("Parsing to ObjectList for field '" + fieldName + "' and value '" + blockValue + "' as ObjRef failed.");
                    }
                }
            }

            startPosition = blockValue.IndexOf("<objref/>");
            if (startPosition > -1)
            {
                return null;
            }

            throw new VertecXmlConnectorException("Parsing to ObjectList for field '" + fieldName + "' and value '" + blockValue + "' as ObjRef failed.");
        }

        /// <summary>
        /// Searches a lowercased copy of the block for the field's tags, then cuts the value from
        /// the original block so its case is kept. A self-closing tag anywhere in the block is
        /// checked first and gives null. For "&lt;Rate&gt;5&lt;/Rate&gt;" and field "rate": start
        /// 0, end 7, so the value starts at 0 + 2 + 4 = 6 with length 7 - 0 - 2 - 4 = 1, giving
        /// "5".
        /// </summary>
        private string GetBlockValue(string fieldName, string innerBlock)
        {
            var lowerCaseBlock = innerBlock.ToLowerInvariant();
            var startPositionEmpty = lowerCaseBlock.IndexOf("<" + fieldName.ToLower() + "/>");
            if (startPositionEmpty > -1)
            {
                return null;
            }

            var startPosition = lowerCaseBlock.IndexOf("<" + fieldName.ToLower() + ">");
            // A tag at position 0 counts too. The first closing tag is taken, so nested elements
            // with the same name cut the value short.
            if (startPosition > -1)
            {
                var endPosition = lowerCaseBlock.IndexOf("</" + fieldName.ToLower() + ">");
                // Without a closing tag the field counts as not found.
                if (endPosition > 0)
                {
                    var retValue = innerBlock.Substring(startPosition + 2 + fieldName.Length, endPosition - startPosition - 2 - fieldName.Length);
                    return retValue;
                }
            }
            // Thrown when the element is absent, so every requested field must appear in each
            // object block.
            throw new VertecXmlConnectorException("No field with name '" + fieldName + "' found.");
        }

        /// <summary>
        /// Splits the response content into object blocks. With expected types, and not a create
        /// reply, each type is searched in turn, so blocks come grouped by type. Otherwise each
        /// element met at the scan position becomes a block, whatever its name. An empty expected
        /// list without either accept-all flag yields no blocks.
        /// </summary>
        private List<VertecObjectBlock> GetResponseBlocks(string innerResponse, bool acceptAllResultTypes = false)
        {
            var result = new List<VertecObjectBlock>();
            var lowerCaseResult = innerResponse.ToLowerInvariant();

            if (_expectedResultTypes.Count > 0 && acceptAllResultTypes == false)
            {
                foreach (var expectedType in _expectedResultTypes)
                {
                    var searchPosition = 0;
                    var singleResultBlockStartPosition = lowerCaseResult.IndexOf("<" + expectedType.ToLowerInvariant() + ">", searchPosition);
                    // A block at position 0 counts too. A missing closing tag makes Substring
                    // throw.
                    while (singleResultBlockStartPosition > -1)
                    {
                        var singleResultBlockEndPosition = lowerCaseResult.IndexOf("</" + expectedType.ToLowerInvariant() + ">", singleResultBlockStartPosition);
                        var singleResultBlock = innerResponse.Substring(singleResultBlockStartPosition + 2 + expectedType.Length,
                                                            singleResultBlockEndPosition - singleResultBlockStartPosition - 2 - expectedType.Length);

                        result.Add(
                            new VertecObjectBlock()
                            {
                                VertecTypeName = expectedType.ToLowerInvariant(),
                                VertecValueUnparsed = singleResultBlock
                            });
                        // The next search starts at the '>' of the closing tag: for "</a>" at
                        // index 10 and a one-letter type, 10 + 2 + 1 = 13.
                        searchPosition = singleResultBlockEndPosition + 2 + expectedType.Length;
                        singleResultBlockStartPosition = lowerCaseResult.IndexOf("<" + expectedType.ToLowerInvariant() + ">", searchPosition);
                    }
                }
            }
            else if (_acceptAllVertecTypes | acceptAllResultTypes)
            {
                var searchPosition = 0;
                while (searchPosition < innerResponse.Length)
                {
                    // Takes the next '<' as the start of an element whose name runs to the
                    // following '>'. Any attributes would become part of that name.
                    var singleResultBlockStartPosition = lowerCaseResult.IndexOf("<", searchPosition);
                    // Search end of that element:
                    var resultBlockEndPosition = -1;
                    if (singleResultBlockStartPosition > -1)
                    {
                        resultBlockEndPosition = lowerCaseResult.IndexOf(">", singleResultBlockStartPosition);
                    }
                    else
                    {
                        // No start position found, we are done ..
                        searchPosition = innerResponse.Length;
                    }

                    string vertecTypeName = null;
                    if ((singleResultBlockStartPosition > -1) && (resultBlockEndPosition > -1))
                    {
                        vertecTypeName = lowerCaseResult.Substring(singleResultBlockStartPosition + 1,
                            resultBlockEndPosition - singleResultBlockStartPosition - 1);

                        // Read block for this block ...
                        var singleResultBlockEndPosition = lowerCaseResult.IndexOf("</" + vertecTypeName + ">", resultBlockEndPosition + 1);

                        var singleResultBlock = innerResponse.Substring(singleResultBlockStartPosition + 2 + vertecTypeName.Length,
                            singleResultBlockEndPosition - singleResultBlockStartPosition - 2 - vertecTypeName.Length);

                        result.Add(
                            new VertecObjectBlock()
                            {
                                VertecTypeName = vertecTypeName,
                                VertecValueUnparsed = singleResultBlock
                            });

                        searchPosition = singleResultBlockEndPosition + 2 + vertecTypeName.Length;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Posts the envelope with UploadString, which uses POST, under the connector's timeout. In
        /// bearer mode the token and session tag go in HTTP headers. In the other mode the token is
        /// already inside the envelope.
        /// </summary>
        private string GetResponseFromVertec(int timeoutInSecs, string soapMessage)
        {
            var webClient = new ConnectorWebClient(timeoutInSecs);

            if (_connector.UseBearerTokenHeader())
            {
                // Add authentication information.
                webClient.Headers.Add("Authorization", "Bearer " + _connector.GetAuthToken());
                webClient.Headers.Add("VertecSessionTag", $"{_connector.GetSessionTag()}");
            }

            var response = webClient.UploadString(new Uri(_connector.GetVertecXmlServerUrl()), soapMessage);

            // The conversion happens before the response is logged and parsed, so both see the
            // converted text.
            response = ChangeVertecEncodingToUtf8Encoding(response);

            return response;
        }

        private string ChangeVertecEncodingToUtf8Encoding(string response)
        {
            if (_connector.GetSettingConvertResponseToUnicode())
            {
                // When the setting is on, the text is turned back into bytes with the encoding for
                // code page 0, and those bytes are read as UTF-8. If that encoding is
                // Windows-1252, "Ã©" (bytes C3 A9) becomes "é".
                var bytes = Encoding.GetEncoding(0).GetBytes(response);
                response = Encoding.UTF8.GetString(bytes);
            }

            return response;
        }

        /// <summary>
        /// Builds the request envelope from the current settings. Execute calls it once per
        /// attempt.
        /// </summary>
        private string GenerateSoapQuery()
        {
            var soapEnvelope = new SoapEnvelope();
            // Header-token mode puts the token into the SOAP header. Bearer mode drops the header
            // element, so only the HTTP headers carry credentials.
            if (!_connector.UseBearerTokenHeader())
            {
                soapEnvelope.Header.BasicAuth = new SoapBasicAuth()
                {
                    Token = _connector.GetAuthToken()                
                };
            } else
            {
                soapEnvelope.Header = null;
            }


            var soapQuery = new SoapQuery();

            var soapSelection = new SoapSelection();
            if (_baseVertecObjectId.HasValue)
            {
                soapSelection.BaseObjectId = _baseVertecObjectId;
            }

            // The converted values go into locals, so every retry converts the caller's text and
            // not the text that was already converted.
            var ocl = _ocl;
            var sqlOrderBy = _sqlOrderBy;
            var sqlWhereCondition = _sqlWhereCondition;
            // The connector's target code page is used. Code page 1 is handled apart in
            // VertecEncoding, where each character above 127 becomes a space.
            if (_connector.ShouldConvertRequestToIso8859)
            {
                ocl = VertecEncoding.ChangeUtf8EncodingToVertecTargetEncoding(_connector, _ocl);
                sqlOrderBy = VertecEncoding.ChangeUtf8EncodingToVertecTargetEncoding(_connector, _sqlOrderBy);
                sqlWhereCondition = VertecEncoding.ChangeUtf8EncodingToVertecTargetEncoding(_connector, _sqlWhereCondition);
            }

            soapSelection.Ocl = ocl;
            soapSelection.SqlOrder = sqlOrderBy;
            soapSelection.SqlWhere = sqlWhereCondition;


            soapQuery.Selection = soapSelection;

            // A check whether the query has 'select *'
            var soapResultDef = new SoapResultDef();
            // With no fields, the result definition gets no member or expression lists from this
            // method, and GetVertecObject then fills each object with its objid only.
            if (_vertecFields.Count > 0)
            {
                soapResultDef.Members = new List<string>();
                soapResultDef.Expressions = new List<SoapExpression>();

                foreach (var field in _vertecFields)
                {
                    // A field without an expression is requested by name. One with an expression
                    // is sent as OCL, with its name as the alias.
                    if (field.Expression == null) // A normal query parameter
                    {
                        soapResultDef.Members.Add(field.Name);
                    }
                    else // an aliased expression as described on
                        // http://doc.vertec.com/pdk/concept/xml/remoteaccess/framework/query/selectqueryresult.html#selectqueryresult-sublevel4-contextenvironment4
                    {
                        var expression = new SoapExpression()
                        {
                            Alias = field.Name,
                            Ocl = field.Expression
                        };
                        soapResultDef.Expressions.Add(expression);
                    }
                }
            }

            soapQuery.ResultDef = soapResultDef;

            soapEnvelope.Body.Query = soapQuery;

            // No exception policy is passed here, unlike the DoNotThrow serializers used for
            // replies.
            var yaxLib = new YAXSerializer(typeof(SoapEnvelope));

            var generatedQuery = yaxLib.Serialize(soapEnvelope);

            return generatedQuery;
        }
    }
}
