/*
 * Running flag and progress of bounce recognition, which IDataStore's order-log status methods
 * read and write.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class BounceStatus
    {
        public bool BounceRecognitionIsRunning { get; set; }
        public int BounceRecognitionProgress { get; set; }
    }
}
