/*
 * Login body and reply: LoginRequest is sent with lower-case username and password names, and
 * LoginResponse supplies the token and the expiry that the client compares with DateTime.UtcNow.
 */
using System;

namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    internal class LoginRequest : WebApiRequest
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    internal class LoginResponse : WebApiResponse
    {
        public Guid UserId { get; set; }
        public string Token { get; set; }
        public DateTime ValidUntil { get; set; }
    }
}
