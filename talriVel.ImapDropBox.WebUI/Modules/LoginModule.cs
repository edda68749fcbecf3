/*
 * Renders the login form and checks posted credentials against the AdminUsername and AdminPassword
 * app settings. The check uses the same rule as PasswordHelper.AreAdminCredentialsCorrect: the
 * username is compared without regard to case and the password exactly. On a match, the user is
 * signed in through Nancy forms authentication and redirected. Otherwise the form is shown again
 * with CantLogin set.
 */
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.ModelBinding;
using System;
using System.Configuration;
using talriVel.ImapDropBox.WebUI.ViewModels;
using talriVel.ImapDropBox.Shared;

namespace talriVel.ImapDropBox.WebUI.Modules
{
    public class LoginModule : NancyModule
    {
        private ILoggingService _loggingService;

        public LoginModule(ILoggingService loggingService)
        {
            _loggingService = loggingService;
            Get("Login/", (parameters) =>
            {
                try
                {
                    var viewModel = new FormsLoginViewModel();                    
                    return View["Login/Login.html", viewModel];
                }
                catch (Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, e);
                    throw;
                }
            });
            Post("Login/",
                (parameters) =>
                {
                    try
                    {
                        var viewModel = this.Bind<FormsLoginViewModel>();
                        if (viewModel.IsValid())
                        {
                            var adminUsername = ConfigurationManager.AppSettings["AdminUsername"];
                            var adminPassword = ConfigurationManager.AppSettings["AdminPassword"];
                            // A missing setting leaves adminUsername null, and ToLowerInvariant
                            // then throws; the catch below logs the exception and rethrows it.
                            if (viewModel.Username.ToLowerInvariant() == adminUsername.ToLowerInvariant() && viewModel.Password == adminPassword)
                            {
                                // The login expires 24 hours after the current local time.
                                var expiresAt = DateTime.Now.AddHours(24);
#pragma warning disable CS0612 // Typ oder Element ist veraltet
                                // Each successful login is given a new random Guid as its user
                                // identifier.
                                return FormsAuthentication.UserLoggedInRedirectResponse(this.Context, Guid.NewGuid(), expiresAt);
#pragma warning restore CS0612 // Typ oder Element ist veraltet
                            }
                        }
                        // Reached for an invalid model and for wrong credentials alike, so the
                        // view cannot tell the two apart.
                        viewModel.LoginValidationInfo.CantLogin = true;
                        return View["Login/Login.html", viewModel];
                    }
                    catch (Exception e)
                    {
                        _loggingService.Log(LogSeverity.Error, e);
                        throw;
                    }
                }
            );
        }
    }
}
