/*
 * Serves the authenticated pages for the latest log text, the configuration form, the license and
 * usage figures, reading and writing them through the injected data store. Each route handler logs
 * any exception it does not handle and rethrows it. The POST routes bind the form to a view model,
 * save it only when it is valid, and then render the same view with success flags set on that
 * model. Configuration keeps five numbered recognizer slots in the view model, which are turned
 * into a recognizer list on save and filled back from the stored list on load.
 */
using System;
using System.Collections.Generic;
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI.ViewModels;
using Autofac;
using AutoMapper;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;

namespace talriVel.ImapDropBox.WebUI.Modules
{
    public class IndexModule : NancyModule
    {
        private IDataStore _dataStore;
        private ILoggingService _loggingService;

        public IndexModule(IDataStore dataStore, ILoggingService loggingService)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;
            // Called before the routes are added, so the authentication check covers every route
            // in this module and an unauthenticated request is answered as unauthorized before any
            // handler runs.
            this.RequiresAuthentication();
            this.Get("/", (parameters) =>
            {
                try
                {
                    // The log text is HTML-encoded here before it is put into the page.
                    var viewModel = new MainViewModel() {
                        Logtext = ReplaceLineBreaksForHtml(_loggingService.GetLatestLogs()), 
                    };
                    return View["main.html", viewModel];
                }
                catch (System.Exception e)
                {                    
                    _loggingService.Log(LogSeverity.Error, e);
                    // A bare throw keeps the original stack trace, so Nancy's error handling
                    // receives the same exception that was just logged.
                    throw;
                }
            });
            this.Get("/config", (parameters) =>
            {
                try
                {
                    ConfigDataViewModel viewModel = LoadConfig();
                    return View["config.html", viewModel];
                }
                catch (System.Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, e);
                    throw;
                }                
            });
            this.Post("/config", (parameters) =>
            {
                try
                {
                    ConfigDataViewModel viewModel = this.Bind<ConfigDataViewModel>();
                    // An invalid model is still rendered so the user sees the entered values;
                    // SuccessfulSaved stays false because SaveConfig is skipped.
                    if (viewModel.IsValid())
                    {
                        SaveConfig(viewModel);
                    }
                    return View["config.html", viewModel];
                }
                catch (System.Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, e);
                    throw;
                }                
            });
            this.Get("/license", (parameters) =>
            {
                try
                {
                    LicenseViewModel viewModel = LoadLicense();
                    return View["license.html", viewModel];
                }
                catch (System.Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, e);
                    throw;
                }                
            });
            this.Post("/license", (parameters) =>
            {
                try
                {
                    LicenseViewModel viewModel = this.Bind<LicenseViewModel>();
                    // Save and refresh are checked separately, so one post can do both, with the
                    // save first. Save needs a valid model and the save button field set, but
                    // refresh runs on its button field alone and then overwrites License with the
                    // stored text.
                    if (viewModel.IsValid() && !string.IsNullOrEmpty(viewModel.BtnSaveClicked))
                    {
                        SaveLicense(viewModel);
                    }
                    if (!string.IsNullOrEmpty(viewModel.BtnRefreshClicked))
                    {
                        RefreshLicense(viewModel);
                    }
                    return View["license.html", viewModel];
                }
                catch (System.Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, e);
                    throw;
                }
            });

            this.Get("/usage", (parameters) =>
            {   
                try
                {
                    UsageViewModel viewModel = LoadUsage();
                    return View["usage.html", viewModel];
                }
                catch (System.Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, e);
                    throw;
                }
            });
        }

        /// <summary>
        /// Only "\n" becomes "&lt;br&gt;" and "\r" is dropped, so "a\r\nb" and "a\nb" both give
        /// "a&lt;br&gt;b"; a lone "\r" separator vanishes without a break. The text is
        /// HTML-encoded first.
        /// </summary>
        private string ReplaceLineBreaksForHtml(string input)
        {
            input = System.Net.WebUtility.HtmlEncode(input);
            input = input.Replace("\n", "<br>");
            input = input.Replace("\r", string.Empty);
            return input;
        }
        /// <summary>
        /// A DataStoreException is logged and turned into an empty UsageInfoBlock, so the page
        /// shows default figures. Any other exception reaches the route handler.
        /// </summary>
        private UsageViewModel LoadUsage()
        {
            var viewModel = new UsageViewModel();
            UsageInfoBlock usageInfo;
            try
            {
                usageInfo = _dataStore.RetrieveUsage();
            }
            catch (DataStoreException ex)
            {
                _loggingService.Log(LogSeverity.Error, "Could not load usage information.", ex);
                usageInfo = new UsageInfoBlock();
            }            

            IMapper mapper = Mapper.Instance;
            viewModel = mapper.Map<UsageViewModel>(usageInfo);
            return viewModel;
        }

        /// <summary>
        /// Maps the flat fields with the static mapper and then builds the recognizer list by hand
        /// from slots 1 to 5 in order, so the stored list always has exactly five entries, empty
        /// slots included.
        /// </summary>
        private void SaveConfig(ConfigDataViewModel data)
        {
            IMapper mapper = Mapper.Instance;

            var configData = mapper.Map<ConfigData>(data);
            List<Recognizer> recognizers = new List<Recognizer>();

            var recognizer1 = new Recognizer();
            recognizer1.RecognizerField = data.RecognizerField1;
            recognizer1.RecognizerFindMode = data.RecognizerFindMode1;
            recognizer1.ThrowErrorOnNotFound = data.ThrowErrorOnNotFound1;
            recognizers.Add(recognizer1);

            var recognizer2 = new Recognizer();
            recognizer2.RecognizerField = data.RecognizerField2;
            recognizer2.RecognizerFindMode = data.RecognizerFindMode2;
            recognizer2.ThrowErrorOnNotFound = data.ThrowErrorOnNotFound2;
            recognizers.Add(recognizer2);

            var recognizer3 = new Recognizer();
            recognizer3.RecognizerField = data.RecognizerField3;
            recognizer3.RecognizerFindMode = data.RecognizerFindMode3;
            recognizer3.ThrowErrorOnNotFound = data.ThrowErrorOnNotFound3;
            recognizers.Add(recognizer3);

            var recognizer4 = new Recognizer();
            recognizer4.RecognizerField = data.RecognizerField4;
            recognizer4.RecognizerFindMode = data.RecognizerFindMode4;
            recognizer4.ThrowErrorOnNotFound = data.ThrowErrorOnNotFound4;
            recognizers.Add(recognizer4);

            var recognizer5 = new Recognizer();
            recognizer5.RecognizerField = data.RecognizerField5;
            recognizer5.RecognizerFindMode = data.RecognizerFindMode5;
            recognizer5.ThrowErrorOnNotFound = data.ThrowErrorOnNotFound5;
            recognizers.Add(recognizer5);

            // Replaces whatever the mapper put into Recognizer with the five-slot list.
            configData.Recognizer = recognizers;

            _dataStore.StoreConfiguration(configData);
            // Set only after StoreConfiguration returns; if the store throws, the flag stays false
            // and the exception reaches the route handler.
            data.SuccessfulSaved = true;
        }

        private void SaveLicense(LicenseViewModel license)
        {            
            // Writes under the "License" key, which LoadLicense and RefreshLicense read back.
            _dataStore.StoreSetting("License", license.License);
            license.SuccessfulSaved = true;
        }

        /// <summary>
        /// Resolves the license service from the container held on Startup rather than from this
        /// module's constructor. A true result reloads the stored license text into the model, and
        /// false sets SuccessfulNotUpdated. If the check throws, neither flag is set and the page
        /// shows the posted data.
        /// </summary>
        private void RefreshLicense(LicenseViewModel license)
        {
            var container = Startup._containerFromWindowsService;
            var licenseService = container.Resolve<ILicenseService>();
            try
            {
                bool updated = licenseService.CheckAndUpdateLicense();

                if (updated)
                {
                    license.SuccessfulUpdated = true;
                    var licenseContent = _dataStore.RetrieveSetting("License");
                    license.License = licenseContent;
                }
                else
                {
                    license.SuccessfulNotUpdated = true;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Any exception, not only DataStoreException, gives an empty view model. The result of
        /// IsValid is not used here.
        /// </summary>
        private LicenseViewModel LoadLicense()
        {
            try
            {
                var license = _dataStore.RetrieveSetting("License");
                var licenseViewModel = new LicenseViewModel();
                licenseViewModel.License = license;
                licenseViewModel.IsValid();
                return licenseViewModel;
            }
            catch
            {
                return new LicenseViewModel();
            }
        }

        /// <summary>
        /// A DataStoreException gives an empty ConfigData, so the form still renders with defaults.
        /// </summary>
        private ConfigDataViewModel LoadConfig()
        {
            ConfigData configData;
            try
            {
                configData = _dataStore.RetrieveConfiguration();
            }
            catch (DataStoreException)
            {
                configData = new ConfigData();
            }
            
            ConfigDataViewModel viewModel;
            IMapper mapper = Mapper.Instance;
            viewModel = mapper.Map<ConfigDataViewModel>(configData);

            // These defaults apply only to null. A stored empty string is kept as it is, so ""
            // shows as empty and not as "[[".
            if (viewModel.RecognizePrefixMarkerChars == null)
            {
                viewModel.RecognizePrefixMarkerChars = "[[";
            }
            if (viewModel.RecognizePrefixSplitChar == null)
            {
                viewModel.RecognizePrefixSplitChar = "/";
            }
            if (viewModel.RecognizeSuffixMarkerChars == null)
            {
                viewModel.RecognizeSuffixMarkerChars = "]]";
            }

            // Copies stored recognizers into the slots by position, with i counting from 1. With
            // three stored entries, slots 4 and 5 keep the view model's defaults, and any entries
            // after the fifth are ignored.
            int i = 1;
            if (configData.Recognizer != null)
            {
                foreach (var recognizer in configData.Recognizer)
            {
                if (i == 1) 
                {
                    viewModel.RecognizerField1 = recognizer.RecognizerField;
                    viewModel.RecognizerFindMode1 = recognizer.RecognizerFindMode;
                    viewModel.ThrowErrorOnNotFound1 = recognizer.ThrowErrorOnNotFound;
                }
                if (i == 2)
                {
                    viewModel.RecognizerField2 = recognizer.RecognizerField;
                    viewModel.RecognizerFindMode2 = recognizer.RecognizerFindMode;
                    viewModel.ThrowErrorOnNotFound2 = recognizer.ThrowErrorOnNotFound;
                }
                if (i == 3)
                {
                    viewModel.RecognizerField3 = recognizer.RecognizerField;
                    viewModel.RecognizerFindMode3 = recognizer.RecognizerFindMode;
                    viewModel.ThrowErrorOnNotFound3 = recognizer.ThrowErrorOnNotFound;
                }
                if (i == 4)
                {
                    viewModel.RecognizerField4 = recognizer.RecognizerField;
                    viewModel.RecognizerFindMode4 = recognizer.RecognizerFindMode;
                    viewModel.ThrowErrorOnNotFound4 = recognizer.ThrowErrorOnNotFound;
                }
                if (i == 5)
                {
                    viewModel.RecognizerField5 = recognizer.RecognizerField;
                    viewModel.RecognizerFindMode5 = recognizer.RecognizerFindMode;
                    viewModel.ThrowErrorOnNotFound5 = recognizer.ThrowErrorOnNotFound;
                }
                i++;
            }
        }
            return viewModel;
        }
        
    }
}
