/*
 * Base of the replies; Login checks Successful before keeping a token.
 */
namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    public class WebApiResponse
    {
        public bool Successful { get; set; }
    }
}
