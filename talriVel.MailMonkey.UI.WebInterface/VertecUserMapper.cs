/*
 * Authenticates users and keeps the matching local User records. In Integrated mode it checks a
 * BCrypt hash of password plus the user's salt against the local store. In the other mode it
 * checks the credentials against Vertec, either with the user's own login or, for the Post66
 * login, with the configured API token and a two-factor code. It then updates the local user found
 * by Vertec id or creates one. In both paths, while the store holds no users, the first user
 * created gets all admin flags and is enabled.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using System;

namespace talriVel.MailMonkey.UI.WebInterface
{
    public class VertecUserMapper : IVertecUserMapper
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;
        public VertecUserMapper(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
        }

        /// <summary>
        /// Without the Post66 login the connection uses the caller's own credentials. With it, the
        /// app-wide API token from the config is used and username and password are ignored.
        /// </summary>
        public IVertecConnection GetVertecConnection(string username, string password)
        {
            var appConfig = _dataStore.GetAppConfig();
            IVertecConnection vertecConnection;
            if (appConfig.UsePost66Login == false)
            {

                vertecConnection = Helpers.VertecConnectionHelper.GetNewVertecConnection(_loggingService, _dataStore, username, password);
            }
            else
            {
                vertecConnection = Helpers.VertecConnectionHelper.GetNewVertecConnection(_loggingService, _dataStore, appConfig.VertecApiToken);
            }
            return vertecConnection;
        }

        /// <summary>
        /// Requires vertecUser.UserId to have a value, since it is read with .Value. The user is
        /// stored once here and a second time inside UpdateUser, which adds the login time, the
        /// password and the email.
        /// </summary>
        public User CreateUser(string username, string password, VertecUser vertecUser)
        {
            var user = new User();
            user.Id = Guid.NewGuid();

            user.Login = username;
            user.VertecId = vertecUser.UserId.Value;
            user.Email = vertecUser.Email;

            // Bootstrap rule: only when the store is empty does the new user get all three admin
            // flags and IsEnabled. Later users keep the defaults of User, and UserMapper rejects a
            // user who is not enabled.
            if (_dataStore.GetCountOfUsers() < 1)
            {
                user.IsMailMonkeyAdmin = true;
                user.IsOrderAdmin = true;
                user.IsTemplateAdmin = true;
                user.IsEnabled = true;
            }

            _dataStore.StoreUser(user);
            UpdateUser(user, password, vertecUser.Email);
            return user;
        }

        /// <summary>
        /// Returns null when authentication fails. The twoFactor value is only used in Vertec mode
        /// together with the Post66 login.
        /// </summary>
        public User Login(string username, string password, string twoFactor)
        {
            var config = _dataStore.GetAppConfig();

            if (config.AuthenticationMode == MailMonkeyAuthenticationMode.Integrated)
            {
                return LoginInternal(username, password);
            }
            else
            {
                IVertecConnection vertecConnection = GetVertecConnection(username, password);

                VertecUser vertecUser;
                if (config.UsePost66Login == false)
                {
                    vertecUser = vertecConnection.TestVertecLogin(username, password);
                }
                else
                {
                    vertecUser = vertecConnection.TestVertecLoginPost66(username, password, twoFactor, config.VertecApiToken);
                }

                // A Vertec answer without a user id counts as failed. Local records are matched by
                // Vertec id, not by login name.
                if (vertecUser != null && vertecUser.UserId.HasValue)
                {
                    var user = _dataStore.GetUser(vertecUser.UserId.Value);

                    if (user != null)
                    {
                        UpdateUser(user, password, vertecUser.Email);
                        return user;
                    }
                    else
                    {
                        return CreateUser(username, password, vertecUser);
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        private User LoginInternal(string username, string password)
        {
            // On an empty store, the first login of any name creates an enabled full admin. The
            // lookup below then finds this user and checks the same password against the new hash,
            // so the login succeeds.
            if (_dataStore.GetCountOfUsers() < 1)
            {
                var user = new User();
                user.Id = Guid.NewGuid();

                user.Login = username;
                user.IsMailMonkeyAdmin = true;
                user.IsOrderAdmin = true;
                user.IsTemplateAdmin = true;
                user.IsEnabled = true;
                // The first login's password becomes the administrator's password.
                user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password + user.PasswordSalt);

                _dataStore.StoreUser(user);
            }

            var fromDb = _dataStore.GetUser(username);
            if (fromDb == null)
            {
                // An unknown local login with a non-empty password is looked up in Vertec by login
                // name. If it is found, it becomes a local user whose hash is made from this
                // password, so that first login sets the password.
                if (!string.IsNullOrEmpty(password))
                {
                    var vertecConnection = GetVertecConnection(username, password);
                    var vertecUser = vertecConnection.GetVertecUserByLoginname(username);
                    if (vertecUser != null)
                    {
                        var user = CreateUser(username, password, vertecUser);
                        // CreateUser has already stored the user without a hash, and this third
                        // store saves the hash.
                        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password + user.PasswordSalt);
                        _dataStore.StoreUser(user);
                        return user;
                    }
                }

                return null;
            }
            else
            {
                // Users with no local hash, such as those created through the Vertec login path,
                // which never sets PasswordHash, cannot log in in Integrated mode.
                if (string.IsNullOrEmpty(fromDb.PasswordHash))
                {
                    return null;
                }
                else
                {
                    var pw = password + fromDb.PasswordSalt;
                    var verified = BCrypt.Net.BCrypt.Verify(pw, fromDb.PasswordHash);
                    if (verified == false)
                    {
                        return null;
                    }

                    return fromDb;
                }
            }
        }

        /// <summary>
        /// Stamps the login time in UTC, copies the given password and email onto the user, and
        /// writes the record back.
        /// </summary>
        private void UpdateUser(User user, string password, string email)
        {
            user.LastLogonAt = DateTime.UtcNow;
            user.Password = password;
            user.Email = email;
            _dataStore.StoreUser(user);
        }
    }
}
