/*
 * Wraps a single Vertec XML connector and answers the program's questions about Vertec data. It
 * can evaluate OCL expressions globally or on a base object, list object ids from folders, SQL
 * conditions or expressions, and look up users, templates and stored string properties. It can
 * also check logins and install or remove a script entry. The constructor configures one
 * Connector, and every method then starts a fresh query, create, update, delete or raw command on
 * that shared connector. Most single-value reads turn connector exceptions into neutral results
 * such as false, 0, null or marker strings. The list, folder and installation methods let errors
 * propagate or rethrow them.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.VertecXmlConnector;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using Newtonsoft.Json;
using System.Net.Http.Json;
using System.IO;
using System.Reflection;


namespace talriVel.MailMonkey.Infrastructure.VertecConnectionImpl
{
    /// <summary>
    /// Holds one configured connector for its whole lifetime. Methods do not depend on each other's
    /// call order, except that the two login tests make authentication calls on that same
    /// connector.
    /// </summary>
    public class VertecConnection : IVertecConnection
    {
        /// <summary>
        /// The credentials and URLs are kept as passed. Only the constructor uses the user name and
        /// password. The XML server URL is used again by the two-factor login check.
        /// </summary>
        private string _username;
        private string _password;
        private string _vertecXmlServerUrl;
        private string _vertecXmlServerAuthUrl;
        /// <summary>
        /// Set once at the end of the constructor and used by every method. No method replaces it
        /// afterwards.
        /// </summary>
        private Connector _connector;
        private int _timeOutInSecs;
        /// <summary>
        /// Picks how the connector authenticates. When true, only the API token is used; when
        /// false, only the user name and password are used.
        /// </summary>
        private bool _useApiToken;
        private string _apiToken;
        private ILoggingService _loggingService;

        /// <summary>
        /// Defaults to a 120-second timeout, a cached auth token, the non-Unicode protocol and
        /// user/password authentication. The Unicode choice has to be made before anything else
        /// because it is a constructor argument of Connector.
        /// </summary>
        public VertecConnection(ILoggingService loggingService, string username, string password, string vertecXmlServerUrl, string vertecXmlServerAuthUrl, bool acceptUnsafeSsl, CultureInfo xmlServerCultureInfo, int timeOutInSecs = 120, bool cacheAuthToken = true, bool useUnicode = false, bool useApiToken = false, string apiToken = null)
        {

            _loggingService = loggingService;
            _username = username;
            _password = password;
            _vertecXmlServerUrl = vertecXmlServerUrl;
            _vertecXmlServerAuthUrl = vertecXmlServerAuthUrl;
            _timeOutInSecs = timeOutInSecs;
            _useApiToken = useApiToken;
            _apiToken = apiToken;

            var vertecVersion = VertecVersion.NonUnicode;
            if (useUnicode)
            {
                vertecVersion = VertecVersion.Unicode;
            }
            // Each setup step that returns a connector is reassigned below. The switch-style calls
            // further down are made on the same instance without reassignment.
            var connector = new Connector(vertecVersion);

            // Exactly one authentication method is configured. An API token is used instead of the
            // user name and password, never alongside them.
            if (!_useApiToken)
            {
                connector = connector.AuthenticateWith(_username, _password);
            }
            else
            {
                connector = connector.UseApiToken(_apiToken);
            }
            connector = connector.UseVertecXmlServerUrl(_vertecXmlServerUrl)
                .UseVertecXmlServerAuthUrl(_vertecXmlServerAuthUrl);

            // Turning off the token cache is opt-out: the connector's own caching stays in effect
            // unless cacheAuthToken is false.
            if (!cacheAuthToken)
            {
                connector.DisableAuthenticationTokenCache();
            }

            if (acceptUnsafeSsl)
            {
                connector.AcceptUnsafeSslCertificate();
            }

            // A null culture leaves the connector's default culture in place rather than clearing
            // it.
            if (xmlServerCultureInfo != null)
            {
                connector.SetXmlServerCultureInfo(xmlServerCultureInfo);
            }

            // Connector messages are routed into the program's logging service, filtered at Info
            // level.
            connector.UseLogger(new ConnectorLogger(_loggingService));
            connector.SetLoggerLogLevel(ConnectorLogLevel.Info);

            // Applied last, so it covers every request made through the finished connector.
            connector.SetTimeOutInSecs(_timeOutInSecs);

            _connector = connector;
        }

        /// <summary>
        /// Evaluates a boolean expression on the Vertec global context (no object context)
        /// </summary>
        /// <param name="conditionExpression">OCL expression</param>
        public bool GetVertecBooleanGlobalExpressionResult(string conditionExpression)
        {
            // The OCL picks the login of the first session so the query returns a row that can
            // carry the expression. The condition's value is then read from the column named
            // mailMonkeyCondExpr. No row gives false. Only the two connector exception types are
            // caught; any other exception reaches the caller.
            try
            {
                var vertecResults = _connector.Query()
                    .SetOcl("TimSession.allInstances->first.login")
                    .AcceptAllVertecTypesInResult()
                    .AddExpression("mailMonkeyCondExpr", VertecFieldType.Boolean, conditionExpression)
                    .Execute();
                
                if (vertecResults.Results.Count > 0)
                {
                    // Only the first row is read, even if the query returned several.
                    return vertecResults.Results[0]["mailMonkeyCondExpr"];
                }
                else
                {
                    return false;
                }
            }
            catch (VertecXmlConnectorException)
            {
                return false;
            }
            catch (VertecXmlConnectorFaultException)
            {
                return false;
            }
        }

        /// <summary>
        /// Evaluates an integer expression on the Vertec global context (no object context)
        /// </summary>
        /// <param name="conditionExpression">OCL expression</param>
        public int GetVertecIntGlobalExpressionResult(string conditionExpression)
        {
            // Works like the boolean variant but reads an integer. This method also catches every
            // other exception, so no row, a connector error and any unexpected failure all give 0.
            // A real result of 0 cannot be told apart from a failure.
            try
            {
                var vertecResults = _connector.Query()
                    .SetOcl("TimSession.allInstances->first.login")
                    .AcceptAllVertecTypesInResult()
                    .AddExpression("mailMonkeyCondExpr", VertecFieldType.Integer, conditionExpression)
                    .Execute();
                
                if (vertecResults.Results.Count > 0)
                {
                    return vertecResults.Results[0]["mailMonkeyCondExpr"];
                }
                else
                {
                    return 0;
                }
            }
            catch (VertecXmlConnectorException)
            {
                return 0;
            }
            catch (VertecXmlConnectorFaultException)
            {
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Evaluates an boolean expression based on a base object with the parameter baseObjectId
        /// </summary>
        /// <param name="conditionExpression">OCL expression</param>
        public bool GetVertecBooleanExpressionResult(long baseObjectId, string conditionExpression)
        {
            // Evaluates the condition relative to the object with baseObjectId instead of the
            // session login. No row or a connector error gives false, so a failed condition and a
            // false one look the same to the caller.
            try
            {
                var vertecResults = _connector.Query()
                    .UseBaseObjectId(baseObjectId)
                    .AcceptAllVertecTypesInResult()
                    //HINT: we cannot search for VertecFieldType.Bool because this would result in a "TRUE" value which is not the correct type in Vertec (where it is a "true" value)
                    .AddExpression("mailMonkeyCondExpr", VertecFieldType.Boolean, conditionExpression)
                    .Execute();
               
                if (vertecResults.Results.Count > 0)
                {
                    return vertecResults.Results[0]["mailMonkeyCondExpr"];
                }
                else
                {
                    return false;
                }
            }
            catch (VertecXmlConnectorException)
            {
                return false;
            }
            catch (VertecXmlConnectorFaultException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns an OCL list expression into document paths in two stages. First it lists the
        /// object ids, then it reads dokPfad on each one with a separate query, so n entries cost
        /// n+1 round trips.
        /// </summary>
        public List<string> GetBaseFoldersFromExpression(long baseObjectId, string expression)
        {
            var paths = new List<string>();
            // A connector error here surfaces as VertecException from GetVertecListExpression and
            // is not caught in this method.
            var eintraegeIds = GetVertecListExpression(baseObjectId, expression);
            foreach(var eintragId in eintraegeIds)
            {
                var path = GetVertecExpression(eintragId, "dokPfad");
                // Null and empty paths are skipped. The marker strings that GetVertecExpression
                // returns on an empty result or an error are not empty, so they are added as
                // paths.
                if (!string.IsNullOrEmpty(path))
                {
                    paths.Add(path);
                }
            }
            return paths;
        }

        /// <summary>
        /// Reads the grid column definitions of the grid definitions attached to folderId through
        /// an SQL sub-select. Each Gridcoldef row becomes one VertecFolderColumnDef in the order
        /// the server returns them. Connector errors are not caught.
        /// </summary>
        public VertecFolderGridDef GetVertecFolderGridDef(long folderId)
        {
            //HINT: remove label as type would be wrong ("Gridcoldef")
            var gridFields = _connector.Query()
                .SetOcl("Gridcoldef")
                .UseSqlWhere($"griddef in (select bold_id from Griddef where ordner={folderId})")
                .AddField("orderidx", VertecFieldType.Integer)
                .AddField("sortorder", VertecFieldType.Integer)
                .AddField("titel", VertecFieldType.String)
                .AddField("expression", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();

            var fieldList = new List<VertecFolderColumnDef>();

            foreach(var gridField in gridFields.Results)
            {
                var title = gridField["titel"];
                var expression = gridField["expression"];
                var orderIdx = gridField["orderidx"];
                var sortOrder = gridField["sortorder"];

                // A column without an expression falls back to asString, so it shows the object's
                // string form instead of an empty value.
                if (string.IsNullOrEmpty(expression))
                {
                    expression = "asString";
                }

                var newItem = new VertecFolderColumnDef(title, expression, orderIdx, sortOrder);
                fieldList.Add(newItem);
            }
            return new VertecFolderGridDef(fieldList);
        }

        /// <summary>
        /// DateTime, Currency and Integer are read typed so that formatInfo applies; null is read as
        /// a string.
        /// </summary>
        public string GetVertecExpression(long baseObjectId, string expression, VertecConnectionDataType? type = null, string formatInfo = null)
        {
            // A null type, or any type not handled in the switch, reads the value as a string. For
            // example, type DateTime with formatInfo "dd.MM.yyyy" reads a typed date and formats
            // it with that pattern. The same type with formatInfo null returns the raw value.
            try
            {
                var gridResultType = VertecFieldType.String;

                switch (type)
                {
                    case VertecConnectionDataType.DateTime:
                        gridResultType = VertecFieldType.DateTime;
                        break;
                    case VertecConnectionDataType.Currency:
                        gridResultType = VertecFieldType.Currency;
                        break;
                    case VertecConnectionDataType.Integer:
                        gridResultType = VertecFieldType.Integer;
                        break;
                }
                var vertecResults = _connector.Query()
                    .UseBaseObjectId(baseObjectId)
                    .AcceptAllVertecTypesInResult()
                    .AddExpression("mailMonkeyExpr", gridResultType, expression)
                    .Execute();

                // Four outcomes are possible. No row gives the marker "!!EXPRESSION RESULT IS
                // EMPTY!!", and a connector error gives "!!ERROR IN EXPRESSION!!". A null value
                // with a format gives null. Otherwise the method returns the raw value, or that
                // value formatted.
                if (vertecResults.Results.Count > 0)
                {
                    if (formatInfo == null)
                    {
                        return vertecResults.Results[0]["mailMonkeyExpr"];
                    }
                    else
                    {
                        // Checked first because null has no ToString to call. Without a format the
                        // null value is returned directly in the branch above.
                        if (vertecResults.Results[0]["mailMonkeyExpr"] != null)
                        {
                            return vertecResults.Results[0]["mailMonkeyExpr"].ToString(formatInfo);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    return "!!EXPRESSION RESULT IS EMPTY!!";
                }
            }
            catch (VertecXmlConnectorException)
            {
                return "!!ERROR IN EXPRESSION!!";
            }
            catch (VertecXmlConnectorFaultException)
            {
                return "!!ERROR IN EXPRESSION!!";
            }
        }

        /// <summary>
        /// Finds an active user by login name without regard to case and returns the id and letter
        /// email of the first match. It returns null when there is no match or the connector fails.
        /// </summary>
        public VertecUser GetVertecUserByLoginname(string username)
        {
            try
            {
                //HINT: we need to search for only active users and whether this active-flag is "1" (True in Vertec stands for selekt-feld)
                string sqlClause = "aktiv=1 and upper(loginname)=upper('" + (username ?? string.Empty).Replace("'", "''") + "')";

                // The SQL clause above maps a null name to an empty string and doubles each single
                // quote. For example, ab'c becomes upper('ab''c'), which keeps the value inside
                // the literal.
                var vertecResults = _connector.Query()
                    .SetOcl("Projektbearbeiter")
                    .UseSqlWhere(sqlClause)
                    .AddField("briefEmail", VertecFieldType.String)
                    //HINT: bold_id should be field, not works in Linux!
                    .AddExpression("boldid", VertecFieldType.Integer, "boldid")
                    .ExpectResultType("Projektbearbeiter")
                    .Execute();

                // If more than one active user shares the login name, only the first row is used.
                if (vertecResults.Results.Count > 0)
                {
                    var vertecUser = new VertecUser
                    {
                        UserId = vertecResults.Results[0]["boldid"],
                        Email = vertecResults.Results[0]["briefEmail"]
                    };
                    return vertecUser;
                }
                else
                {
                    return null;
                }
            }
            catch (VertecXmlConnectorException)
            {
                return null;
            }
            catch (VertecXmlConnectorFaultException)
            {
                return null;
            }
        }

        /// <summary>
        /// The OCL is evaluated relative to baseObjectId, and each result row's object id is taken.
        /// A row without an object id makes .Value throw InvalidOperationException. Both connector
        /// exception types become a VertecException with the same message, so callers cannot tell
        /// them apart.
        /// </summary>
        public List<long> GetVertecListExpression(long baseObjectId, string expression)
        {
            try
            {
                return _connector.Query()
                    .SetOcl(expression)
                    .UseBaseObjectId(baseObjectId)
                    .AcceptAllVertecTypesInResult()
                    .Execute()
                    .Results
                    .Select(x => x.ObjectId.Value)
                    .ToList();
            }
            catch (VertecXmlConnectorException)
            {
                throw new VertecException("!!! ERROR IN EXPRESSION !!!");
            }
            catch (VertecXmlConnectorFaultException)
            {
                throw new VertecException("!!! ERROR IN EXPRESSION !!!");
            }
        }

        // This is not elegant, but there is still a conversion problem for Unicode (or it's just not implemented)
        public List<long> GetVertecObjectsFromFolder(
            long folderId,
            string sortOrder = null, 
            string oclSortOrder = null, //either "expression","boldid" or null
            string oclSortDirection = null) //"A" or "D"
        {
            // Resolves a folder id to the ids of its contents by trying three kinds of folder in
            // turn. An SQL folder runs its stored search template. An expression folder runs its
            // stored OCL. An ordinary or query folder reads its entries. Any sortDirection other
            // than "D" or "d" sorts ascending.
            if (oclSortDirection == null)
            {
                oclSortDirection = "A";
            }

            // AcceptAllVertecTypesInResult lets the row come back under a subtype, which is how an
            // SQL folder is recognised below by its type name.
            var rs = _connector.Query()
                .SetOcl($"ExpressionOrdner.allInstances->select(boldid={folderId})->first")
                .AddField("expression",VertecFieldType.String)
                .AddField("classname", VertecFieldType.String)
                .AddField("searchConfiguration", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();

            // The type name is compared with exact case, so only the exact spelling sqlordner
            // selects the SQL branch.
            if (rs.Results.Any(x => x.VertecType == "sqlordner"))
            {
                var data = rs.Results.First(x => x.VertecType == "sqlordner");
                var className = (string)data["classname"];
                var searchConfigJson = (string)data["searchConfiguration"]; 
                // The search configuration is stored as JSON, and only the first search
                // definition's template is used as the WHERE clause. An empty definition list
                // makes First() throw.
                var searchConfig = JsonConvert.DeserializeObject<VertecSearchConfiguration>(searchConfigJson);
                var sql = ReplaceHtmlSpecialChars(searchConfig.SearchDefinitions.First().Template);

                var queryForSqlOrder = _connector.Query().UseSqlWhere(sql).SetOcl(className).AcceptAllVertecTypesInResult();
                // In this branch sortOrder is an SQL ORDER BY clause. Without one, bold_id keeps
                // the order deterministic.
                if (sortOrder != null)
                {
                    queryForSqlOrder = queryForSqlOrder.UseSqlOrderBy(sortOrder);
                }
                else
                {
                    queryForSqlOrder = queryForSqlOrder.UseSqlOrderBy("bold_id");
                }

                if (oclSortOrder != null)
                {
                    queryForSqlOrder.AddExpression("oclSortOrder", VertecFieldType.String, oclSortOrder);
                }

                var query = queryForSqlOrder.Execute();

                // The OCL sort is applied in memory on the value of the extra expression column.
                // OrderBy and OrderByDescending are stable, so rows with equal values keep the
                // server's order.
                if (oclSortOrder != null)
                {
                    if (oclSortDirection.ToLowerInvariant() == "d")
                    {
                        return query.Results
                            .OrderByDescending(y => y["oclSortOrder"])
                            .Select(x => x.ObjectId.Value)
                            .ToList();
                    }
                    else
                    {
                        return query.Results
                            .OrderBy(y => y["oclSortOrder"])
                            .Select(x => x.ObjectId.Value)
                            .ToList();
                    }
                }
                else
                {
                    return query.Results
                        .Select(x => x.ObjectId.Value)
                        .ToList();
                }
            }
            else if (rs.Results.Count > 0)
            {
                // In this branch sortOrder is an OCL operation appended to the expression. For
                // example, an expression x with sortOrder orderby(name) runs x->orderby(name),
                // while no sortOrder runs x->orderby(boldid).
                var expressionRaw = (string)rs.Results[0]["expression"];
                var expr = ReplaceHtmlSpecialChars(expressionRaw);

                if (sortOrder != null)
                {
                    expr = $"{expr}->{sortOrder}";
                }
                else
                {
                    expr = $"{expr}->orderby(boldid)";
                }

                var queryExpr = _connector.Query().SetOcl(expr).AcceptAllVertecTypesInResult();
                if (oclSortOrder != null)
                {
                    queryExpr.AddExpression("oclSortOrder", VertecFieldType.String, oclSortOrder);
                }
                var query = queryExpr.Execute();

                if (oclSortOrder != null)
                {
                    if (oclSortDirection.ToLowerInvariant() == "d")
                    {
                        return query.Results
                            .OrderByDescending(y => y["oclSortOrder"])
                            .Select(x => x.ObjectId.Value)
                            .ToList();
                    }
                    else
                    {
                        return query.Results
                            .OrderBy(y => y["oclSortOrder"])
                            .Select(x => x.ObjectId.Value)
                            .ToList();
                    }
                }
                else
                {
                    return query.Results
                        .Select(x => x.ObjectId.Value)
                        .ToList();
                }
            }
            else
            {
                // No folder row at all means it is not an SQL or expression folder, so its entries
                // are read as an Ordner first.
                var folderQueryResult = GetEintraegeFromFolder("Ordner", folderId, sortOrder, oclSortOrder);

                if (folderQueryResult.Results.Count > 0)
                {
                    if (oclSortOrder != null)
                    {
                        if (oclSortDirection.ToLowerInvariant() == "d")
                        {
                            return folderQueryResult.Results
                                .OrderByDescending(y => y["oclSortOrder"])
                                .Select(x => x.ObjectId.Value)
                                .ToList();
                        }
                        else
                        {
                            return folderQueryResult.Results
                                .OrderBy(y => y["oclSortOrder"])
                                .Select(x => x.ObjectId.Value)
                                .ToList();
                        }
                    }
                    else
                    {
                        return folderQueryResult.Results
                             .Select(x => x.ObjectId.Value)
                             .ToList();
                    }
                }
                else
                {
                    // An Ordner with no entries cannot be told apart from a missing one, so the
                    // same id is tried as an AbfrageOrdner before giving up.
                    var queryFolderInQuery = GetEintraegeFromFolder("AbfrageOrdner", folderId, sortOrder, oclSortOrder);
                    if (queryFolderInQuery.Results.Count > 0)
                    {
                        if (oclSortOrder != null)
                        {
                            if (oclSortDirection.ToLowerInvariant() == "d")
                            {
                                return queryFolderInQuery.Results
                                    .OrderByDescending(y => y["oclSortOrder"])
                                    .Select(x => x.ObjectId.Value)
                                    .ToList();
                            }
                            else
                            {
                                return queryFolderInQuery.Results
                                    .OrderBy(y => y["oclSortOrder"])
                                    .Select(x => x.ObjectId.Value)
                                    .ToList();
                            }
                        }
                        else
                        {
                            return queryFolderInQuery.Results
                                 .Select(x => x.ObjectId.Value)
                                 .ToList();
                        }
                    }
                    else
                    {
                        //Folder is empty or unknown - not possible to find out
                        throw new MailMonkeyException("Unknown folder type in MailMonkey - Order or folder does not exist.");
                    }
                }
            }
        }

        // This is not elegant, but there is still a conversion problem for Unicode (or it's just not implemented)
        private VertecQueryResult GetEintraegeFromFolder(string VertecClass, long folderId, string sortOrder, string oclSortOrder)
        {
            // Builds OCL that picks the folder of the given class by id and navigates to its
            // entries. For example, class Ordner, id 42 and no sortOrder give
            // Ordner.allInstances->select(boldid=42)->first.eintraege->orderby(boldid).
            var expr = $"{VertecClass}.allInstances->select(boldid={folderId})->first.eintraege";
            if (sortOrder != null)
            {
                expr = $"{expr}->{sortOrder}";
            }
            else
            {
                expr = $"{expr}->orderby(boldid)";
            }

            // The optional oclSortOrder column is only fetched here. The caller does the actual
            // sorting on it.
            var query = _connector.Query().SetOcl(expr).AcceptAllVertecTypesInResult();
            if (oclSortOrder != null)
            {
                query.AddExpression("oclSortOrder", VertecFieldType.String, oclSortOrder);
            }
            return query.Execute();
        }  

        /// <summary>
        /// Undoes exactly two escapes in one pass: &amp;lt; first, then &amp;amp;. For example,
        /// "&amp;amp;lt;" becomes "&amp;lt;" and is not turned into "&lt;". Other entities stay as
        /// they are. A null input throws, which is why GetTemplateFromFolder substitutes text
        /// before calling this.
        /// </summary>
        private string ReplaceHtmlSpecialChars(string input)
        {
            //We need to do this against malformed XML in templates or expressions
            input = input.Replace("&lt;", "<");
            input = input.Replace("&amp;", "&");
            return input;
        }

        public VertecUser TestVertecLogin(string username, string password)
        {
            try
            {
                // Authenticates against the shared connector with the given credentials rather
                // than building a separate connector.
                _connector.AuthenticateWith(username, password);
                _connector.Authenticate();

                var vertecResults = _connector.Query()
                    .SetOcl("TimSession.allInstances->first.login")
                    .AddField("briefEmail", VertecFieldType.String)
                    //HINT: bold_id should be field, not works in Linux!
                    .AddExpression("boldid", VertecFieldType.Integer, "boldid")
                    .ExpectResultType("Projektbearbeiter")
                    .Execute();

                // The caller has to read the return value carefully. Null means a connector
                // exception during login or the query. An empty VertecUser means the login
                // succeeded but no user row came back. Fault exceptions are not caught here.
                var vertecUser = new VertecUser();
                if (vertecResults.Results.Count > 0)
                {
                    vertecUser.UserId = vertecResults.Results[0]["boldid"];
                    vertecUser.Email = vertecResults.Results[0]["briefEmail"];

                    return vertecUser;
                }
                else
                {
                    return vertecUser;
                }
            }
            catch (VertecXmlConnectorException)
            {
                return null;
            }
        }
        
        public VertecUser TestVertecLoginPost66(string username, string password, string twoFactor, string vertecApiToken)
        {
            try
            {
                // Credentials and the two-factor code are checked over plain HTTP first. A failed
                // check returns null before any connector call is made.
                if (!UserCredentialsAreValidPost66(username, password, twoFactor, _vertecXmlServerUrl))
                {
                    return null;
                }

                // From here on, the query authenticates with the supplied API token instead of the
                // user's password.
                _connector.UseApiToken(vertecApiToken);

                //HINT: we need to search for only active users and whether this active-flag is "1" (True in Vertec stands for selekt-feld)
                string sqlClause = "aktiv=1 and upper(loginname)=upper('" + (username ?? string.Empty).Replace("'", "''") + "')";

                var vertecResults = _connector.Query()
                    .SetOcl("Projektbearbeiter")
                    .UseSqlWhere(sqlClause)
                    .AddField("briefEmail", VertecFieldType.String)
                    //HINT: bold_id should be field, not works in Linux!
                    .AddExpression("boldid", VertecFieldType.Integer, "boldid")
                    .ExpectResultType("Projektbearbeiter")
                    .Execute();

                // As with TestVertecLogin, an empty VertecUser means no matching active user, and
                // null means the check failed or the connector threw. Errors from the HTTP check
                // come out of .Result wrapped in an AggregateException and are not caught here.
                var vertecUser = new VertecUser();
                if (vertecResults.Results.Count > 0)
                {
                    vertecUser.UserId = vertecResults.Results[0]["boldid"];
                    vertecUser.Email = vertecResults.Results[0]["briefEmail"];
                    return vertecUser;
                }
                else
                {
                    return vertecUser;
                }
            }
            catch (VertecXmlConnectorException)
            {
                return null;
            }
        }

        /// <summary>
        /// A two-step handshake against the server root. A GET to /authsettings supplies an
        /// authnonce. That nonce is then sent as the X-AUTH-NONCE header on a JSON POST to
        /// /authcheck. Only HTTP 200 counts as valid.
        /// </summary>
        private bool UserCredentialsAreValidPost66(string username, string password, string twoFactor, string vertecUrl)
        {
            vertecUrl = GetBaseUrl(vertecUrl);
            using (var httpClient = new HttpClient())
            {
                var requestString = vertecUrl + "/authsettings";
                var responseInString = httpClient.GetStringAsync(requestString).Result;
                // The settings response has to deserialize as a flat string-to-string JSON object.
                // A response without authnonce throws instead of returning false.
                var responseObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseInString);

                if (!responseObject.ContainsKey("authnonce"))
                {
                    throw new Exception("Vertec does not deliver authnonce.");
                }

                var authnonce = responseObject["authnonce"];

                var requestUrl = vertecUrl + "/authcheck";
                var authCheck = new VertecAuthCheckRequest() { loginname = username, password = password, twofactorCode = twoFactor };

                // The headers are added after the GET, so only the POST carries the nonce and the
                // JSON Accept header.
                httpClient.DefaultRequestHeaders.Add("X-AUTH-NONCE", authnonce);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                var authCheckData = JsonContent.Create(authCheck, typeof(VertecAuthCheckRequest), new MediaTypeHeaderValue("application/json"));

                var responseAuthCheckPost = httpClient.PostAsync(requestUrl, authCheckData).Result;
                if (responseAuthCheckPost.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private string GetBaseUrl(string vertecUrl)
        {
            var uri = new Uri(vertecUrl);
            return uri.GetLeftPart(UriPartial.Authority);
        }

        public string GetInstalledIntegrationVersion()
        {
            try
            {
                // Finds script entries whose free reference starts with the integration prefix.
                // That is the same prefix InstallVertecIntegration writes and
                // UninstallVertecIntegration looks for.
                var vertecResults = _connector.Query()
                   .SetOcl($@"Scripteintrag.allInstances->select(freeReference->sqllike('talriVelVertecMailMonkey%'))")
                   .AddField("freereference", VertecFieldType.String)
                   .ExpectResultType("Scripteintrag")
                   .Execute();
                if (vertecResults.Results.Count > 0)
                {
                    var freeRef = (string)vertecResults.Results[0]["freereference"];
                    // Returns the part after the first colon of the first match. For example,
                    // name:7 gives 7, and a:b:c gives only b. No match, no colon or a connector
                    // error all give null.
                    var freeRefData = freeRef.Split(':');
                    if (freeRefData.Count()>1)
                    {
                        return freeRefData[1];
                    }
                }
            }
            catch (VertecXmlConnectorException)
            {
                return null;
            }

            return null;
        }

        public void UninstallVertecIntegration()
        {
            try
            {
                // Uses the same prefix query as the version lookup.
                var vertecResults = _connector.Query()
                    .SetOcl($@"Scripteintrag.allInstances->select(freeReference->sqllike('talriVelVertecMailMonkey%'))")
                    //HINT: bold_id should be field, not works in Linux!
                    .AddExpression("boldid", VertecFieldType.Integer, "boldid")
                    .ExpectResultType("Scripteintrag")
                    .Execute();

                // Only the first matching script entry is deleted per call. If the integration was
                // installed more than once, the remaining entries are still there after this
                // returns.
                if (vertecResults.Results.Count > 0)
                {
                    var boldId = (long)vertecResults.Results[0]["boldid"];
                    _connector.Delete().AddObject(boldId).Execute();
                }
            }
            catch (VertecXmlConnectorException)
            {
                throw;
            }
        }

        public void InstallVertecIntegration(string monkeyUrl)
        {
            try
            {
                // The script template is read from Integration/Integration.py next to the
                // executing assembly. A missing file throws an IO exception, which is not caught
                // here.
                var pathToScript = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Integration", "Integration.py");
                var scriptAsPlainText = File.ReadAllText(pathToScript);
                // Every {{monkeyUrl}} placeholder in the template is replaced with the given URL.
                var script = scriptAsPlainText.Replace("{{monkeyUrl}}", monkeyUrl);
                
                  // Creates a container script on BusinessClassesRoot. The free reference it
                  // writes starts with the prefix the version lookup and uninstall search for.
                  // Nothing checks for an existing entry first, so calling this twice creates two
                  // entries.
                  _connector.Create()
                    .AddField("bezeichnung", VertecFieldType.String)
                    .AddField("freereference", VertecFieldType.String)
                    .AddField("klassen", VertecFieldType.String)
                    .AddField("objectScript", VertecFieldType.Boolean)
                    .AddField("containerScript", VertecFieldType.Boolean)
                    .AddField("scriptText", VertecFieldType.Text)
                    .AddObject(
                        new VertecObject(_connector,"ScriptEintrag")
                            .SetValue("bezeichnung", "talriVel MailMonkey: neuen Auftrag erstellen")
                            .SetValue("freereference", "talriVelVertecMailMonkey:2026-1")
                            .SetValue("klassen", "BusinessClassesRoot")
                            .SetValue("objectScript", false)
                            .SetValue("containerScript", true)
                            .SetValue("scriptText", script)
                    )
                    .Execute();
            }
            catch (VertecXmlConnectorException)
            {
                throw;
            }
        }

        public void ExecuteCommand(string command)
        {
            try
            {
                // Sends the command text to the connector unchanged. Any connector error reaches
                // the caller as thrown.
                _connector.RawCommand(command).Execute();
            }
            catch (VertecXmlConnectorException)
            {
                throw;
            }
            catch (VertecXmlConnectorFaultException)
            {
                throw;
            }
        }

        /// <summary>
        /// Selects the class named by className filtered by the raw SQL WHERE clause, and returns
        /// the object ids. Without orderBy, rows are sorted by bold_id so the order is stable.
        /// Connector errors are not caught.
        /// </summary>
        public List<long> GetVertecObjectsWithSql(string className, string whereClause, string orderBy)
        {
            var myQuery = _connector.Query().SetOcl(className).UseSqlWhere(whereClause);
            if (orderBy != null)
            {
                myQuery = myQuery.UseSqlOrderBy(orderBy);
            }
            else
            {
                myQuery = myQuery.UseSqlOrderBy("bold_id");
            }
            myQuery = myQuery.AcceptAllVertecTypesInResult();

            return myQuery.Execute()
                    .Results
                    .Select(x => x.ObjectId.Value)
                    .ToList();
        }

        //HINT: this is because of utf8 conversion bug in Vertec
        public string GetTemplateFromFolder(long dataSourceFolderId)
        {
            //HINT: workaround, because reading the printtemplate-property in the client itself (via BusinessObjectToProxy) is not working

            var vertecResults = _connector.Query()
                .SetOcl($"AbstractOrdner")
                .UseSqlWhere($"bold_id={dataSourceFolderId}")
                .UseSqlOrderBy("bold_id")
                .AddField("bemerkung", VertecFieldType.Text)
                .AcceptAllVertecTypesInResult()
                .Execute();

            // Reads the bemerkung text of any AbstractOrdner with this bold_id as the template. An
            // unknown id throws a MailMonkeyException naming the id.
            if (vertecResults.Results.Count == 0)
            {
                throw new MailMonkeyException($"Folder with boldid {dataSourceFolderId} not found while trying to load the template from this Folder.");
            }

            var templateRaw = vertecResults.Results[0]["bemerkung"];
            // A null remark becomes visible marker text instead of an empty template. It also
            // keeps the null away from ReplaceHtmlSpecialChars, which would fail on it.
            if(templateRaw == null)
            {
                templateRaw = "***TEMPLATE IS MISSING***";
            }
            var template = ReplaceHtmlSpecialChars(templateRaw);
            return template;
        }
        
        /// <summary>
        /// Returns a user's name for a numeric id string. Input that is not a number comes back
        /// unchanged, for example abc gives abc. An id with no matching user also comes back
        /// unchanged, for example 123 gives 123.
        /// </summary>
        public string TranslateUserBoldIdIntoUserName(string userBoldId)
        {
            long parsedBoldId;
            if (!long.TryParse(userBoldId, out parsedBoldId))
            {
                return userBoldId;
            }

            // Only the parsed number goes into the SQL text, so nothing but digits and an optional
            // sign reaches the WHERE clause.
            var vertecResults = _connector.Query()
                .SetOcl("Projektbearbeiter")
                .UseSqlWhere("bold_id=" + parsedBoldId)
                .UseSqlOrderBy("bold_id")
                .AddField("name", VertecFieldType.String)
                .Execute();

            if (vertecResults.Results.Count == 0)
            {
                return userBoldId;
            }

            return vertecResults.Results[0]["name"];
        }

        /// <summary>
        /// Sets aktiv to false on every given id, treating each as an Adresseintrag, and sends them
        /// all in one update. With an empty list, Execute is still called with no objects.
        /// </summary>
        public void InactivateBouncedObjects(List<long> vertecIds)
        {
            var vcu = _connector.Update().AddField("aktiv", VertecFieldType.Boolean);
            foreach(var vertecId in vertecIds)
            {
                var bounceObject = new VertecObject(_connector, "Adresseintrag", vertecId);
                bounceObject.AddValue("aktiv", false);
                vcu.AddObject(bounceObject);

                // The log line is written as each object is queued, before the single Execute. If
                // the update later fails, the inactivations are already logged.
                _loggingService.Log(LogSeverity.Information, $"Bounce-Objekt mit der Id '{vertecId}' inaktiviert.");
            }
            vcu.Execute();
        }

        /// <summary>
        /// Reads three global string properties into DocumentStoreCredentials: the application id,
        /// the secret and the library URL. Each lookup is a separate query. If any property is
        /// missing, the method stops with a MailMonkeyException and the remaining lookups are not
        /// run.
        /// </summary>
        public DocumentStoreCredentials GetSharePointOnlinecredentials()
        {
            DocumentStoreCredentials credentials = new DocumentStoreCredentials();

            var vertecResultAppId = _connector.Query()
                .SetOcl("StringProperty.allInstances->select(propertyname='DmsSharePointApplicationId')->first")
                .AddField("propertyvalue", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();
            if (vertecResultAppId.Results.Count == 0)
            {
                throw new MailMonkeyException("Vertec-Property 'DmsSharePointApplicationId' not found.");
            }
            // Only the first matching property is used.
            credentials.ApplicationId = vertecResultAppId.Results[0]["propertyvalue"];

            var vertecResultPw = _connector.Query()
                .SetOcl("StringProperty.allInstances->select(propertyname='DmsSharePointApplicationSecret')->first")
                .AddField("propertyvalue", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();
            if(vertecResultPw.Results.Count == 0)
            {
                throw new MailMonkeyException("Vertec-Property 'DmsSharePointApplicationSecret' not found.");
            }
            credentials.ApplicationSecret = vertecResultPw.Results[0]["propertyvalue"];

            var vertecResultUrl = _connector.Query()
                .SetOcl("StringProperty.allInstances->select(propertyname='DmsSharePointLibraryUrl')->first")
                .AddField("propertyvalue", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();
            if (vertecResultUrl.Results.Count == 0)
            {
                throw new MailMonkeyException("Vertec-Property 'DmsSharePointLibraryUrl' not found.");
            }
            credentials.DocumentLibraryUrl = vertecResultUrl.Results[0]["propertyvalue"];

            return credentials;
        }

        /// <summary>
        /// Has the same structure as the method above but reads different properties. The user name
        /// goes into ApplicationId, the password into ApplicationSecret and the URL into
        /// DocumentLibraryUrl. A missing property throws a MailMonkeyException that names it.
        /// </summary>
        public DocumentStoreCredentials GetAnzenCredentials()
        {
            DocumentStoreCredentials credentials = new DocumentStoreCredentials();

            var vertecResultAppId = _connector.Query()
                .SetOcl("StringProperty.allInstances->select(propertyname='AnzenGlobalUsername')->first")
                .AddField("propertyvalue", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();
            if (vertecResultAppId.Results.Count == 0)
            {
                throw new MailMonkeyException("Vertec-Property 'AnzenGlobalUsername' not found.");
            }
            credentials.ApplicationId = vertecResultAppId.Results[0]["propertyvalue"];

            var vertecResultPw = _connector.Query()
                .SetOcl("StringProperty.allInstances->select(propertyname='AnzenGlobalPassword')->first")
                .AddField("propertyvalue", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();
            if (vertecResultPw.Results.Count == 0)
            {
                throw new MailMonkeyException("Vertec-Property 'AnzenGlobalPassword' not found.");
            }
            credentials.ApplicationSecret = vertecResultPw.Results[0]["propertyvalue"];

            var vertecResultUrl = _connector.Query()
                .SetOcl("StringProperty.allInstances->select(propertyname='AnzenUrl')->first")
                .AddField("propertyvalue", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();
            if (vertecResultUrl.Results.Count == 0)
            {
                throw new MailMonkeyException("Vertec-Property 'AnzenUrl' not found.");
            }
            credentials.DocumentLibraryUrl = vertecResultUrl.Results[0]["propertyvalue"];

            return credentials;
        }
    }
}
