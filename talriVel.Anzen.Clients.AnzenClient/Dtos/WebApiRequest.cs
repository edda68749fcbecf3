/*
 * Base of the request bodies; Id is sent with each of them and is Guid.Empty unless set.
 */
using System;

namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    public class WebApiRequest
    {
        public Guid Id { get; set; }
    }
}
