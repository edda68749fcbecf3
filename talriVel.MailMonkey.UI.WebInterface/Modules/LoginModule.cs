/*
 * Serves the login form, checks posted credentials and logs users out. GET builds the form's
 * two-factor and Vertec flags from the app config. POST binds the form, validates it and passes
 * username, password and two-factor code to the user mapper. A non-null user gets a
 * forms-authentication login valid for 24 hours and a redirect; otherwise the form is shown again
 * with failure flags and the same config-driven flags.
 */
using Nancy;
using Nancy.Cryptography;
using Nancy.Extensions;
using Nancy.Security;
using Nancy.Authentication.Forms;
using Nancy.Helpers;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Login;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    public class LoginModule : NancyModule
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;
        private IVertecUserMapper _userMapper;
        public LoginModule(ILoggingService loggingService, IDataStore dataStore, IVertecUserMapper userMapper)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
            _userMapper = userMapper;

            Get("Login/", args =>
            {
                var model = new LoginViewModel { };

                var appConfig = dataStore.GetAppConfig();

                model.UseTwoFactor = appConfig.UseTwoFactor;
                // Vertec credentials are offered for every authentication mode except Integrated.
                model.UseVertecAuth = appConfig.AuthenticationMode != MailMonkeyAuthenticationMode.Integrated;

                return View["Login/Login.html", model];
            });
            Get("Login/Logout/", args =>
            {
                return this.LogOutAndRedirect("/");
            });

            Post("Login/", args =>
            {
                var viewModel = this.Bind<LoginViewModel>();
               
                if (viewModel.IsValid())
                {
                    var userDO = _userMapper.Login(viewModel.Username, viewModel.Password, viewModel.TwoFactor);

                    if (userDO != null)
                    {
                        // Local time, 24 hours from the moment of login.
                        var expiry = DateTime.Now.AddHours(24);

                        return FormsAuthentication.UserLoggedInRedirectResponse(this.Context, userDO.Id, expiry, null);
                    }
                }
                // Reached both when the form is invalid and when the mapper returns null, so both
                // cases show the same message.
                viewModel.LoginValidationInfo.Invalid = true;
                viewModel.LoginValidationInfo.CantLogin = true;

                // The flags are set again from the config, replacing any values bound from the
                // posted form.
                var appConfig = dataStore.GetAppConfig();

                viewModel.UseTwoFactor = appConfig.UseTwoFactor;
                viewModel.UseVertecAuth = appConfig.AuthenticationMode != MailMonkeyAuthenticationMode.Integrated;

                return View["Login/Login.html", viewModel];
            });
        }
    }
}
