/*
 * Holds the Graph item id and file name of one listed document.
 */
namespace talriVel.SharePointOnlineConnector
{
  public class SharePointDocument
  {
    public string Id { get;  set; }
    public string Name { get;  set; } 
  }
}
