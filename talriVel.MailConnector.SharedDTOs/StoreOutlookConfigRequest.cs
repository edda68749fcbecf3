/*
 * Stores a named configuration string of a given type. It carries separate admin credentials in
 * addition to the inherited login.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class StoreOutlookConfigRequest : LoginDtoRequest
    {
        public string Name { get; set; }

        public string AdminName { get; set; }

        public string AdminPassword { get; set; }

        public string Type { get; set; }

        public string Configuration { get; set; }
    }
}
