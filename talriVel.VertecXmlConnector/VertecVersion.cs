namespace talriVel.VertecXmlConnector
{
    /// <summary>
    /// Vertec version.
    /// </summary>
    public enum VertecVersion
    {
        /// <summary>
        /// The non unicode version, single byte encoded.
        /// </summary>
        NonUnicode,
        /// <summary>
        /// The unicode version.
        /// </summary>
        Unicode
    }
}
