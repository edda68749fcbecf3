using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Runtime.Caching;
using System.Text;
using talriVel.VertecXmlConnector.SoapElements;
using YAXLib;

namespace talriVel.VertecXmlConnector
{
	public class Connector
	{
		private string _authUsername;
		private string _authPassword;
		private string _vertecXmlServerAuthUrl;
		private string _vertecXmlServerUrl;
		internal bool _isAuthenticated;
		private string _authenticationToken;
		private bool _useBearerTokenHeader;
		private VertecVersion _vertecVersion;
		private bool _convertRequestEncodingBeforeSendingToVertec;
		private bool _convertResponseToUnicode;
		private int _useVertecEncoding;
		private long _newSessionEveryUpserts = 0;
		internal long _newSessionLoadedObjectsAbove = 0;
		private long _currentCountOfUpserts;
		internal int _timeoutInSecs = 120;
		internal IConnectorLogger _logger;
		internal ConnectorLogLevel _connectorLogLevel;
		private int _sessionTag = 1;
		private MemoryCache _memoryCache;
		private bool _authenticationTokenCacheIsEnabled;
		private HashSet<long> _loadedVertecObjects = new HashSet<long>();
		private CultureInfo _xmlServerCultureInfo = CultureInfo.GetCultureInfo("de-DE");
		private readonly object _authenticateLock = new object();
		// Hosts of the Vertec servers whose certificates are accepted without checks.
		private static readonly ConcurrentDictionary<string, bool> _unsafeSslCertificateHosts = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

		// Minimum retries is 1, as one retry equals one attempt.
		private int _maxRetries = 10;

		// Time to wait between retries.
		private int _retryDelayInMs = 1000;

		public Connector(VertecVersion version)
		{
			_vertecVersion = version;
			_convertResponseToUnicode = false;
			_convertRequestEncodingBeforeSendingToVertec = true;
			_useVertecEncoding = 28591;

			if (_vertecVersion == VertecVersion.Unicode)
			{
				// Vertec APIs from version 7.2.1.0 (which is our minimum requirement) are all Unicode and we have to use
				// Unicode encoding
				_convertResponseToUnicode = false;
				_convertRequestEncodingBeforeSendingToVertec = false;
			}

			_timeoutInSecs = 120;
			_newSessionEveryUpserts = 100000;
			_logger = new NoneLogger();
			_connectorLogLevel = ConnectorLogLevel.Warning;
			if (_memoryCache == null) CreateAuthenticationTokenCache();
			EnableAuthenticationTokenCache();
		}

		public VertecVersion GetVertecVersion()
		{
			return _vertecVersion;
		}

		internal void CreateAuthenticationTokenCache()
		{
			_memoryCache = new MemoryCache("XmlConnector");
		}

		public Connector DisableAuthenticationTokenCache()
		{
			_authenticationTokenCacheIsEnabled = false;
			return this;
		}

		public Connector EnableAuthenticationTokenCache()
		{
			_authenticationTokenCacheIsEnabled = true;
			return this;
		}

		private void ClearAuthenticationTokenCache()
		{
			if (_memoryCache != null)
			{
				var oldMemoryCache = _memoryCache;
				CreateAuthenticationTokenCache();
				oldMemoryCache.Dispose();
			}
		}

		public Connector UseLogger(IConnectorLogger logger)
		{
			_logger = logger;
			return this;
		}

		public Connector SetMaxRetries(int maxRetries)
		{
			_maxRetries = maxRetries;
			return this;
		}

		public Connector SetRetryDelayInMs(int retryDelayInMs)
		{
			_retryDelayInMs = retryDelayInMs;
			return this;
		}
		public int GetRetryDelayInMs()
		{
			return _retryDelayInMs;
		}

		public int GetMaxRetries()
		{
			return _maxRetries;
		}

		public Connector SetLoggerLogLevel(ConnectorLogLevel loglevel)
		{
			_connectorLogLevel = loglevel;
			return this;
		}

		public Connector CreateNewSessionEveryUpserts(long upserts)
		{
			_newSessionEveryUpserts = upserts;
			return this;
		}

