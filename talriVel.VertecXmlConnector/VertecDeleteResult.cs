/*
 * Holds the text the server returned for a delete request.
 */
namespace talriVel.VertecXmlConnector
{
	public class VertecDeleteResult
    {
        public string DeleteResultText { get; set; }
    }
}
