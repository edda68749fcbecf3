/*
 * Serves the administration pages of the web interface as a Nancy module whose constructor only
 * registers routes; each handler runs later, per request, against the injected data store. Most
 * edit pages share one cycle: bind the request to a view model, check IsValid, pass it to a
 * private Save helper that loads the stored entity, copies selected fields and stores it, then
 * reload and map the entity, set SuccessfulSaved and render. An invalid form is rendered back as
 * bound. The user and send-config overviews page through data-store queries with the same clamping
 * steps, and the integration routes open a Vertec connection with the logged-in user's stored
 * login and password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Config;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates;
using AutoMapper;
using Autofac;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using BCrypt.Net;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    /// <summary>
    /// Every route declared in the constructor sits behind the two security checks registered
    /// first, so any handler may assume an authenticated user who carries a claim whose value is
    /// Admin.
    /// </summary>
    public class ConfigModule : NancyModule
    {
        /// <summary>
        /// A single static generator shared by all module instances, so every request draws from
        /// one sequence rather than creating new Random objects; in this module it only feeds
        /// GetRandomString.
        /// </summary>
        private static readonly Random _random = new Random();
        private ILoggingService _loggingService;
        private IDataStore _dataStore;
        private ITemplateManager _templateManager;
        /// <summary>
        /// Keeps the services in fields for the private helpers, then registers the routes. The
        /// lambdas use either the dataStore parameter or the _dataStore field, and both refer to
        /// the same instance passed in here.
        /// </summary>
        public ConfigModule(ILifetimeScope container, ILoggingService loggingService,
            IDataStore dataStore, ITemplateManager templateManager)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
            _templateManager = templateManager;
            // Both checks are added to the module before any route is declared, so they run ahead
            // of every handler, and a request that fails them never reaches the lambdas below.
            this.RequiresAuthentication();
            this.RequiresClaims(x => x.Value == "Admin");

            Get<Negotiator>("Config/", args =>
                                       {
                                           ConfigViewModel model = new ConfigViewModel();
                                           // The main page is the root of the trail, so its only
                                           // breadcrumb entry is the active one.
                                           model.BreadCrumb = new List<BreadCrumb>()
                                           {
                                               new BreadCrumb()
                                               {
                                                   Name = "Administration",
                                                   Url = "/Config",
                                                   IsActive = true
                                               }
                                           };
                                           model.FillUserProperties(Context);

                                           AppConfig appConfig = dataStore.GetAppConfig();

                                           // True only for the Integrated mode; any other
                                           // AuthenticationMode value renders the page with
                                           // InternalAuthentication false.
                                           model.InternalAuthentication =
                                               appConfig.AuthenticationMode == MailMonkeyAuthenticationMode.Integrated;

                                           return View["Main.html", model];
                                       });

            // GET and POST share one handler, so the overview renders the same whether it is
            // opened by link or reached through a posted search or paging form; the handler binds
            // its inputs from either kind of request.
            Get<Negotiator>("Config/SendConfigs/", args => GetSendConfigsOverview(dataStore));
            Post<Negotiator>("Config/SendConfigs/", args => GetSendConfigsOverview(dataStore));

            // The stored Vertec config is mapped first, and then the server URLs, the certificate
            // flag and the culture are overwritten from AppConfig, so for those four fields the
            // page shows the AppConfig values.
            Get<Negotiator>("Config/Vertec/", args =>
                                          {
                                              VertecConfig config = dataStore.GetVertecConfig();

                                              AppConfig appConfig = dataStore.GetAppConfig();

                                              VertecConfigViewModel model =
                                                  Mapper.Instance.Map<VertecConfigViewModel>(config);
                                              // Covers a mapping that yields no object, so the
                                              // page still renders with an empty model instead of
                                              // failing.
                                              if (model == null)
                                              {
                                                  model = new VertecConfigViewModel();
                                              }

                                              model.FillUserProperties(Context);
                                              model.UrlXmlServer = appConfig.UrlXmlServer;
                                              model.UrlXmlAuthServer = appConfig.UrlXmlAuthServer;
                                              model.IgnoreXmlServerCertificate = appConfig.IgnoreXmlServerCertificate;
                                              model.XmlServerCulture = appConfig.XmlServerCulture;

                                              return View["Vertec.html", model];
                                          });

            Post<Negotiator>("Config/Vertec/", args =>
                                          {
                                              // Nancy's Bind fills the view model from the form
                                              // fields, query string and route parameters of this
                                              // request.
                                              VertecConfigViewModel data = this.Bind<VertecConfigViewModel>();
                                              if (data.IsValid())
                                              {
                                                  // The page after saving is rebuilt from a fresh read
                                                  // of the store rather than from the posted form, so
                                                  // what is displayed is what was actually stored.
                                                  SaveVertecConfig(data);

                                                  VertecConfig vertecConfig = _dataStore.GetVertecConfig();

                                                  VertecConfigViewModel vmToReturn =
                                                      Mapper.Instance.Map<VertecConfigViewModel>(vertecConfig);

                                                  vmToReturn.SuccessfulSaved = true;
                                                  vmToReturn.FillUserProperties(Context);
                                                  return View["Vertec.html", vmToReturn];
                                              }

                                              data.FillUserProperties(Context);
                                              return View["Vertec.html", data];
                                          });

            // The Id is taken from the query string, in the same form as the redirect issued by
            // the Create route, for example Edit?Id= followed by the new config's id.
            Get<Negotiator>("Config/SendConfigs/Edit/", args =>
                                                  {
                                                      SendConfigViewModel viewModel = this.Bind<SendConfigViewModel>();

                                                      SendConfig sc = dataStore.GetSendConfig(viewModel.Id);

                                                      SendConfigViewModel model = Mapper.Instance.Map<SendConfigViewModel>(sc);
                                                      model.FillUserProperties(Context);
                                                      return View["Config/SendConfigs/Edit.html", model];
                                                  });

            // Follows the same save, reload and render cycle as the Vertec page; SaveSendConfig
            // starts a new entity when the bound Id matches no stored config.
            Post<Negotiator>("Config/SendConfigs/Edit", args =>
                                                  {
                                                      SendConfigViewModel data = this.Bind<SendConfigViewModel>();
                                                      if (data.IsValid())
                                                      {
                                                          SaveSendConfig(data);
                                                          SendConfig sc = _dataStore.GetSendConfig(data.Id);

                                                          SendConfigViewModel vmToReturn =
                                                              Mapper.Instance.Map<SendConfigViewModel>(sc);

                                                          vmToReturn.SuccessfulSaved = true;
                                                          vmToReturn.FillUserProperties(Context);
                                                          return View["Config/SendConfigs/Edit.html", vmToReturn];
                                                      }

                                                      data.FillUserProperties(Context);
                                                      return View["Config/SendConfigs/Edit.html", data];
                                                  });

            // Stores an empty SendConfig first so that a record and its Id exist, then redirects
            // to the edit page for that Id; every field value is filled in there and saved through
            // the Edit POST.
            Get<Response>("Config/SendConfigs/Create", args =>
                                        {
                                            SendConfig sc = new SendConfig();
                                            _dataStore.StoreSendConfig(sc);
                                            return Response.AsRedirect($"/Config/SendConfigs/Edit?Id={sc.Id}");
                                        });
            // Renders a confirmation page that lists the orders using this send config, so the
            // admin sees what the deletion touches before posting it.
            Get<Negotiator>("/Config/SendConfigs/Delete", args =>
                                                     {
                                                         SendConfigDeleteViewModel model =
                                                             this.Bind<SendConfigDeleteViewModel>();
                                                         SendConfig sc = _dataStore.GetSendConfig(model.Id);
                                                         model.Name = sc.Name;

                                                         List<Order> concernedOrders = _dataStore.GetOrdersBySendConfig(model.Id);

                                                         // Each order's CreatedBy is resolved to a user login
                                                         // for display; when no user is found for that id,
                                                         // CreatedByHumanReadable keeps whatever the mapping
                                                         // gave it.
                                                         List<OrderViewModel> ordersViewModels = Mapper.Instance.Map<List<OrderViewModel>>(concernedOrders);
                                                         foreach (OrderViewModel orderViewModel in ordersViewModels)
                                                         {
                                                             User user = _dataStore.GetUser(orderViewModel.CreatedBy);
                                                             if (user != null)
                                                             {
                                                                 orderViewModel.CreatedByHumanReadable = user.Login;
                                                             }
                                                         }

                                                         model.ConcernedOrders = ordersViewModels;

                                                         return View["Config/SendConfigs/Delete.html", model];
                                                     });
            Post<Negotiator>("/Config/SendConfigs/Delete", args =>
                                                     {
                                                         SendConfigDeleteViewModel model =
                                                             this.Bind<SendConfigDeleteViewModel>();
                                                         // The name is read while the record is still
                                                         // present, before the delete call, because the
                                                         // Deleted page displays it.
                                                         SendConfig sc = _dataStore.GetSendConfig(model.Id);
                                                         model.Name = sc.Name;
                                                         // The deletion is passed the logged-in user's id
                                                         // along with the config id.
                                                         Guid userId = NancyHelpers.GetLoggedInUserId(Context);
                                                         _dataStore.DeleteSendConfig(userId, model.Id);

                                                         model.FillUserProperties(Context);
                                                         return View["Config/SendConfigs/Deleted.html", model];
                                                     });

            Get<Negotiator>("Config/License/", args =>
                                          {
                                              // Shows the stored license; a missing record falls
                                              // back to an empty view model below.
                                              LicenseConfig entity = dataStore.GetLicenseConfig();

                                              LicenseConfigViewModel data =
                                                  Mapper.Instance.Map<LicenseConfigViewModel>(entity);
                                              if (data == null)
                                              {
                                                  data = new LicenseConfigViewModel();
                                              }

                                              // The return value is ignored here, so the page is
                                              // rendered whether or not the stored license passes
                                              // the check.
                                              data.IsValid();

                                              data.FillUserProperties(Context);
                                              return View["License.html", data];
                                          });

            Post<Negotiator>("Config/License/", args =>
                                          {
                                              // One form carries both a save button and a refresh
                                              // button; which one was pressed is read from the
                                              // bound BtnSaveClicked and BtnRefreshClicked values.
                                              LicenseConfigViewModel data = this.Bind<LicenseConfigViewModel>();
                                              if (data.IsValid())
                                              {
                                                  // Saving happens only when BtnSaveClicked arrived
                                                  // non-empty. If both button values arrive, the
                                                  // license is saved first and then refreshed, so the
                                                  // refresh works on the newly saved license.
                                                  if (data.IsValid() && !string.IsNullOrEmpty(data.BtnSaveClicked))
                                                  {
                                                      SaveLicenseConfig(data);
                                                  }

                                                  if (!string.IsNullOrEmpty(data.BtnRefreshClicked))
                                                  {
                                                      RefreshLicense(data);
                                                  }

                                                  // The page is rebuilt from the stored license, and
                                                  // only the two refresh outcome flags are carried
                                                  // over from the bound model, where RefreshLicense
                                                  // set them. SuccessfulSaved is set on any valid
                                                  // post, including one that only refreshed.
                                                  LicenseConfig entity = this._dataStore.GetLicenseConfig();
                                                  LicenseConfigViewModel vmToReturn =
                                                      Mapper.Instance.Map<LicenseConfigViewModel>(entity);

                                                  vmToReturn.SuccessfulSaved = true;
                                                  vmToReturn.SuccessfulUpdated = data.SuccessfulUpdated;
                                                  vmToReturn.SuccessfulNotUpdated = data.SuccessfulNotUpdated;
                                                  // Called again on the reloaded model before
                                                  // rendering; its return value is not used.
                                                  vmToReturn.IsValid();
                                                  vmToReturn.FillUserProperties(Context);
                                                  return View["License.html", vmToReturn];
                                              }

                                              data.FillUserProperties(Context);
                                              return View["License.html", data];
                                          });

            // Same GET and POST pairing as the send-config overview, so posted search and paging
            // values reach the same handler.
            Get<Negotiator>("Config/Users", args =>  GetUserOverview(dataStore));
            Post<Negotiator>("Config/Users", args => GetUserOverview(dataStore));

            // Loads the user named by the bound Id and shows it for editing.
            Get<Negotiator>("Config/EditUser/", args =>
                                  {
                                      UserViewModel viewModel = this.Bind<UserViewModel>();

                                      User user = dataStore.GetUser(viewModel.Id);

                                      UserViewModel model = Mapper.Instance.Map<UserViewModel>(user);
                                      model.FillUserProperties(Context);
                                      return View["EditUser.html", model];
                                  });

            // SaveUser changes only the enabled flag, the three admin flags and the API token of
            // the stored user, so login and password data stay as they are stored.
            Post<Negotiator>("Config/EditUser/", args =>
                                                {
                                                    UserViewModel data = this.Bind<UserViewModel>();
                                                    if (data.IsValid())
                                                    {
                                                        SaveUser(data);
                                                        User entity = dataStore.GetUser(data.Id);

                                                        UserViewModel vmToReturn =
                                                            Mapper.Instance.Map<UserViewModel>(entity);

                                                        vmToReturn.SuccessfulSaved = true;
                                                        vmToReturn.FillUserProperties(Context);
                                                        return View["EditUser.html", vmToReturn];
                                                    }

                                                    data.FillUserProperties(Context);
                                                    return View["EditUser.html", data];
                                                });

            Get<Negotiator>("Config/ChangePassword/", args =>
                                            {
                                                ChangePasswordViewModel model = new ChangePasswordViewModel();

                                                model.FillUserProperties(Context);

                                                return View["ChangePassword.html", model];
                                            });

            // Changes the password of the logged-in user, taken from the request context, and not
            // of any user chosen on a form; the user's id is never read from the posted data.
            Post<Negotiator>("Config/ChangePassword/", args =>
                                             {
                                                 ChangePasswordViewModel data = this.Bind<ChangePasswordViewModel>();
                                                 if (data.IsValid())
                                                 {
                                                     Guid loggedInUserID = NancyHelpers.GetLoggedInUserId(Context);
                                                     ChangePassword(loggedInUserID, data.Password);
                                                     ChangePasswordViewModel model = new ChangePasswordViewModel();

                                                     model.Password = data.Password;
                                                     model.SuccessfulSaved = true;

                                                     return View["ChangePassword.html", model];
                                                 }

                                                 data.FillUserProperties(Context);

                                                 return View["ChangePassword.html", data];
                                             });

            // The installed version is fetched live over a Vertec connection on every load of this
            // page, and the Monkey URL comes from the stored IntegrationConfig when one exists.
            Get<Negotiator>("Config/Integration/", args =>
                                             {
                                                 IntegrationConfigViewModel model =
                                                     new IntegrationConfigViewModel();
                                                 model.InstalledVersion = GetInstalledIntegrationVersion();

                                                 IntegrationConfig entity = this._dataStore.GetIntegrationConfig();
                                                 if (entity != null)
                                                 {
                                                     model.MonkeyUrl = entity.MonkeyUrl;
                                                 }

                                                 model.FillUserProperties(Context);
                                                 return View["Integration.html", model];
                                             });

            // Stores the submitted Monkey URL and then carries out at most one of the install,
            // deinstall or update actions, depending on which button flag was bound.
            Post<Negotiator>("Config/Integration/", args =>
                                              {
                                                  IntegrationConfigViewModel data =
                                                      this.Bind<IntegrationConfigViewModel>();

                                                  // An empty URL stops the request before anything is
                                                  // stored or installed; the form comes back with the
                                                  // invalid flag set and the current installed
                                                  // version.
                                                  if (string.IsNullOrEmpty(data.MonkeyUrl))
                                                  {
                                                      data.MonkeyUrlIsInvalid = true;
                                                      data.InstalledVersion = GetInstalledIntegrationVersion();
                                                      data.FillUserProperties(Context);
                                                      return View["Integration.html", data];
                                                  }

                                                  IntegrationConfig integrationConfig =
                                                      this._dataStore.GetIntegrationConfig();

                                                  if (integrationConfig == null)
                                                  {
                                                      integrationConfig = new IntegrationConfig();
                                                  }

                                                  // The URL is stored before any button is handled, so
                                                  // it is kept even when the install that follows
                                                  // fails.
                                                  integrationConfig.MonkeyUrl = data.MonkeyUrl;
                                                  this._dataStore.StoreIntegrationConfig(integrationConfig);

                                                  // The buttons are checked in the order install,
                                                  // deinstall, update, and the first one set decides
                                                  // the response; when none is set, the URL is only
                                                  // saved and the page is rendered with the current
                                                  // version.
                                                  if (data.btInstall)
                                                  {
                                                      var result = InstallVertecIntegration(data.MonkeyUrl);

                                                      IntegrationConfigViewModel model =
                                                          new IntegrationConfigViewModel();
                                                      model.InstalledVersion = GetInstalledIntegrationVersion();
                                                      model.SuccessfulInstalled = result;
                                                      model.Unsuccessful = !result;
                                                      model.FillUserProperties(Context);
                                                      return View["Integration.html", model];
                                                  }

                                                  // Uninstall reports its result through the same
                                                  // SuccessfulInstalled and Unsuccessful pair that
                                                  // install uses.
                                                  if (data.btDeinstall)
                                                  {
                                                      var result = UninstallVertecIntegration();

                                                      IntegrationConfigViewModel model =
                                                          new IntegrationConfigViewModel();
                                                      model.InstalledVersion = GetInstalledIntegrationVersion();
                                                      model.SuccessfulInstalled = result;
                                                      model.Unsuccessful = !result;
                                                      model.FillUserProperties(Context);
                                                      return View["Integration.html", model];
                                                  }

                                                  // Update runs uninstall and then install, and
                                                  // install runs even when uninstall failed. Success
                                                  // is shown only when both returned true; for
                                                  // example, false then true renders Unsuccessful.
                                                  if (data.btUpdate)
                                                  {
                                                      var resultUninstall = UninstallVertecIntegration();
                                                      var resultInstall = InstallVertecIntegration(data.MonkeyUrl);

                                                      IntegrationConfigViewModel model =
                                                          new IntegrationConfigViewModel();
                                                      model.InstalledVersion = GetInstalledIntegrationVersion();
                                                      model.SuccessfulInstalled = resultUninstall && resultInstall;
                                                      model.Unsuccessful = !(resultUninstall && resultInstall);
                                                      model.FillUserProperties(Context);
                                                      return View["Integration.html", model];
                                                  }

                                                  // Reached when the URL was valid but no button flag
                                                  // was set.
                                                  IntegrationConfigViewModel noActionModel =
                                                      new IntegrationConfigViewModel();
                                                  noActionModel.InstalledVersion = GetInstalledIntegrationVersion();
                                                  noActionModel.FillUserProperties(Context);
                                                  return View["Integration.html", noActionModel];
                                              });
        }

        /// <summary>
        /// Opens a new Vertec connection with the stored login and password of the logged-in user
        /// and removes the integration. Any exception, including one from loading the user, is
        /// logged with its full text and turned into a false result.
        /// </summary>
        private bool UninstallVertecIntegration()
        {
            try
            {
                var userId = NancyHelpers.GetLoggedInUserId(Context);
                User user = this._dataStore.GetUser(userId);

                VertecConnectionHelper.GetNewVertecConnection(this._loggingService, this._dataStore, user.Login, user.Password).UninstallVertecIntegration();
                return true;
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, $"Error while uninstalling the Vertec-Integration: {ex}.");
                return false;
            }
        }

        /// <summary>
        /// Same connection set-up as UninstallVertecIntegration, passing the Monkey URL on to the
        /// install call; failures are logged and reported as false instead of being thrown.
        /// </summary>
        private bool InstallVertecIntegration(string monkeyUrl)
        {
            try
            {
                var userId = NancyHelpers.GetLoggedInUserId(Context);
                User user = this._dataStore.GetUser(userId);
                VertecConnectionHelper.GetNewVertecConnection(this._loggingService, this._dataStore, user.Login, user.Password).InstallVertecIntegration(monkeyUrl);
                return true;
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, $"Error while installing the Vertec-Integration: {ex}.");
                return false;
            }
        }

        /// <summary>
        /// Unlike the install and uninstall helpers, this one has no catch, so a failed user lookup
        /// or connection propagates out of the route handler that called it.
        /// </summary>
        private string GetInstalledIntegrationVersion()
        {
            var userId = NancyHelpers.GetLoggedInUserId(Context);
            User user = this._dataStore.GetUser(userId);
            return VertecConnectionHelper.GetNewVertecConnection(this._loggingService, this._dataStore, user.Login, user.Password).GetInstalledIntegrationVersion();
        }

        /// <summary>
        /// Loads the stored user and copies only these fields onto it, so everything the form does
        /// not carry keeps its stored value. data.Id must name an existing user, because the loaded
        /// entity is used without a null check.
        /// </summary>
        private void SaveUser(UserViewModel data)
        {
            User user = _dataStore.GetUser(data.Id);
            user.IsEnabled = data.IsEnabled;
            user.IsMailMonkeyAdmin = data.IsMailMonkeyAdmin;
            user.IsOrderAdmin = data.IsOrderAdmin;
            user.IsTemplateAdmin = data.IsTemplateAdmin;
            user.VertecApiToken = data.VertecApiToken;

            _dataStore.StoreUser(user);
        }

        /// <summary>
        /// Picks the length first, then draws each character on its own from the shared generator;
        /// within this module it only produces password salts.
        /// </summary>
        private static string GetRandomString(int minLength, int maxLength, int minAsciiCode, int maxAsciiCode)
        {
            // Random.Next excludes its upper bound. GetRandomString(10, 20, 33, 126) therefore
            // gives a length of 10 to 19 and character codes 33 to 125, which are printable ASCII
            // from '!' up to '}'.
            int passwordLenght = _random.Next(minLength, maxLength);
            // Sized to the chosen length up front, so the appends never need to grow the buffer.
            StringBuilder newChallengeString = new StringBuilder(passwordLenght);
            for (int ii = 0; ii < passwordLenght; ii++)
            {
                Char generatedChar = (char)_random.Next(minAsciiCode, maxAsciiCode);
                newChallengeString.Append(generatedChar);
            }
            return newChallengeString.ToString();
        }

        private void ChangePassword(Guid userId, string newPassword)
        {
            User user = this._dataStore.GetUser(userId);
            // A fresh salt is generated on every password change and stored on the user next to
            // the hash. Any check of the password has to append this same stored salt before
            // verifying. It holds no space: the data store trims strings, and a salt starting or
            // ending with one would no longer match.
            user.PasswordSalt = GetRandomString(10, 20, 33, 126);

            string passwordToHash = newPassword + user.PasswordSalt;

            // BCrypt.HashPassword generates its own salt and embeds it in the returned hash
            // string, so the stored hash covers the password with the appended PasswordSalt under
            // that embedded salt as well.
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(passwordToHash);

            this._dataStore.StoreUser(user);
        }

        /// <summary>
        /// Works out the requested page from the bound buttons and page number, queries one page of
        /// users matching the search text, and builds the page links. The page size is fixed at
        /// five here, while the send-config overview reads its size from Constants.
        /// </summary>
        public Negotiator GetUserOverview(IDataStore dataStore)
        {
            UsersConfigViewModel viewModel = this.Bind<UsersConfigViewModel>();

            string searchText = viewModel.SearchText;
            // A missing, zero or negative page from the request becomes 1 before NextPage or
            // PrevPage adjust it.
            if (viewModel.CurrentPage < 1)
            {
                viewModel.CurrentPage = 1;
            }

            if (viewModel.NextPage)
            {
                viewModel.CurrentPage = viewModel.CurrentPage + 1;
            }

            if (viewModel.PrevPage)
            {
                viewModel.CurrentPage = viewModel.CurrentPage - 1;
                if (viewModel.CurrentPage < 1)
                {
                    viewModel.CurrentPage = 1;
                }
            }

            // An explicit page number replaces whatever the buttons computed; only its upper bound
            // is adjusted further below.
            if (viewModel.Page.HasValue)
            {
                viewModel.CurrentPage = viewModel.Page.Value;
            }

            int pageSize = 5;
            // The query runs with the requested page, and again with the clamped one below when
            // the requested page lies beyond the last.
            UserResult res = dataStore.GetUsers(searchText, viewModel.CurrentPage, pageSize);
            List<UserViewModel> users = Mapper.Instance.Map<List<UserViewModel>>(res.Users);
            // Ceiling division: 12 users at 5 per page give (12 + 4) / 5 = 3 pages, and 10 users
            // give 14 / 5 = 2.
            int maxPages = (res.RowsTotal + pageSize - 1) / pageSize;

            // With no matching users maxPages is 0, so the current page becomes 0, the page list
            // stays empty, and both paging buttons end up disabled.
            if (viewModel.CurrentPage > maxPages)
            {
                viewModel.CurrentPage = maxPages;
                users = Mapper.Instance.Map<List<UserViewModel>>(dataStore.GetUsers(searchText, viewModel.CurrentPage, pageSize).Users);
            }

            List<AvailablePage> availablePages = new List<AvailablePage>();
            // Adds one entry for each page from 1 to maxPages and marks the current one active;
            // the send-config overview builds this list through PageHelper instead.
            for (int counter = 1; counter <= maxPages; counter++)
            {
                availablePages.Add(new AvailablePage()
                {
                    PageNo = counter,
                    IsActive = counter == viewModel.CurrentPage
                });
            }

            bool isPrevPageEnabled = viewModel.CurrentPage > 1;
            bool isNextPageEnabled = viewModel.CurrentPage < maxPages;


            // A new model is returned rather than the bound one, so only the search text, this
            // page's users and the paging state reach the view.
            UsersConfigViewModel model = new UsersConfigViewModel()
            {
                SearchText = searchText,
                Users = users,
                AvailablePages = availablePages,
                IsPrevPageEnabled = isPrevPageEnabled,
                IsNextPageEnabled = isNextPageEnabled,
                CurrentPage = viewModel.CurrentPage
            };

            model.FillUserProperties(Context);
            return View["Users.html", model];
        }

        /// <summary>
        /// Creates the entity when none is stored yet. Only these six fields are written, so any
        /// field not listed keeps its stored value.
        /// </summary>
        private void SaveVertecConfig(VertecConfigViewModel data)
        {
            VertecConfig entity = this._dataStore.GetVertecConfig();
            if (entity == null)
            {
                entity = new VertecConfig();
            }

            entity.UrlXmlServer = data.UrlXmlServer;
            entity.UrlXmlAuthServer = data.UrlXmlAuthServer;
            entity.IgnoreXmlServerCertificate = data.IgnoreXmlServerCertificate;
            entity.DeactivateAuthTokenCacheForOrder = data.DeactivateAuthTokenCacheForOrder;
            entity.ExecuteShellCommandBeforeOrder = data.ExecuteShellCommandBeforeOrder;
            entity.ShellCommand = data.ShellCommand;

            this._dataStore.StoreVertecConfig(entity);
        }

        /// <summary>
        /// Loads by Id and falls back to a new entity when none is found. Each listed form value,
        /// the SMTP and IMAP passwords and the SendGrid key included, replaces the stored value
        /// with whatever the form posted.
        /// </summary>
        private void SaveSendConfig(SendConfigViewModel data)
        {
            SendConfig sc = _dataStore.GetSendConfig(data.Id);
            if (sc == null)
            {
                sc = new SendConfig();
            }
            sc.Name = data.Name;
            sc.SendMode = data.SendMode;
            sc.SmtpHost = data.SmtpHost;
            sc.SmtpPort = data.SmtpPort;
            sc.UseSslForSmtp = data.UseSslForSmtp;
            sc.WithoutUsernamePassword = data.WithoutUsernamePassword;
            sc.SmtpUsername = data.SmtpUsername;
            sc.SmtpPassword = data.SmtpPassword;
            sc.SendingPauseAfterXMessages = data.SendingPauseAfterXMessages;
            sc.SendingPauseXSeconds = data.SendingPauseXSeconds;
            sc.SendGridKey = data.SendGridKey;
            sc.ActivateImapForBounce = data.ActivateImapForBounce;
            sc.ImapEmailAddress = data.ImapEmailAddress;
            sc.ImapHostname = data.ImapHostname;
            sc.ImapUseSsl = data.ImapUseSsl;
            sc.ImapUsername = data.ImapUsername;
            sc.ImapPort = data.ImapPort;
            sc.ImapPassword = data.ImapPassword;
            sc.UseForSystemMessages = data.UseForSystemMessages;
            sc.SmtpEmailAddress = data.SmtpEmailAddress;
            _dataStore.StoreSendConfig(sc);
        }

        /// <summary>
        /// Only the license text is taken from the form; a new entity is created when none is
        /// stored yet.
        /// </summary>
        private void SaveLicenseConfig(LicenseConfigViewModel data)
        {
            LicenseConfig entity = this._dataStore.GetLicenseConfig();
            if (entity == null)
            {
                entity = new LicenseConfig();
            }

            entity.License = data.License;

            this._dataStore.StoreLicenseConfig(entity);
        }

        /// <summary>
        /// The license service is resolved from the container kept by Startup for the Windows
        /// service, not from this module's constructor arguments. A true result sets
        /// SuccessfulUpdated and copies the newly stored license text into the bound model; a false
        /// result sets SuccessfulNotUpdated. An exception leaves both flags false, so the page
        /// shows neither message.
        /// </summary>
        private void RefreshLicense(LicenseConfigViewModel license)
        {
            var licenceService = Startup._containerFromWindowsService.Resolve<ILicenseService>();

            try
            {
                if (licenceService.CheckAndUpdateLicense())
                {
                    license.SuccessfulUpdated = true;

                    var newLicense = this._dataStore.GetLicenseConfig().License;
                    license.License = newLicense;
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
        /// Follows the same paging steps as GetUserOverview, with two differences: the list is
        /// filtered by the logged-in user's id as well as by the search text, and ResetSearch
        /// clears the search before it is used.
        /// </summary>
        private Negotiator GetSendConfigsOverview(IDataStore dataStore)
                                                  {
                                                      SendConfigsViewModel viewModel = 
                                                          this.Bind<SendConfigsViewModel>();

                                                      if (viewModel.CurrentPage < 1)
                                                      {
                                                          viewModel.CurrentPage = 1;
                                                      }
                                                      // Clearing happens before searchText is read, so
                                                      // both the query and the returned model use the
                                                      // empty search.
                                                      if (viewModel.ResetSearch)
                                                      {
                                                          viewModel.SearchText = "";
                                                      }
                                                      string searchText = viewModel.SearchText;

                                                      if (viewModel.NextPage)
                                                      {
                                                          viewModel.CurrentPage = viewModel.CurrentPage + 1;
                                                      }

                                                      if (viewModel.PrevPage)
                                                      {
                                                          viewModel.CurrentPage = viewModel.CurrentPage - 1;
                                                          if (viewModel.CurrentPage < 1)
                                                          {
                                                              viewModel.CurrentPage = 1;
                                                          }
                                                      }

                                                      // As in the user overview, an explicit page replaces
                                                      // the button result and is only bounded from above
                                                      // below.
                                                      if (viewModel.Page.HasValue)
                                                      {
                                                          viewModel.CurrentPage = viewModel.Page.Value;
                                                      }

                                                      Guid userID = NancyHelpers.GetLoggedInUserId(Context);
                                                      int pageSize = Constants.PageSizeSendConfigs; //sendConfig overview specific
                                                      SendConfigsResult res = _dataStore.GetSendConfigs(userID,
                                                                                                       searchText,
                                                                                                       viewModel
                                                                                                           .CurrentPage,
                                                                                                       pageSize);

                                                      List<SendConfigViewModel> sendConfigs = Mapper.Instance.Map<List<SendConfigViewModel>>(res.SendConfigs).ToList();
                                                      // Same ceiling division as the user overview. With
                                                      // no matching configs it is 0, and the page is then
                                                      // set to 0 by the check below.
                                                      int maxPages = (res.RowsTotal + pageSize - 1) / pageSize;

                                                      // A page beyond the last one is clamped to the last
                                                      // one and queried again, so the view never shows an
                                                      // empty page while earlier pages hold results.
                                                      if (viewModel.CurrentPage > maxPages)
                                                      {
                                                          viewModel.CurrentPage = maxPages;
                                                          sendConfigs = Mapper.Instance.Map<List<SendConfigViewModel>>(_dataStore.GetSendConfigs(userID, searchText, viewModel.CurrentPage, pageSize).SendConfigs).ToList();
                                                      }

                                                      List<AvailablePage> availablePages =
                                                          PageHelper.GenerateAvailablePages(maxPages,
                                                                                            viewModel.CurrentPage);

                                                      bool isPrevPageEnabled = viewModel.CurrentPage > 1;
                                                      bool isNextPageEnabled = viewModel.CurrentPage < maxPages;

                                                      // A new model carries only the search text, the
                                                      // configs of this page and the paging state to the
                                                      // view.
                                                      SendConfigsViewModel model = new SendConfigsViewModel()
                                                                                   {
                                                                                       SearchText = searchText,
                                                                                       SendConfigs = sendConfigs,
                                                                                       AvailablePages = availablePages,
                                                                                       IsPrevPageEnabled = isPrevPageEnabled,
                                                                                       IsNextPageEnabled = isNextPageEnabled,
                                                                                       CurrentPage = viewModel.CurrentPage
                                                                                   };

                                                      model.FillUserProperties(Context);
                                                      return View["Config/SendConfigs/index.html", model];
                                                  }

	}
}
