/*
 * Exposes JSON POST endpoints that pass a caller's credentials to vertecConnection to test a login
 * and to read contacts, activities, activity content and absences, and that store and read named
 * Outlook configurations in the data store. Every route binds its request model, checks the
 * license through licenseValidator, fills a response DTO and returns it serialized with Json.NET.
 * The login test is the exception: it only reports the license state. Failures of the backend call
 * are caught inside and reported as Successful=false with the exception text. Anything thrown
 * outside that inner block is logged and rethrown. The routes that call vertecConnection read the
 * stored configuration first and pass IsPost66LoginUsed() along with the credentials.
 */
using System;
using System.Collections.Generic;
using talriVel.ImapDropBox.Shared;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using talriVel.ImapDropBox.WebUI.ViewModels;
using talriVel.MailConnector.SharedDTOs;
using talriVel.ImapDropBox.WebUI.Logic;

namespace talriVel.ImapDropBox.WebUI.Modules
{
    public class OfficeConnectorSyncModule : NancyModule
    {
        /// <summary>
        /// Kept in fields for the route lambdas, while the connection and license validator are
        /// used as captured constructor parameters.
        /// </summary>
        private IDataStore _dataStore;
        private ILoggingService _loggingService;
       
        /// <summary>
        /// Routes are registered here and each lambda runs once per matching request, using the
        /// injected services.
        /// </summary>
        public OfficeConnectorSyncModule(IDataStore dataStore, ILoggingService loggingService, IVertecConnection vertecConnection, ILicenseValidator licenseValidator)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;

