/*
 * Login form data whose IsValid requires only a non-empty Username; an empty Password passes, and
 * the result is left in LoginValidationInfo, replaced on every call.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class FormsLoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public LoginValidationInfo LoginValidationInfo { get; set; }

        internal bool IsValid()
        {
            var loginValidationInfo = new LoginValidationInfo();
            bool invalid = false;

            if (string.IsNullOrEmpty(Username))
            {
                invalid = true;
                loginValidationInfo.UsernameIsInvalid = true;
            }

            loginValidationInfo.Invalid = invalid;

            LoginValidationInfo = loginValidationInfo;
            return !invalid;

        }
    }
}
