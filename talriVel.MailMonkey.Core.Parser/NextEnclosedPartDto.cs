namespace talriVel.MailMonkey.Core.Parser
{
    /// <summary>
    /// Data transfer object for placeholder parsing
    /// </summary>
    class NextEnclosedPartDto
    {
        /// <summary>
        /// Null until assigned, since neither property has an initializer.
        /// </summary>
        internal string Part { get; set; }
        internal string InputString { get; set; }
    }
}