		public Connector CreateNewSessionOnMoreThanLoadedObjects(long loadedObjects)
		{
			_newSessionLoadedObjectsAbove = loadedObjects;
			return this;
		}

		internal void AddToUpsertCount(long upserts)
		{
			_currentCountOfUpserts += upserts;
			if ((_currentCountOfUpserts > _newSessionEveryUpserts) && _newSessionEveryUpserts != 0)
			{
				_currentCountOfUpserts -= _newSessionEveryUpserts;
				if (!UseBearerTokenHeader())
				{
					// ReCreate AuthenticationTokenCache to force a new login.
					ClearAuthenticationTokenCache();
					_isAuthenticated = false;
				}
				else
				{
					_sessionTag++;
				}
			}
		}

		internal void AddToLoadedObjectsCount(IEnumerable<VertecObject> objects)
		{
			foreach (VertecObject o in objects)
			{
				if (!_loadedVertecObjects.Contains(o.ObjectId.Value))
				{
					_loadedVertecObjects.Add(o.ObjectId.Value);
				}
			}

			if ((_newSessionLoadedObjectsAbove != 0) && (_loadedVertecObjects.Count > _newSessionLoadedObjectsAbove))
			{
				_loadedVertecObjects = new HashSet<long>();
				if (!_useBearerTokenHeader)
				{
					// ReCreate AuthenticationTokenCache to force a new login.
					ClearAuthenticationTokenCache();
					_isAuthenticated = false;
				}
				else
				{
					_sessionTag++;
				}
			}
		}

		public Connector SetTimeOutInSecs(int timeOutInSecs)
		{
			_timeoutInSecs = timeOutInSecs;
			return this;
		}

		public Connector SetXmlServerCultureInfo(CultureInfo cultureInfo)
		{
			_xmlServerCultureInfo = cultureInfo;
			return this;
		}

		/// <summary>
		/// The CultureInfo configured on the server conversion number and datestrings in responses.
		/// </summary>
		public CultureInfo XmlServerCultureInfo => _xmlServerCultureInfo;

		public Connector UseVertecEncoding(int encoding)
		{
			_useVertecEncoding = encoding;
			return this;
		}

		/// <summary>
		/// Is Set to <c>true</c> if the XmlRequest needs to be encoded in ISO8859, since the receiver is a Vertec
		/// server prior to version 7.2.1 which expects ISO8859 request encodings.
		/// </summary>
		internal bool ShouldConvertRequestToIso8859 => _convertRequestEncodingBeforeSendingToVertec;

		/// <summary>
		/// Will force the XmlRequest to be encoded to ISO8859 since the receiver is a Vertec server prior to version 7.2.1
		/// otherwise we would encode to UTF-8 and in Vertec requests have always been encoded in ISO8859.
		/// </summary>
		public Connector ConvertRequestEncodingBeforeSendingToVertec(bool yes = true)
		{
			_convertRequestEncodingBeforeSendingToVertec = yes;
			return this;
		}

		internal int GetVertecEncoding()
		{
			return _useVertecEncoding;
		}

		/// <summary>
		/// Will force the Response to Unicode since Vertec Servers used to respond in ISO8859 for xml requests pre 7.x
		/// </summary>
		public Connector ConvertResponseToUnicode(bool yes = true)
		{
			_convertResponseToUnicode = yes;
			return this;
		}

		public Connector UseVertecXmlServerAuthUrl(string url)
		{
			_vertecXmlServerAuthUrl = url;
			return this;
		}

		internal string GetAuthToken()
		{
			return _authenticationToken;
		}

		internal bool UseBearerTokenHeader()
		{
			return _useBearerTokenHeader;
		}

		internal int GetSessionTag()
		{
			return _sessionTag;
		}

		internal string GetVertecXmlServerUrl()
		{
			return _vertecXmlServerUrl;
		}

		internal string GetVertecXmlServerAuthUrl()
		{
			return _vertecXmlServerAuthUrl;
		}

		public Connector UseVertecXmlServerUrl(string url)
		{
			_vertecXmlServerUrl = url;
			return this;
		}

