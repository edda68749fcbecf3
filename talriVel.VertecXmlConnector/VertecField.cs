/*
 * Describes one field a query asks for: its name, its VertecFieldType and, when set, an OCL
 * expression that GenerateSoapQuery sends with the name as its alias.
 */
namespace talriVel.VertecXmlConnector
{
    public class VertecField
    {
        public string Name { get; private set; }
        public VertecFieldType Type { get; private set; }
        public string Expression { get; private set; }
        public bool IsObjectReference { get; private set; }
        internal VertecFieldType SubType { get; set; }

        public VertecField(string name, VertecFieldType type)
        {
            Name = name;
            Type = type;
        }

        public VertecField(string name, VertecFieldType type, string expression) : this(name, type)
        {
            Expression = expression;
        }
    }
}
