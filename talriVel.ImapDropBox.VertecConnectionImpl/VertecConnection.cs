/*
 * Reads contacts, absences and activities from a Vertec server through the XML connector, and
 * reads activity content through the REST API with the injected HttpClient. Each connector-based
 * read builds a fresh connector from the stored configuration with GetVertecConnector, then turns
 * a folder id into an ascending list of object ids with GetVertecObjectsFromFolder. The objects
 * are then queried in batches of pageSize ids through a BOLD_ID IN clause. GetContacts returns one
 * page per call, while GetAbsences and GetActivities loop until every batch is read. The
 * configuration is read again for every connector, so a stored change applies from the next call
 * on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using talriVel.ImapDropBox.Shared;
using Newtonsoft.Json;
using talriVel.VertecXmlConnector;
using talriVel.MailConnector.SharedDTOs;
using System.Net.Http;
using System.Net.Http.Headers;

namespace talriVel.ImapDropBox.VertecConnectionImpl
{
	public class VertecConnection : IVertecConnection
	{
		IDataStore _dataStore;
		ILoggingService _loggingService;

		/// <summary>
		/// Serves both as the number of ids per IN clause and as the contact page size; GetContacts
		/// fetches one id more than this to learn whether another page follows.
		/// </summary>
		const int pageSize = 1000;
		/// <summary>
		/// Supplied by the caller and used only by GetActivityContent; this class never disposes
		/// it.
		/// </summary>
		private readonly HttpClient _httpClient;

		public VertecConnection(IDataStore dataStore, ILoggingService loggingService, HttpClient httpClient)
		{
			_dataStore = dataStore;
			_loggingService = loggingService;
			_httpClient = httpClient;
		}

		/// <summary>
		/// Calls RetrieveConfiguration on every invocation, so each connector reflects the current
		/// stored URLs, encoding, certificate, culture and timeout settings. No logger is attached
		/// here; GetContacts adds one itself.
		/// </summary>
		private Connector GetVertecConnector(string username, string password, bool useApiToken)
		{
			var configData = _dataStore.RetrieveConfiguration();
			Connector connector = null;

			if (configData.VertecIsUnicode)
            {
				connector = new Connector(VertecVersion.Unicode)
					.UseVertecXmlServerUrl(configData.UrlXmlServer)
					.UseVertecXmlServerAuthUrl(configData.UrlXmlAuthServer);
			}
			else // Vertec version 6.20 or earlier
			{
				// Older servers need the request encoding converted before sending, which the
				// Unicode branch leaves out.
				connector = new Connector(VertecVersion.NonUnicode)
					.ConvertRequestEncodingBeforeSendingToVertec(true)
					.UseVertecXmlServerUrl(configData.UrlXmlServer)
					.UseVertecXmlServerAuthUrl(configData.UrlXmlAuthServer);
			}

			// With an API token the password parameter carries the token and the username is not
			// passed to the connector.
			if (!useApiToken)
			{
				connector = connector.AuthenticateWith(username, password);
			}
			else
			{
				connector = connector.UseApiToken(password);
			}

			if (configData.IgnoreXmlServerCertificate)
			{
				connector = connector.AcceptUnsafeSslCertificate();
			}

			// 40*1000 sets the threshold to 40000 loaded objects.
			connector.CreateNewSessionOnMoreThanLoadedObjects(40*1000);

			if (!string.IsNullOrEmpty(configData.VertecCulture))
			{
				connector.SetXmlServerCultureInfo(new CultureInfo(configData.VertecCulture));
			}

			// A stored timeout wins; otherwise 10 * 60 gives 600 seconds.
			if (configData.VertecTimeoutSecs.HasValue)
			{
				connector.SetTimeOutInSecs(configData.VertecTimeoutSecs.Value);
			}
			else
			{
				connector.SetTimeOutInSecs(10 * 60); // default 600 seconds if none was set
			}

			return connector;
		}
		
		/// <summary>
		/// pageNo is 1-based. lastElementIdLastPage is the id of the last contact on the previous
		/// page and must have a value whenever pageNo is above 1, because it is read with .Value.
		/// </summary>
		public ContactResultPage GetContacts(
			string username, string password, bool useApiToken, 
			long folderId, List<AdditionalExpressionDto> additionalExpressionDtos,
			int? pageNo, long? lastElementIdLastPage)
		{
			var connector = GetVertecConnector(username, password, useApiToken);
			connector.UseLogger(new VertecConnectionLogger(_loggingService));
			var res = new ContactResultPage { hasMorePages = false, Contacts = new List<Contact>() };

			var ids = GetVertecObjectsFromFolder(connector, folderId);
			// A missing page number means the first page.
			if (pageNo == null)
            {
				pageNo = 1;
            }
			if (ids.Any())
			{
				// Checks that the folder content has not shifted since the previous page. Example:
				// pageNo 3 gives offset (2*1000)-1 = 1999, the index of the last id on page 2. If
				// that id differs from lastElementIdLastPage, or the list is too short and
				// FirstOrDefault yields 0, the read restarts at page 1 and restarted is set.
				if (pageNo > 1)
                {
					int offset = ((pageNo.Value - 1) * pageSize) - 1;
					var lastId = ids.Skip(offset).Take(1).FirstOrDefault();
					if (lastId != lastElementIdLastPage.Value)
                    {
						pageNo = 1;
						res.restarted = true;
					}
                }

				var pageStart = (pageNo.Value - 1) * pageSize;
				// Example: page 2 starts at index 1000 and takes up to 1001 ids. The extra id
				// serves only to detect that a further page exists.
				var idsFirstPlusOne = ids.Skip(pageStart).Take(pageSize + 1).ToList();
				if (idsFirstPlusOne.Any())
				{
					StringBuilder boldIdInClause = GetBoldIdInClause(idsFirstPlusOne);

					//Adresseintrag
					VertecQuery query = connector.Query()
						.SetOcl("Adresseintrag")
						.UseSqlWhere(boldIdInClause.ToString())
						.UseSqlOrderBy("bold_id")
						.AcceptAllVertecTypesInResult()
						.AddExpression("name_oc", VertecFieldType.String,
							"if oclIsTypeOf(Person) then name else if oclIsTypeOf(Kontakt) then if oclAsType(Kontakt).person.notnull then oclAsType(Kontakt).person.name else oclAsType(Kontakt).name endif else name endif endif")
						.AddExpression("vorname_oc", VertecFieldType.String,
							"if oclIsTypeOf(Person) then oclAsType(Person).vorname else if oclIsTypeOf(Kontakt) then if oclAsType(Kontakt).person.notnull then oclAsType(Kontakt).person.vorname else oclAsType(Kontakt).vorname endif else '' endif endif")
						.AddExpression("firmenname", VertecFieldType.String,
							"if oclIsKindOf(Kontakt) then oclAsType(Kontakt).firma.asstring else '' endif")
						.AddExpression("Emailadresse", VertecFieldType.String, "defaultEmail.zieladresse")
						.AddExpression("Telefon", VertecFieldType.String, "defaultTelefon.zieladresse")
						.AddExpression("Mobil", VertecFieldType.String, "defaultMobile.zieladresse")
						.AddExpression("Fax", VertecFieldType.String, "defaultFax.zieladresse")
						.AddExpression("Homepage", VertecFieldType.String, "defaultHomepage.zieladresse")
						.AddExpression("Anschrift", VertecFieldType.String, "defaultAdresse.adressText")
						.AddExpression("Street", VertecFieldType.String, "defaultAdresse.adresse.adresse")
						.AddExpression("ZipCode", VertecFieldType.String, "defaultAdresse.adresse.plz")
						.AddExpression("City", VertecFieldType.String, "defaultAdresse.adresse.ort")
						.AddExpression("State", VertecFieldType.String, "defaultAdresse.adresse.kanton")
						.AddExpression("Country", VertecFieldType.String, "defaultAdresse.adresse.land")
						.AddExpression("isMale", VertecFieldType.Boolean, "isMale")
						.AddExpression("Geburtsdatum", VertecFieldType.DateTime, "geburtsdatum")
						.AddExpression("Stellung", VertecFieldType.String, "stellung");


					// Extra expressions are named expression_1 to expression_n in list order and
					// are read back under the same names below. As a result, AdditionalExpressions
					// position k matches DTO k.
					var i = 1;
					foreach (var additionalExpressionDto in additionalExpressionDtos)
					{
						query.AddExpression($"expression_{i}", VertecFieldType.String, additionalExpressionDto.Expression);
						i++;
					}

					var result = query.Execute();

					var j = 0;
					// j counts results in bold_id order, which matches the ascending id list. The
					// result beyond pageSize is not returned; it only sets hasMorePages, so this
					// flag depends on the extra id producing a result.
					foreach (VertecObject o in result.Results)
					{
						j++;
						var c = new Contact
						{
							Address = o["Anschrift"],
							CompanyName = o["firmenname"],
							EmailAddress = o["Emailadresse"],
							FaxNo = o["Fax"],
							FirstName = o["vorname_oc"],
							Homepage = o["Homepage"],
							Id = o.ObjectId.Value,
							isMale = o["isMale"],
							MobileNo = o["Mobil"],
							Name = o["name_oc"],
							PhoneNo = o["Telefon"],
							Position = o["Stellung"],
							Birthday = o["Geburtsdatum"],

							Street = o["Street"],
							City = o["City"],
							ZipCode = o["ZipCode"],
							State = o["State"],
							Country = o["Country"]
						};

						i = 1;
						c.AdditionalExpressions = new List<string>();
						foreach (var additionalExpressionDto in additionalExpressionDtos)
						{
							c.AdditionalExpressions.Add(o[$"expression_{i}"]);
							i++;
						}

						if (j <= pageSize)
						{
							res.Contacts.Add(c);
						}
						else
						{
							res.hasMorePages = true;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Resolves a folder id by trying four cases in order: an expression folder of type
		/// sqlordner, any other expression folder, a normal Ordner with entries, and an empty
		/// Ordner. Any other id throws GeneralVertecException. Ids come back sorted ascending,
		/// which the paging check in GetContacts relies on.
		/// </summary>
		List<long> GetVertecObjectsFromFolder(Connector connector, long folderId)
		{
			var folderQuery = connector.Query()
				.SetOcl($"ExpressionOrdner.allInstances->select(boldid={folderId})->first")
				.AddField("expression", VertecFieldType.String)
				.AddField("classname", VertecFieldType.String)
				.AddField("searchConfiguration", VertecFieldType.String)
				.AcceptAllVertecTypesInResult()
				.Execute();

			// For an SQL folder the stored search configuration is JSON. Its first search
			// definition's Template becomes the SQL where clause, and classname becomes the OCL
			// entity queried.
			if (folderQuery.Results.Any(x => x.VertecType == "sqlordner"))
            {
				//SQL Folder
				VertecObject folder = folderQuery.Results.First(x => x.VertecType == "sqlordner");
				// Declared dynamic so the indexer value can be passed straight to
				// DeserializeObject as a string; a null or non-JSON value fails here.
				dynamic searchConfiguration = folder["searchConfiguration"];
				string entity = (string)folder["classname"];
				VertecSearchConfiguration vertecSearchConfiguration =
					JsonConvert.DeserializeObject<VertecSearchConfiguration>(searchConfiguration);
				string sqlWhere = vertecSearchConfiguration.SearchDefinitions.First().Template;
				sqlWhere = ReplaceHtmlSpecialChars(sqlWhere);

				//get objIds from sql folder
				return connector.Query()
					.UseSqlWhere(sqlWhere)
					.SetOcl(entity)
					.AcceptAllVertecTypesInResult()
					.Execute().Results.OrderBy(x => x.ObjectId).Select(x => x.ObjectId.Value).ToList();
			}
			else if (folderQuery.Results.Count > 0)
            {
				// ExpressionOrdner
				var expression = (string)folderQuery.Results[0]["expression"];
				expression = ReplaceHtmlSpecialChars(expression);

				return connector.Query()
					.SetOcl(expression)
					.AcceptAllVertecTypesInResult()
					.Execute().Results.OrderBy(x => x.ObjectId).Select(x => x.ObjectId.Value).ToList();
			}

			// A normal folder lists its objects through eintraege.
			var normalFolder =  connector.Query()
					.SetOcl($"Ordner.allInstances->select(boldid={folderId})->first.eintraege")
					.AcceptAllVertecTypesInResult()
					.Execute();
			if (normalFolder.Results.Count > 0)
			{
				return normalFolder.Results.OrderBy(x => x.ObjectId).Select(x => x.ObjectId.Value).ToList();
			}

			// a folder without entries
			if (connector.Query()
					.SetOcl($"Ordner.allInstances->select(boldid={folderId})")
					.AcceptAllVertecTypesInResult()
					.Execute().Results.Count > 0)
			{
				// An existing folder with no entries gives an empty list, which callers treat as
				// no results instead of an error.
				return new List<long>();
			}

			throw new GeneralVertecException("Unknown folder type supplied.");
		}

		private string ReplaceHtmlSpecialChars(string input)
		{
			return input;
		}

		/// <summary>
		/// Login counts as successful only if the first TimSession query runs and returns at least
		/// one result, since Results[0] throws on an empty result. Every exception is logged and
		/// turned into false.
		/// </summary>
		public bool TestLogin(string username, string password, bool useApiToken)
		{
			try
			{
				var l = GetVertecConnector(username, password, useApiToken)
					.Query()
					.SetOcl("TimSession.allInstances->first")
					.AddField("licUsercount", VertecFieldType.Integer)
					.AddExpression("objid", VertecFieldType.Integer, "boldid")
					.AcceptAllVertecTypesInResult()
					.Execute().Results[0]["licUsercount"];
				return true;
			}
			catch(Exception e)
            {
				_loggingService.Log(LogSeverity.Error, $"TestLogin: could not login into Vertec, because of Exception: {e}.");
				return false;
			}
		}

		/// <summary>
		/// Reads every absence in the folder, one query per batch of pageSize ids. Example: 2500
		/// ids give batches of 1000, 1000 and 500, and the loop ends when the remaining list is
		/// empty.
		/// </summary>
		public List<Absence> GetAbsences(string username, string password, bool useApiToken, long folderId, List<AdditionalExpressionDto> additionalExpressionDtos)
		{
			var connector = GetVertecConnector(username, password, useApiToken);

			//get id from folder
			var ids = GetVertecObjectsFromFolder(connector, folderId);

			var result = new List<Absence>();
			if (ids.Any())
			{
				while (ids.Count > 0)
				{
					//Paging
					var idsPage = ids.Take(pageSize).ToList();
					ids = ids.Skip(pageSize).ToList();

					StringBuilder boldIdInClause = GetBoldIdInClause(idsPage);

					//Absence
					VertecQuery query = connector.Query()
						.SetOcl("Abwesenheit")
						.UseSqlWhere(boldIdInClause.ToString())
						.UseSqlOrderBy("bold_id")
						.AcceptAllVertecTypesInResult()
						.AddExpression("Aktiv", VertecFieldType.Boolean, "aktiv")
						.AddExpression("Beschreibung", VertecFieldType.String, "beschreibung")
						.AddExpression("BisDatum", VertecFieldType.DateTime, "bisDatum")
						.AddExpression("Datum", VertecFieldType.DateTime, "datum")
						.AddExpression("MinutenAbwesend", VertecFieldType.String, "minutenabwesend")
						.AddExpression("TypExpr", VertecFieldType.String, "typ.asstring");

					var i = 1;
					foreach (var additionalExpressionDto in additionalExpressionDtos)
					{
						query.AddExpression($"expression_{i}", VertecFieldType.String, additionalExpressionDto.Expression);
						i++;
					}

					var queryResult = query.Execute();

					foreach (VertecObject o in queryResult.Results)
					{
						var absence = new Absence
						{
							Id = o.ObjectId.Value,
							Aktiv = o["Aktiv"],
							Beschreibung = o["Beschreibung"],
							BisDatum = o["BisDatum"],
							Datum = o["Datum"]
						};

						// The minutes are fetched as text and parsed here. Empty text gives null,
						// and text that is not an integer leaves MinutenAbwesend unassigned.
						var minutenAbwesend = o["MinutenAbwesend"];
						if (string.IsNullOrEmpty(minutenAbwesend))
						{
							absence.MinutenAbwesend = null;
						}
						else if (int.TryParse(minutenAbwesend, out int minuten))
						{
							absence.MinutenAbwesend = minuten;
						}
						absence.Typ = o["TypExpr"];

						i = 1;
						absence.AdditionalExpressions = new List<string>();
						foreach (var additionalExpressionDto in additionalExpressionDtos)
						{
							absence.AdditionalExpressions.Add(o[$"expression_{i}"]);
							i++;
						}

						result.Add(absence);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Uses the same batching as GetAbsences, but queries Aktivitaet objects.
		/// </summary>
		public List<Activity> GetActivities(string username, string password, bool useApiToken, long folderId, List<AdditionalExpressionDto> additionalExpressionDtos)
		{
			var connector = GetVertecConnector(username, password, useApiToken);

			//get id from folder
			var ids = GetVertecObjectsFromFolder(connector, folderId);

			var result = new List<Activity>();
			if (ids.Any())
			{
				while (ids.Count > 0)
				{
					//Paging
					List<long> idsPage = ids.Take(pageSize).ToList();
					ids = ids.Skip(pageSize).ToList();

					StringBuilder boldIdInClause = GetBoldIdInClause(idsPage);

					//Activity
					VertecQuery query = connector.Query()
						.SetOcl("Aktivitaet")
						.UseSqlWhere(boldIdInClause.ToString())
						.UseSqlOrderBy("bold_id")
						.AcceptAllVertecTypesInResult()
						.AddExpression("Datum", VertecFieldType.DateTime, "datum")
						.AddExpression("Erledigt", VertecFieldType.Boolean, "erledigt")
						.AddExpression("ErledigtDatum", VertecFieldType.DateTime, "erledigtDatum")
						.AddExpression("Pendent", VertecFieldType.Boolean, "pendent")
						.AddExpression("Termin", VertecFieldType.DateTime, "termin")
						.AddExpression("Titel", VertecFieldType.String, "titel")
						.AddExpression("Text", VertecFieldType.String, "text")
						.AddExpression("KalenderVon", VertecFieldType.String, "if kalendervon.notnull then kalendervon.formatdatetime('yyyy-mm-dd') + 'T' + kalendervon.formatdatetime('hh:nn:ss') else '' endif")
						.AddExpression("KalenderDauer", VertecFieldType.String, "kalenderdauer");


					var i = 1;
					foreach (var additionalExpressionDto in additionalExpressionDtos)
					{
						query.AddExpression($"expression_{i}", VertecFieldType.String, additionalExpressionDto.Expression);
						i++;
					}

					var queryResult = query.Execute();

					foreach (VertecObject o in queryResult.Results)
					{
						// KalenderVon arrives as text built on the server in the form
						// yyyy-mm-ddThh:nn:ss, for example 2024-03-05T14:30:00. RoundtripKind
						// parses it without an offset, so the result has Kind Unspecified. Empty
						// text means no calendar start.
						var activity = new Activity
						{
							Datum = o["Datum"],
							Erledigt = o["Erledigt"],
							ErledigtDatum = o["ErledigtDatum"],
							Pendent = o["Pendent"],
							Termin = o["Termin"],
							Titel = o["Titel"],
							Id = o.ObjectId.Value,
							Text = o["Text"],
							KalenderVon = (!string.IsNullOrEmpty(o["KalenderVon"])) ? DateTime.Parse(o["KalenderVon"], null, DateTimeStyles.RoundtripKind) : (DateTime?)null
						};

						// Calendar duration follows the same pattern as the absence minutes: empty
						// gives null, and a non-integer leaves the field unassigned.
						var kalenderDauer = o["KalenderDauer"];
						if (string.IsNullOrEmpty(kalenderDauer))
						{
							activity.KalenderDauer = null;
						}
						else if (int.TryParse(kalenderDauer, out int dauer))
						{
							activity.KalenderDauer = dauer;
						}

						i = 1;
						activity.AdditionalExpressions = new List<string>();
						foreach (var additionalExpressionDto in additionalExpressionDtos)
						{
							activity.AdditionalExpressions.Add(o[$"expression_{i}"]);
							i++;
						}

						result.Add(activity);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Bypasses the XML connector and calls the REST endpoint for one activity directly. The
		/// two OCL expressions are URL-escaped and sent as result_ocl:exp0 and exp1. Their values
		/// are read back from the JSON fields of the same names.
		/// </summary>
		public (string fileName, string content) GetActivityContent(string username, string password, bool useApiToken, long activityId, string restApiUrl, string fileNameExpression, string fileContentExpression)
		{
			var query = $@"{restApiUrl}/objects/activity/{activityId}?result_ocl:exp0={Uri.EscapeDataString(fileNameExpression)}&result_ocl:exp1={Uri.EscapeDataString(fileContentExpression)}";
			var request = new HttpRequestMessage(HttpMethod.Get, query);
			// A token is sent as a Bearer header. Otherwise username:password is UTF-8 encoded and
			// Base64 encoded for Basic authentication.
			request.Headers.Authorization = useApiToken
				? new AuthenticationHeaderValue("Bearer", password)
				: new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
			// Blocks the calling thread until the response arrives.
			var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
			// Any non-success status throws HttpRequestException before the body is read.
			response.EnsureSuccessStatusCode();
			dynamic json = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
			// A body that deserializes to null, such as the JSON literal null, yields two empty
			// strings. A missing exp0 or exp1 field also becomes an empty string.
			if (json == null)
			{
				return (string.Empty, string.Empty);
			}
			var fileName = (string)(json.exp0 ?? string.Empty);
			var fileContent = (string)(json.exp1 ?? string.Empty);
			return (fileName, fileContent);
		}

		/// <summary>
		/// Builds the SQL filter from the ids in the given order. Example: 5, 7 and 9 give BOLD_ID
		/// IN (5,7,9). All callers here pass non-empty lists only.
		/// </summary>
		private static StringBuilder GetBoldIdInClause(List<long> objectIds)
		{
			var boldIdInClause = new StringBuilder("BOLD_ID IN (");
			var i = 0;
			foreach (long id in objectIds)
			{
				if (i > 0)
				{
					boldIdInClause = boldIdInClause.Append(",");
				}
				boldIdInClause = boldIdInClause.Append(id.ToString("#"));
				i++;
			}
			boldIdInClause = boldIdInClause.Append(")");
			return boldIdInClause;
		}
    }
}
