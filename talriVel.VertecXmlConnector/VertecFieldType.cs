namespace talriVel.VertecXmlConnector
{
    /// <summary>
    /// Vertec field type.
    /// </summary>
    public enum VertecFieldType
    {
        /// <summary>
        /// The declared order fixes the implicit values, starting at zero, so new kinds go at the
        /// end.
        /// </summary>
        String,
        Integer,
        Currency,
        Boolean,
        Text,
        DateTime,
        ObjectReference,
        ObjectReferenceList,
        KeyValue,
        Tag,
        Keys,
        Durations
    }

    /// <summary>
    /// The value type of a Keys field (VertecCreateOrUpdate.AddField with subTypeForKeys).
    /// </summary>
    public static class VertecFieldSubtype
    {
        public const VertecFieldType Uint = VertecFieldType.Integer;
    }
}