		/// <summary>
		/// Tells the Connector to use this specific Sessiontag (only for API-Token based connections).
		/// </summary>
		/// <param name="sessionTag"></param>
		/// <returns></returns>
		public Connector UseSessionTag(int sessionTag)
		{
			_sessionTag = sessionTag;
			return this;
		}

		public void Authenticate()
		{
			// Do not use authentication with API tokens but pass it through in each request.
			if (_useBearerTokenHeader)
			{
				return;
			}

			lock (_authenticateLock)
			{
				var cachekeyAuthToken = _authUsername + "/" + _authPassword;
				if (String.IsNullOrEmpty(_authUsername))
					throw new VertecXmlConnectorException("Username is missing");

				try
				{
					if (_authenticationTokenCacheIsEnabled && _memoryCache.Contains(cachekeyAuthToken))
					{
						var possibleAuthenticationToken = (string)_memoryCache.Get(cachekeyAuthToken);
						_authenticationToken = possibleAuthenticationToken;
						_isAuthenticated = true;
						_loadedVertecObjects = new HashSet<long>();
						return;
					}

					// We need a new authentication..
					var client = new WebClient();
					var data = new NameValueCollection
					{
						{"vertec_username", _authUsername },
						{"password", _authPassword }
					};
					var response = client.UploadValues(new Uri(_vertecXmlServerAuthUrl), "POST", data);
					var authenticationToken = Encoding.UTF8.GetString(response);
					_authenticationToken = authenticationToken;
					_isAuthenticated = true;
					_loadedVertecObjects = new HashSet<long>();

					// Cache the successfull token
					if (!_memoryCache.Contains(cachekeyAuthToken))
					{
						CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
						cacheItemPolicy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(23d);
						_memoryCache.Add(cachekeyAuthToken, _authenticationToken, cacheItemPolicy);
					}
				}
				catch (WebException webEx)
				{
					if (webEx.Message.Contains("401"))
						throw new VertecXmlConnectorException("Invalid Credentials for logging in in Vertec.");
					throw new VertecXmlConnectorException("Unknown exception while authenticating to Vertec.", webEx);
				}
			}
		}

		public Connector AuthenticateWith(string username, string password)
		{
			_authUsername = username;
			_authPassword = password;
			return this;
		}

		public Connector UseApiToken(string apitoken)
		{
			_authenticationToken = apitoken;
			_isAuthenticated = true;
			_useBearerTokenHeader = true;
			return this;
		}

		public VertecQuery Query()
		{
			return new VertecQuery(this);
		}

		public VertecQuery Query(string ocl)
		{
			return new VertecQuery(this, ocl);
		}

		public VertecRawCommand RawCommand(string command)
		{
			return new VertecRawCommand(this, command);
		}

		public VertecCreateOrUpdate Create()
		{
			return new VertecCreateOrUpdate(this);
		}

		public VertecBulkCreate BulkCreate(int commitEveryXObjects)
		{
			return new VertecBulkCreate(this, commitEveryXObjects);
		}

		public VertecBulkUpdate BulkUpdate(int commitEveryXObjects)
		{
			return new VertecBulkUpdate(this, commitEveryXObjects);
		}

		public VertecCreateOrUpdate Update()
		{
			return new VertecCreateOrUpdate(this, true);
		}
		public VertecDelete Delete()
		{
			return new VertecDelete(this);
		}

		/// <summary>
		/// Accepts and trusts all server certificates of this connector's Vertec server hosts, since Vertec servers use self-signed certificates only.
		/// Requests to other hosts keep the normal certificate check.
		/// </summary>
		/// <returns>Connector</returns>
		public Connector AcceptUnsafeSslCertificate()
		{
			foreach (var url in new[] { _vertecXmlServerUrl, _vertecXmlServerAuthUrl })
			{
				if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
					_unsafeSslCertificateHosts[uri.Host] = true;
			}
			ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None || sender is WebRequest request && _unsafeSslCertificateHosts.ContainsKey(request.RequestUri.Host); };
			return this;
		}

		internal bool GetSettingConvertResponseToUnicode()
		{
			return _convertResponseToUnicode;
		}
	}
}
