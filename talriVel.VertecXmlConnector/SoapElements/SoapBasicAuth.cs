namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap basic auth. All elements are optional.
    /// </summary>
    public class SoapBasicAuth
    {
        /// <summary>
        /// Gets or sets the auth token.
        /// </summary>
        /// <value>The token.</value>
        public string Token { get; set; }
    }
}
