/*
 * Carries the text returned by a Vertec update as one property.
 */
namespace talriVel.VertecXmlConnector
{
    public class VertecUpdateResult
    {
        public string UpdateResultText { get; set; }
    }
}
