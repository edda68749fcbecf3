/*
 * Fetches activities, absences and contacts from a remote connector service over HTTP for one sync
 * job, and fills in one activity's attached document on request. Each fetch builds a JSON POST to
 * a path under the configured connector URL and takes the user name and password from
 * configuration or from a credential manager. It then writes the body, reads the reply,
 * deserializes it and throws when the reply reports failure. The extra expressions in the sync
 * config are sent in their configured order, so the values that come back line up by index with
 * that config. Activity content is fetched separately, decoded from a byte-literal string and
 * recorded in its expression slot as a SHA-1 hash.
 */
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.MailFolders.Item.Messages.Item.Attachments.CreateUploadSession;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Contact = talriVel.MailConnector.SharedDTOs.Contact;
using EmailMessage = Microsoft.Exchange.WebServices.Data.EmailMessage;
using talriVel.MailConnector.SharedDTOs;

using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;

using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Principal;
using System.Text;

namespace talriVel.VertecOfficeConnector.ExchangeSync
{
    /// <summary>
    /// Holds the logging service and configuration used by every fetch; no other state changes
    /// between calls, so each request is built from scratch.
    /// </summary>
    class OfficeConnectorConnector
    {
        private LoggingService _loggingService;
        private Dtos.Configuration _configuration;
        /// <summary>
        /// Applies only to the contacts page requests, in seconds; it is converted to milliseconds
        /// there, so 600 becomes 600000. The other fetches keep the request defaults.
        /// </summary>
        private int _httpTimeoutInSecs;

        public OfficeConnectorConnector(LoggingService loggingService, Configuration configuration)
        {
            _loggingService = loggingService;
            _configuration = configuration;
            _httpTimeoutInSecs = 600;
        }

        /// <summary>
        /// Returns the SHA-1 of the bytes as lower-case hex, two characters per byte, so the 20
        /// hash bytes give a 40-character string. Null input gives an empty string rather than
        /// throwing, and that is what a null decoded content turns into.
        /// </summary>
        private string GetSHA1Hash(byte[] input)
        {
            if (input == null)
                return String.Empty;

            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                byte[] hashBytes = sha1.ComputeHash(input);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

		

		/// <summary>
		/// Returns the activities of the configured source folder, or throws when the reply reports
		/// failure. The doNotSyncPast flag is not sent with the request; the filter runs locally
		/// after the fetch. Unlike the absences fetch, the flag comes from this parameter and not
		/// from the sync config.
		/// </summary>
		public List<MailConnector.SharedDTOs.Activity> FetchActivitiesFromVertec(SyncConfig syncConfig, bool doNotSyncPast = false)
		{
			// Only the requests to the VertecOfficeConnector accept its self-signed certificate, not the whole process.
			System.Net.Security.RemoteCertificateValidationCallback certificateValidationCallback = null;
			if (_configuration.VertecCredentials.AcceptSelfSignedCerts)
			{
				certificateValidationCallback = delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
				{
					// Accepts a certificate when there is no error, or when the only error lies in
					// the chain, which is how a self-signed server certificate shows up. Any other
					// error, alone or combined with a chain error, still fails the check.
					return errors == System.Net.Security.SslPolicyErrors.None || errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;
				};
			}

            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(_configuration.VertecCredentials.VertecOfficeConnectorUrl), "activities/getactivities"));
            // When self-signed certificates are not accepted, the callback stays null and the
            // default validation applies.
            request.ServerCertificateValidationCallback = certificateValidationCallback;

			request.ContentType = "application/json";
            request.Method = "POST";

