/*
 * Lets an integer be stored in XML as lowercase hex text. The serializer ignores Value, and
 * HexValue, written as element "Value", converts in both directions.
 */
using System.Globalization;
using System.Xml.Serialization;

namespace DataServer.LocalApp
{
    public class ViewAsHex
    {
        private int _value;

        [XmlIgnore]
        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [XmlElement(ElementName = "Value")]
        public string HexValue
        {
            get
            {
                return Value.ToString("x");
            }
            set
            {
                Value = int.Parse(value, NumberStyles.HexNumber);
            }
        }
    }
}
