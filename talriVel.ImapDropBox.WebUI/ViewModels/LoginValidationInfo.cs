/*
 * Flags for the login form; Invalid sums up the others, whose setters are internal to this
 * assembly.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class LoginValidationInfo
    {
        public bool Invalid { get; set; }
        public bool UsernameIsInvalid { get; internal set; }
        public bool PasswordIsInvalid { get; internal set; }
        public bool CantLogin { get; internal set; }
    }
}