            List<MailConnector.SharedDTOs.AdditionalExpressionDto> additionalExpressionDtos = new List<MailConnector.SharedDTOs.AdditionalExpressionDto>();
            if (syncConfig.AdditionalExpressions!=null)
            {
                foreach (var additionalExpression in syncConfig.AdditionalExpressions)
                {
                    string expression = String.Empty;
                    // Attachment name and data expressions are replaced by the expression '' but
                    // still take a slot. This keeps the returned values index-aligned with
                    // syncConfig.AdditionalExpressions, and FetchActivityContentFromVertec later
                    // writes the real values into those slots.
                    if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.AttachmentName || additionalExpression.ExchangeFieldTypeId == (int)OutlookField.AttachmentData)

                    {
                        expression = "''";
                    }
                    else
                        expression = additionalExpression.OclExpression;


                    additionalExpressionDtos.Add(
                       new MailConnector.SharedDTOs.AdditionalExpressionDto()
                       {
                           Expression = expression
                       });
                }
            }

            MailConnector.SharedDTOs.GetActivityFolderRequest parameters = new MailConnector.SharedDTOs.GetActivityFolderRequest()
            {
                Username = _configuration.VertecCredentials.Username,
                Password = _configuration.VertecCredentials.Password,
                ActivityFolderId = syncConfig.SourceVertecFolderBoldId,
                AdditionalExpressionDtos = additionalExpressionDtos
            };

            // Stored credentials replace the configured user name and password. The stored
            // password is passed through NetworkCredential so it can be read back as a plain
            // string for the JSON body.
            if (_configuration.VertecCredentials.RetrieveCredentialsFromCredentialManager)
            {
                CredentialManager credentialManager = new CredentialManager();
                SecureCredential secureCredential = credentialManager.RetrieveCredential("talriVel VertecOfficeConnector Vertec Credentials");
                parameters.Username = secureCredential.username;
                parameters.Password = new NetworkCredential(secureCredential.username, secureCredential.password).Password;
            }

            _loggingService.Log(LogSeverity.Information, "Fetching Vertec Activities from VertecOfficeConnector.");

			// The body must be written and its stream closed before GetResponse sends the request.
			// A non-success HTTP status makes GetResponse throw a WebException instead of
			// producing a reply with Successful set to false.
			using (var streamWriter = new StreamWriter(request.GetRequestStream()))
			{
				string json = JsonConvert.SerializeObject(parameters);

				streamWriter.Write(json);
			}

			var httpResponse = (HttpWebResponse)request.GetResponse();

