/*
 * Returns an activity's content as a string with its document file name, success flag and error
 * text.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class GetActivityContentResponse : LoginDtoResponse
    {
        public string Content { get; set; }
        public string DocumentFileName { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
