/*
 * Holds the login form's fields and its validation flags. IsValid checks only Username; Password
 * and TwoFactor are not looked at there.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Login
{
    public class LoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string TwoFactor { get; set; }
        public bool UseTwoFactor { get; set; }
        public bool UseVertecAuth { get; set; }
        /// <summary>
        /// Created with the model, so IsValid can write Invalid without a null check.
        /// </summary>
        public LoginValidationInfo LoginValidationInfo { get; set; } = new LoginValidationInfo();

        internal bool IsValid()
        {
            LoginValidationInfo.Invalid = string.IsNullOrEmpty(Username);
            return !LoginValidationInfo.Invalid;
        }
    }

    public class LoginValidationInfo
    {
        public bool Invalid { get; set; }
        public bool CantLogin { get; set; }
    }
}