            // Reports login and license status side by side with no license gate, so a client can
            // see a working login even when the license is invalid. TestLogin exceptions are not
            // caught locally and reach the outer handler.
            Post<string>("/logintest", parameters =>
            {
                try
                {
                    // Reuses the contacts request model, of which only Username and Password are
                    // read here.
                    var model = this.Bind<GetContactsViewModel>();
                    var result = new LoginDtoResponse();


                    var configData = _dataStore.RetrieveConfiguration();

                    result.LoginSuccessful = vertecConnection.TestLogin(model.Username, model.Password, configData.IsPost66LoginUsed());

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;

                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    // A bare throw rethrows with the original stack trace after logging, so the
                    // error response itself is left to Nancy.
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            // Returns one page of contacts from a folder. The client sends PageNo and the last
            // element id of the previous page, and gets hasMorePages and restarted back to shape
            // its next request.
            Post<string>("contacts/getcontacts", parameters =>
            {
                try
                {
                    var model = this.Bind<GetContactsViewModel>();
                    GetContactFolderResponse result = new GetContactFolderResponse();


                    // Read before the license check, so a failing configuration read fails the
                    // whole request through the outer handler even when the license is invalid.
                    var configData = _dataStore.RetrieveConfiguration();

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {

                        // The inner catch turns backend errors into a normal JSON reply carrying
                        // the full exception text, so these errors are not logged by the outer
                        // handler.
                        try
                        {
                            var contactResultPage = vertecConnection.GetContacts(model.Username, model.Password, configData.IsPost66LoginUsed(), model.ContactFolderId, model.AdditionalExpressionDtos, model.PageNo, model.LastElementIdLastPage);
                            result.Contacts = contactResultPage.Contacts;
                            result.hasMorePages = contactResultPage.hasMorePages;
                            result.restarted = contactResultPage.restarted;
                            result.Successful = true;
                        }
                        catch (Exception ex)
                        {
                            // An empty list rather than null keeps Contacts a JSON array on every
                            // path.
                            result.Contacts = new List<Contact>();
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        result.Contacts = new List<Contact>();
                        result.Successful = false;
                        result.ErrorMessage = "License is invalid";
                    }

                    // Set true on every path that reaches serialization, including the
                    // invalid-license and error branches.
                    result.LoginSuccessful = true;
                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            // Creates or updates the Outlook configuration identified by Type and Name, guarded by
            // the license and by administrator credentials checked through PasswordHelper.
            Post<string>("outlookconfig/storeconfig", parameters =>
            {
                try
                {
                    var model = this.Bind<StoreOutlookConfigViewModel>();
                    var result = new StoreOutlookConfigResponse();


                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {
                        try
                        {
                            

                            // Here LoginSuccessful mirrors the administrator check, unlike the
                            // routes that call vertecConnection.
                            if (PasswordHelper.AreAdminCredentialsCorrect(model.AdminName, model.AdminPassword))
                            {
                                // Upsert: an unknown Type and Name pair gets a new object, and a
                                // known one is reused with only its Configuration overwritten.
                                // Storing Type A, Name x twice leaves the second Configuration
                                // under that key.
                                var existingConfig = _dataStore.RetrieveOutlookConfiguration(model.Type, model.Name);
                                if (existingConfig == null)
                                {
                                    existingConfig = new OutlookConfiguration { Type = model.Type, Name = model.Name };
                                }

                                existingConfig.Configuration = model.Configuration;
                                _dataStore.StoreOutlookConfiguration(existingConfig);                               
                                result.Successful = true;
                                result.LoginSuccessful = true;
                            }
                            else
                            {
                                result.Successful = false;
                                result.LoginSuccessful = false;
                                result.ErrorMessage = "Administrator Name/Password is wrong.";
                            }


                        }
                        catch (Exception ex)
                        {
                            // Any throw inside the try happens before LoginSuccessful is assigned,
                            // so it keeps its default in this reply.
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        // LoginSuccessful is not assigned on the invalid-license path either.
                        result.Successful = false;
                        result.ErrorMessage = "License is invalid";
                    }

                    
                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            // Lists the names of stored Outlook configurations of the requested Type. Only the
            // license is checked, with no credentials.
            Post<string>("outlookconfig/getconfigs", parameters =>
            {
                try
                {
                    var model = this.Bind<GetOutlookConfigsRequest>();
                    var result = new GetOutlookConfigsResponse();

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {
                        try
                        {
                            result.Names = _dataStore.GetOutlookConfigurationNames(model.Type);
                            result.Successful = true;
                            result.LoginSuccessful = true;
                        }
                        catch (Exception ex)
                        {
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        result.Successful = false;
                        result.ErrorMessage = "License is invalid";
                    }


                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            // Returns the Configuration text stored under Type and Name.
            Post<string>("outlookconfig/getconfig", parameters =>
            {
                try
                {
                    var model = this.Bind<GetOutlookConfigRequest>();
                    var result = new GetOutlookConfigResponse();

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {
                        try
                        {
                            var config = _dataStore.RetrieveOutlookConfiguration(model.Type, model.Name);

                            // A missing entry is answered as a normal failure reply with a
                            // not-found message, not as an exception.
                            if (config != null)
                            {
                                result.Configuration = config.Configuration;
                                result.Successful = true;
                                result.LoginSuccessful = true;
                            }
                            else
                            {
                                result.ErrorMessage = "Konfiguration mit diesem Namen existiert nicht.";
                                result.Successful = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        result.Successful = false;
                        result.LicenseIsValid = false;
                        result.ErrorMessage = "License is invalid";
                    }


                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });


            // Follows the contacts pattern but is unpaged: the whole activity list for the folder
            // comes back in one reply.
            Post<string>("activities/getactivities", parameters =>
            {
                try
                {
                    var model = this.Bind<GetActivitiesViewModel>();
                    GetActivityFolderResponse result = new GetActivityFolderResponse();


                    var configData = _dataStore.RetrieveConfiguration();

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {

                        try
                        {
                            var activities = vertecConnection.GetActivities(model.Username, model.Password, configData.IsPost66LoginUsed(), model.ActivityFolderId, model.AdditionalExpressionDtos);
                            result.Activities = activities;
                            result.Successful = true;
                        }
                        catch (Exception ex)
                        {
                            result.Activities = new List<Activity>();
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        result.Activities = new List<Activity>();
                        result.Successful = false;
                        result.ErrorMessage = "License is invalid";
                    }

                    result.LoginSuccessful = true;
                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            // Fetches one activity's document. RestApiUrl and both expressions go unchanged to the
            // connection, whose content and fileName are mapped into the reply.
            Post<string>("activities/getactivitycontent", parameters =>
            {
                try
                {
                    var model = this.Bind<GetActivityContentViewModel>();
                    GetActivityContentResponse result = new GetActivityContentResponse();


                    var configData = _dataStore.RetrieveConfiguration();

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {

                        try
                        {
                            var activityContent = vertecConnection.GetActivityContent(model.Username, model.Password, configData.IsPost66LoginUsed(), model.ActivityId, model.RestApiUrl, model.FileNameExpression, model.FileContentExpression);
                            result.Content = activityContent.content;
                            result.DocumentFileName = activityContent.fileName;
                            result.Successful = true;
                        }
                        catch (Exception ex)
                        {
                            // Empty strings rather than null keep both fields present as strings
                            // in the JSON.
                            result.Content = string.Empty;
                            result.DocumentFileName = string.Empty;
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        result.Content = string.Empty;
                        result.DocumentFileName = string.Empty;
                        result.Successful = false;
                        result.ErrorMessage = "License is invalid";
                    }

                    result.LoginSuccessful = true;
                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            // Follows the activities pattern: one unpaged list per folder, and an empty list on
            // failure or invalid license.
            Post<string>("activities/getabsences", parameters =>
            {
                try
                {
                    var model = this.Bind<GetAbsencesViewModel>();
                    GetAbsencesFolderResponse result = new GetAbsencesFolderResponse();


                    var configData = _dataStore.RetrieveConfiguration();

                    var licenseInfo = licenseValidator.LicenseIsValid();
                    result.LicenseIsValid = licenseInfo.LicenseIsValid;
                    if (licenseInfo.LicenseIsValid)
                    {

                        try
                        {
                            var absences = vertecConnection.GetAbsences(model.Username, model.Password, configData.IsPost66LoginUsed(), model.AbsencesFolderId, model.AdditionalExpressionDtos);
                            result.Absences = absences;
                            result.Successful = true;
                        }
                        catch (Exception ex)
                        {
                            result.Absences = new List<Absence>();
                            result.Successful = false;
                            result.ErrorMessage = ex.ToString();
                        }
                    }
                    else
                    {
                        result.Absences = new List<Absence>();
                        result.Successful = false;
                        result.ErrorMessage = "License is invalid";
                    }

                    result.LoginSuccessful = true;
                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });
        }
    }
}
