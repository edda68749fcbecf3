/*
 * Account record: login, password with hash and salt, email, last logon, a VertecId and API token,
 * three admin flags and an enabled flag. IDataStore finds users by VertecId, Guid or login.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class User
    {
        public Guid Id { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string PasswordHash { get; set; }
        public string PasswordSalt { get; set; }
        public string Email { get; set; }
        public DateTime LastLogonAt { get; set; }
        public long VertecId { get; set; }
        public string VertecApiToken { get; set; }
        public bool IsMailMonkeyAdmin { get; set; }
        public bool IsOrderAdmin { get; set; }
        public bool IsTemplateAdmin { get; set; }
        public bool IsEnabled { get; set; }
    }
}
