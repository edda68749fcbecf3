using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using YAXLib;

namespace talriVel.VertecXmlConnector {
    /// <summary>
    /// Represents a [name] = [value] combination. This class automatically decides how to
    /// correctly wrap a value within the soap-message. See parameters for more information.
    /// </summary>
    /// <param name="name">The name of the value. For example lastname. This is parameter only
    ///     applies to fields of Type vcVertecFieldKeyValue.</param>
    /// <param name="value">The value. This value could be of basically any type up to a 
    ///     generic-list. Note that the value of vcVertecFieldList are a string-builder value, which stores all values from a input-list, seperated with ASCII-Character 30.</param>
    /// <param name="fieldType">The fieldType. This property determines the data-type of value. 
    ///     For example if a fieldType of vcVertecFieldKeyValue is specified, the value must be convertable to a string</param>
    public class VertecValue {

        #region Private variables

        /// <summary>
        /// The value that is rendered into the request
        /// </summary>
        private dynamic _value;

        /// <summary>
        /// The connector that provides the encoding and culture settings for request values
        /// </summary>
        private Connector _connector;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the value. For example lastname. This is parameter only
        ///     applies to fields of Type vcVertecFieldKeyValue.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the value. This value could be of basically any type up to a 
        ///     generic-list. Note that the value of vcVertecFieldList are a string-builder value, which stores all values from a input-list, seperated with ASCII-Character 30.
        /// </summary>
        public dynamic Value {
            get { return _value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Converts this VertecValue into a SOAP-Request string
        /// </summary>
        /// <returns>The SOAP-request value as a string according to the fieldDefinition</returns>
        /// <exception cref="VertecXmlConnectorException"></exception>
        internal string GetValueAsSoapString(VertecField fieldDefinition) {
            // The field definition, not the runtime type of the value, decides the format. Because
            // _value is dynamic, a value that does not fit the field type fails only at run time,
            // when the member call is bound.
            switch (fieldDefinition.Type) {
                case VertecFieldType.String:
                case VertecFieldType.Text:
                    // The value is copied into a local so that re-encoding never changes the
                    // stored _value, and repeated calls render the same input.
                    dynamic value = _value;
                    // Re-encoding runs before Unicode normalization and before the split, so both
                    // apply to every entry of a multi-entry value.
                    if (_connector.ShouldConvertRequestToIso8859) {
                        value = VertecEncoding.ChangeUtf8EncodingToVertecTargetEncoding(_connector, value);
                    }
                    if (_connector.GetVertecVersion() == VertecVersion.Unicode) {
                        value = VertecEncoding.NormalizeUnicodeForVertec(_connector, value);
                    }
                    dynamic tmpArr = value.Split('\u001e');
                    if (tmpArr.Length > 1) {
                        var tmpLst = new StringBuilder();
                        foreach (dynamic x in tmpArr) {
                            if (tmpLst.Length > 0) tmpLst.Append('\u001e');
                            tmpLst.Append(new XCData(x).ToString());
                        }
                        return tmpLst.ToString();
                    } else {
                        return new XCData(value).ToString();
                    }
                case VertecFieldType.ObjectReference:
                    // With the "#" format a zero id renders as an empty string, giving
                    // "<objref></objref>".
                    return ("<objref>" + _value.ToString("#") + "</objref>");
                case VertecFieldType.KeyValue:
                    if (fieldDefinition.SubType == VertecFieldSubtype.Uint) {
                        // Name and value are XML-escaped as element text.
                        return "<keyvalue><key>" + new XText(Name).ToString() + "</key><value>" + new XText(_value.ToString()).ToString() + "</value></keyvalue>";
                    } else {
                        return "<keyvalue><key>" + new XText(Name).ToString() + "</key><value>" + new XText(_value.ToString()).ToString() + "</value></keyvalue>";
                    }
                case VertecFieldType.Tag:
                    return "<tag><add>" + new XText(_value.ToString()).ToString() + "</add></tag>";
                case VertecFieldType.Boolean:
                    // The value must be a bool, because it is used directly as a condition.
                    if (_value) {
                        return "1";
                    } else {
                        return "0";
                    }
                case VertecFieldType.Integer:
                    // "#0" always writes at least one digit, so zero renders as "0".
                    return _value.ToString("#0");
                case VertecFieldType.Currency:
                    // Amounts always carry four decimals in the server culture, e.g. 12.5 becomes
                    // "12.5000" with a period separator.
                    return _value.ToString("#0.0000", _connector.XmlServerCultureInfo);
                case VertecFieldType.DateTime:
                    // The pattern writes ISO-style local time with its offset, e.g.
                    // "2020-01-31T14:05:00+01:00". The colons are escaped so the current culture's
                    // time separator cannot replace them.
                    return _value.ToString("yyyy-MM-ddTHH\\:mm\\:sszzz");
                default:
                    throw new VertecXmlConnectorException(string.Format("Cannot render unkown VertecField-Type '{0}'.", fieldDefinition.Type));
            }
        }

        #endregion

        #region Constructors

        public VertecValue(string name, object value, Connector connector) {
            Name = name;
            _value = value;
            _connector = connector;
        }

        #endregion

    }

}