			using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
			{
				string jsonString =  streamReader.ReadToEnd();
				MailConnector.SharedDTOs.GetActivityFolderResponse activityResult = JsonConvert.DeserializeObject<MailConnector.SharedDTOs.GetActivityFolderResponse>(jsonString);

				if (activityResult.Successful)
				{
					_loggingService.Log(LogSeverity.Information, $"Fetched {activityResult.Activities.Count} activities.");

					if (doNotSyncPast)
					{
						// Keeps an activity if its Datum is today or later, if it has no Termin,
						// or if its Termin is today or later. Example: Datum yesterday with no
						// Termin is kept; Datum yesterday with Termin tomorrow is kept; both
						// yesterday is dropped.
						var filteredList = (activityResult.Activities.Where(x => x.Datum>=DateTime.Today || !x.Termin.HasValue || x.Termin>=DateTime.Today)).ToList();

						_loggingService.Log(LogSeverity.Information, $"Ignoring past calender items from Vertec activities: filtered activity count: {filteredList.Count}");
						return filteredList;
					}
					else
						return activityResult.Activities;

                }
				else
					throw new Exception($"Fetch the activities from Vertec-Folder '{syncConfig.SourceVertecFolderBoldId}' ended with message: '{activityResult.ErrorMessage}'");
            }

        }

        /// <summary>
        /// Fills vtcActivity's attached document only when the sync config has both an
        /// attachment-name and an attachment-data expression; otherwise it returns without sending
        /// a request. On success, the document file name goes into the name slot, the raw bytes
        /// into Content, and their SHA-1 into the data slot. The slots are found by position in the
        /// config, so vtcActivity.AdditionalExpressions must be filled in the same order, as
        /// FetchActivitiesFromVertec does.
        /// </summary>
        public void FetchActivityContentFromVertec(MailConnector.SharedDTOs.Activity vtcActivity, SyncConfig syncConfig)
        {

            string FileNameExpression = String.Empty;
            int FileNameExpressionIndex = 0;
            string FileContentExpression = String.Empty; ;
            int FileContentExpressionIndex = 0;

            if (syncConfig.AdditionalExpressions != null)
            {
                // The position counts every entry, null ones included, so it matches the indexes
                // of the expression list. When several entries share a field type, the last one
                // wins.
                int index = 0;
                foreach (var addExpression in syncConfig.AdditionalExpressions)
                {
                    if (addExpression != null)
                    {
                        if (index > syncConfig.AdditionalExpressions.Count - 1)
                            throw new Exception("More Expressions supplied the configured.");

                        var conf = syncConfig.AdditionalExpressions[index];

                        if (conf.ExchangeFieldTypeId == (int)OutlookField.AttachmentName)
                        {
                            FileNameExpression = addExpression.OclExpression;
                            FileNameExpressionIndex = index;
                        }
                        else if (conf.ExchangeFieldTypeId == (int)OutlookField.AttachmentData)
                        {
                            FileContentExpression = addExpression.OclExpression;
                            FileContentExpressionIndex = index;
                        }
                    }
                    index++;
                }
            }
            // With only one of the two expressions configured, nothing is fetched and the activity
            // stays unchanged. The indexes default to 0, but they are used only after this point,
            // when both expressions were found.
            if (String.IsNullOrEmpty(FileNameExpression) || String.IsNullOrEmpty(FileContentExpression))
                return;

            System.Net.Security.RemoteCertificateValidationCallback certificateValidationCallback = null;
            if (_configuration.VertecCredentials.AcceptSelfSignedCerts)
            {
                certificateValidationCallback = delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                {
                    return errors == System.Net.Security.SslPolicyErrors.None || errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;
                };
            }

            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(_configuration.VertecCredentials.VertecOfficeConnectorUrl), "activities/getactivitycontent"));
            request.ServerCertificateValidationCallback = certificateValidationCallback;

            request.ContentType = "application/json";
            request.Method = "POST";

            MailConnector.SharedDTOs.GetActivityContentRequest parameters = new MailConnector.SharedDTOs.GetActivityContentRequest()
            {
                Username = _configuration.VertecCredentials.Username,
                Password = _configuration.VertecCredentials.Password,
                ActivityId = vtcActivity.Id,
                FileNameExpression = FileNameExpression,
                FileContentExpression = FileContentExpression,
                RestApiUrl = _configuration.SyncFromVertec.RestApiUrl
            };


            if (_configuration.VertecCredentials.RetrieveCredentialsFromCredentialManager)
            {
                CredentialManager credentialManager = new CredentialManager();
                SecureCredential secureCredential = credentialManager.RetrieveCredential("talriVel VertecOfficeConnector Vertec Credentials");
                parameters.Username = secureCredential.username;
                parameters.Password = new NetworkCredential(secureCredential.username, secureCredential.password).Password;
            }

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                string json = JsonConvert.SerializeObject(parameters);

                streamWriter.Write(json);
            }

            // Same contract as the activity fetch: any HTTP error status throws here before the
            // reply body is read.
            var httpResponse = (HttpWebResponse)request.GetResponse();

            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                string jsonString = streamReader.ReadToEnd();
                MailConnector.SharedDTOs.GetActivityContentResponse activityContentResponse = JsonConvert.DeserializeObject<MailConnector.SharedDTOs.GetActivityContentResponse>(jsonString);

                if (activityContentResponse.Successful)
                {
                    vtcActivity.AdditionalExpressions[FileNameExpressionIndex] = activityContentResponse.DocumentFileName;

                    // Content is set first because the hash on the next line is taken from it. A
                    // null Content string decodes to null and then hashes to an empty string.
                    vtcActivity.Content = DecodePythonBytesLiteral(activityContentResponse.Content);
                    vtcActivity.AdditionalExpressions[FileContentExpressionIndex] = GetSHA1Hash(vtcActivity.Content);

                }
                else
                    throw new Exception($"Fetching the Activity content from Vertec for Activity '{vtcActivity.Id}' ended with message: '{activityContentResponse.ErrorMessage}'");
            }

        }
        /// <summary>
        /// Turns a string in byte-literal form back into bytes. An optional b'…' wrapper is
        /// stripped and \xNN becomes the byte with hex value NN. The escapes \n, \r, \t, \\ and \'
        /// become their single bytes, and any other character is cast to a byte. Example:
        /// b'A\x41\n' strips to A\x41\n and yields 65, 65, 10. An escape letter not in the switch
        /// adds no byte but still skips both characters. Null input gives null.
        /// </summary>
        static byte[] DecodePythonBytesLiteral(string pythonLiteral)
        {
            if (pythonLiteral == null)
                return null;

            // Remove the leading "b'" and trailing "'" if present
            if (pythonLiteral.StartsWith("b'") && pythonLiteral.EndsWith("'"))
            {
                // Drops the two leading characters and the one trailing character, so b'abc'
                // becomes abc.
                pythonLiteral = pythonLiteral.Substring(2, pythonLiteral.Length - 3);
            }

            var bytes = new List<byte>();
            int i = 0;

            while (i < pythonLiteral.Length)
            {
                // Both hex digits must lie inside the string. Convert.ToByte with base 16 throws a
                // FormatException if they are not hex digits.
                if (i + 3 < pythonLiteral.Length && pythonLiteral[i] == '\\' && pythonLiteral[i + 1] == 'x')
                {
                    // Handle "\xNN" (hex escape)
                    bytes.Add(Convert.ToByte(pythonLiteral.Substring(i + 2, 2), 16));
                    i += 4;
                }
                else if (pythonLiteral[i] == '\\' && i + 1 < pythonLiteral.Length)
                {
                    // Handle other escape characters
                    switch (pythonLiteral[i + 1])
                    {
                        case 'n': bytes.Add(10); break; // '\n'
                        case 'r': bytes.Add(13); break; // '\r'
                        case 't': bytes.Add(9); break; // '\t'
                        case '\\': bytes.Add(92); break; // '\'
                        case '\'': bytes.Add(39); break; // '\''
                    }
                    i += 2;
                }
                else
                {
                    // Handle regular characters
                    bytes.Add((byte)pythonLiteral[i]);
                    i++;
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Returns the absences of the configured source folder, or throws on a failed reply.
        /// Unlike the activity fetch, every expression is sent unchanged, and the past filter reads
        /// syncConfig.DoNotSyncPast.
        /// </summary>
        public List<MailConnector.SharedDTOs.Absence> FetchAbsencesFromVertec(SyncConfig syncConfig)
        {
            System.Net.Security.RemoteCertificateValidationCallback certificateValidationCallback = null;
            if (_configuration.VertecCredentials.AcceptSelfSignedCerts)
            {
                certificateValidationCallback = delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                {
                    return errors == System.Net.Security.SslPolicyErrors.None || errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;
                };
            }

            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(_configuration.VertecCredentials.VertecOfficeConnectorUrl), "activities/getabsences"));
            request.ServerCertificateValidationCallback = certificateValidationCallback;

            request.ContentType = "application/json";
            request.Method = "POST";


            List<MailConnector.SharedDTOs.AdditionalExpressionDto> additionalExpressionDtos = new List<MailConnector.SharedDTOs.AdditionalExpressionDto>();
            if (syncConfig.AdditionalExpressions != null)
            {
                foreach (var additionalExpression in syncConfig.AdditionalExpressions)
                {
                    additionalExpressionDtos.Add(
                       new MailConnector.SharedDTOs.AdditionalExpressionDto()
                       {
                           Expression = additionalExpression.OclExpression
                       });
                }
            }

            MailConnector.SharedDTOs.GetAbsencesFolderRequest parameters = new MailConnector.SharedDTOs.GetAbsencesFolderRequest()
            { 
                Username = _configuration.VertecCredentials.Username,
                Password = _configuration.VertecCredentials.Password,
                AbsencesFolderId = syncConfig.SourceVertecFolderBoldId,
                AdditionalExpressionDtos = additionalExpressionDtos
            };

            if (_configuration.VertecCredentials.RetrieveCredentialsFromCredentialManager)
            {
                CredentialManager credentialManager = new CredentialManager();
                SecureCredential secureCredential = credentialManager.RetrieveCredential("talriVel VertecOfficeConnector Vertec Credentials");
                parameters.Username = secureCredential.username;
                parameters.Password = new NetworkCredential(secureCredential.username, secureCredential.password).Password;
            }
            _loggingService.Log(LogSeverity.Information, "Fetching Vertec Absences from VertecOfficeConnector.");

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                string json = JsonConvert.SerializeObject(parameters);

                streamWriter.Write(json);
            }

            var httpResponse = (HttpWebResponse)request.GetResponse();

            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                string jsonString = streamReader.ReadToEnd();
                MailConnector.SharedDTOs.GetAbsencesFolderResponse activityResult = JsonConvert.DeserializeObject<MailConnector.SharedDTOs.GetAbsencesFolderResponse>(jsonString);

                if (activityResult.Successful)
                {
                    _loggingService.Log(LogSeverity.Information, $"Fetched {activityResult.Absences.Count} absences.");

                    if (syncConfig.DoNotSyncPast)
                    {
                        int originalCount = activityResult.Absences.Count;
                        // Keeps an absence that starts today or later, or that ends today or
                        // later. An absence running from last week to tomorrow stays; one that
                        // ended yesterday is dropped. The log reports how many were removed.
                        activityResult.Absences = (activityResult.Absences.Where(x => x.Datum >= DateTime.Today || x.BisDatum >= DateTime.Today)).ToList();

                        _loggingService.Log(LogSeverity.Information, $"Removed {originalCount - activityResult.Absences.Count} absences due to doNotSyncPast-Flag.");
                    }
                    return activityResult.Absences;

                }
                else
                    throw new Exception($"Fetch the absences from Vertec-Folder '{syncConfig.SourceVertecFolderBoldId}' ended with message: '{activityResult.ErrorMessage}'");
            }

        }

        /// <summary>
        /// Collects all contacts of the source folder page by page, repeating the request until a
        /// reply says there are no more pages. It throws on the first failed page and discards
        /// nothing already fetched except on a restart. Each request carries the paging state: the
        /// next page number and the Id of the last contact received.
        /// </summary>
        internal List<Contact> FetchContactsFromVertec(SyncConfig syncConfig, bool doNotSyncPast)
        {
            System.Net.Security.RemoteCertificateValidationCallback certificateValidationCallback = null;
            if (_configuration.VertecCredentials.AcceptSelfSignedCerts)
            {
                certificateValidationCallback = delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                {
                    return errors == System.Net.Security.SslPolicyErrors.None || errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;
                };
            }

            // Fetch first page
            Boolean hasMorePages = true;
            // PageNo is null on the first request, then becomes 2, 3 and so on.
            // LastElementIdLastPage stays null until a page with contacts arrives.
            int? PageNo = null;
            long? LastElementIdLastPage = null;
			List<Contact> allContacts = new List<Contact>();
			while (hasMorePages)
			{
                var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(_configuration.VertecCredentials.VertecOfficeConnectorUrl), "contacts/getcontacts"));
                request.ServerCertificateValidationCallback = certificateValidationCallback;

				request.ContentType = "application/json";
                request.Method = "POST";
                // Both the wait for a response and each stream read or write are limited to 600000
                // ms, which is 600 seconds.
                request.Timeout = _httpTimeoutInSecs * 1000;
                request.ReadWriteTimeout  = _httpTimeoutInSecs * 1000;

                List<MailConnector.SharedDTOs.AdditionalExpressionDto> additionalExpressionDtos = new List<MailConnector.SharedDTOs.AdditionalExpressionDto>();
                if (syncConfig.AdditionalExpressions != null)
                {
                    foreach (var additionalExpression in syncConfig.AdditionalExpressions)
                    {
                        additionalExpressionDtos.Add(
                           new MailConnector.SharedDTOs.AdditionalExpressionDto()
                           {
                               Expression = additionalExpression.OclExpression
                           });
                    }
                }

                MailConnector.SharedDTOs.GetContactFolderRequest parameters = new MailConnector.SharedDTOs.GetContactFolderRequest()
                {
                    Username = _configuration.VertecCredentials.Username,
                    Password = _configuration.VertecCredentials.Password,
                    ContactFolderId = syncConfig.SourceVertecFolderBoldId,
                    AdditionalExpressionDtos = additionalExpressionDtos,
                    PageNo = PageNo,
                    LastElementIdLastPage = LastElementIdLastPage
                };

                if (_configuration.VertecCredentials.RetrieveCredentialsFromCredentialManager)
                {
                    CredentialManager credentialManager = new CredentialManager();
                    SecureCredential secureCredential = credentialManager.RetrieveCredential("talriVel VertecOfficeConnector Vertec Credentials");
                    parameters.Username = secureCredential.username;
                    parameters.Password = new NetworkCredential(secureCredential.username, secureCredential.password).Password;
                }

                _loggingService.Log(LogSeverity.Information, "Fetching Vertec contacts from VertecOfficeConnector.");

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					string json = JsonConvert.SerializeObject(parameters);

					streamWriter.Write(json);
				}

				var httpResponse = (HttpWebResponse)request.GetResponse();

				using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
				{
					string jsonString = streamReader.ReadToEnd();
					MailConnector.SharedDTOs.GetContactFolderResponse contactResult = JsonConvert.DeserializeObject<MailConnector.SharedDTOs.GetContactFolderResponse>(jsonString);

					if (contactResult.Successful)
					{
						_loggingService.Log(LogSeverity.Information, $"Fetched {contactResult.Contacts.Count} contacts from Vertec.");

						hasMorePages = contactResult.hasMorePages;
						// An empty page leaves the previous last Id in place, so the next request
						// still carries the Id of the last contact actually received.
						if (contactResult.Contacts.Count>0)
							LastElementIdLastPage = contactResult.Contacts.Last().Id;
						
						// The first page was sent with null, so PageNo moves to 2; each later page
						// adds 1. The log therefore reports page 1 after the first reply and page
						// 2 after the second.
						if (PageNo.HasValue)
							PageNo = PageNo + 1;
						else
							PageNo = 2;

                        // On a reported restart, everything gathered so far is dropped and the
                        // page just received counts as the first, so the next request asks for
                        // page 2.
                        if (contactResult.restarted)
						{
                            PageNo = 2;
                            allContacts = new List<Contact>();
							_loggingService.Log(LogSeverity.Information, $"Fetching contacts was restarted because list in Vertec changed.");
                        }
						else
							_loggingService.Log(LogSeverity.Information, $"Fetched contacts page {PageNo-1} successfully.");

						if (hasMorePages)
						{
							_loggingService.Log(LogSeverity.Information, $"There are more Vertec contact pages.");
						}
						
						// Runs after the restart check, so the contacts of a restarted page are
						// kept while the earlier pages are discarded.
						allContacts.AddRange(contactResult.Contacts);

					}
					else
						throw new Exception($"Fetching the contacts from Vertec-Folder '{syncConfig.SourceVertecFolderBoldId}' ended with message: '{contactResult.ErrorMessage}'");

				}

                
            }

			_loggingService.Log(LogSeverity.Information, $"Fetched all contacts pages successfully: {allContacts.Count()} contacts.");
            return allContacts;
			
		}

    }
}
