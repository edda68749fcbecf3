/*
 * Holds one object of a given type: an optional id and an ordered list of named values. SetValue
 * replaces an existing value whose name matches ignoring case. AddValue appends, even when the
 * name is a duplicate. The indexer reads the first value whose name matches ignoring case.
 */
namespace talriVel.VertecXmlConnector
{
    using System.Collections.Generic;
    using System.Linq;
    
    public class VertecObject
    {
        public long? ObjectId { get; private set; }
        public string VertecType { get; private set; }
        public List<VertecValue> Values { get; private set; }

        /// <summary>
        /// Passed to each VertecValue built from a raw object. It stays null when the (id, type)
        /// constructor is used, as GetVertecObject does.
        /// </summary>
        private Connector _connector;

        public VertecObject(Connector connector, string vertecType)
        {
            Values = new List<VertecValue>();
            VertecType = vertecType;
            _connector = connector;
        }

        public VertecObject(long objectId, string vertecType)
        {
            Values = new List<VertecValue>();
            ObjectId = objectId;
            VertecType = vertecType;
        }

        public VertecObject(
            Connector connector,
            string vertecType,
            long objectId) : this(connector, vertecType)
        {
            ObjectId = objectId;
        }

        public VertecObject SetValue(VertecValue value)
        {
            // Find existing value with the same name:
            var foundExistingValue = Values.FirstOrDefault(x => x.Name.ToLowerInvariant() == value.Name.ToLowerInvariant());
            // Replacing in place keeps the value at its original position in the list.
            if (foundExistingValue != null)
            {
                // Replace the existing value with the new one.
                Values[Values.IndexOf(foundExistingValue)] = value;
            }
            else
            {
                Values.Add(value);
            }

            return this;
        }

        public VertecObject SetValue(string name, object value)
        {
            // The dynamic cast makes the VertecValue constructor overload be chosen at run time
            // from the value's actual type.
            VertecValue vertecValue = new VertecValue(name, (dynamic)value, _connector);
            return SetValue(vertecValue);
        }

        public VertecObject AddValue(VertecValue value)
        {
            // Duplicate names are kept here, and the indexer returns the first of them.
            Values.Add(value);
            return this;
        }

        public VertecObject AddValue(string name, object value)
        {
            VertecValue vertecValue = new VertecValue(name, (dynamic)value, _connector);
            return AddValue(vertecValue);
        }
        
        /// <summary>
        /// Get a field value from the result set.
        /// Fieldnames are always lower case since that is what Vertec is usually returning internally.
        /// </summary>
        /// <param name="fieldName">Name of the field to query.</param>
        /// <returns>An object.</returns>
        public dynamic this[string fieldName]
        {
            get
            {
                // Matching ignores case, so obj["Name"] finds a value stored as "name". A missing
                // name throws instead of returning null.
                var foundValue = Values.FirstOrDefault(x => x.Name.ToLowerInvariant() == fieldName.ToLowerInvariant());
                if (foundValue != null)
                {
                    return foundValue.Value;
                }

                throw new VertecXmlConnector.VertecXmlConnectorException(
                    "Field with the name '" + fieldName + "' does not exist in the result set.");
            }
        }
    }
}
