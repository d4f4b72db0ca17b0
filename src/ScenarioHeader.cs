using System;
using System.Globalization;
using System.Xml;

namespace Lannoro.Scenario
{
    // the header of a scenario archive, stored encrypted in its simstore entry
    sealed class ScenarioHeader
    {
        public Guid guid;
        public int revision;

        public void asXml(XmlWriter w)
        {
            w.WriteStartElement("header");
            w.WriteAttributeString("guid", guid.ToString());
            w.WriteAttributeString("revision", revision.ToString(CultureInfo.InvariantCulture));
            w.WriteEndElement();
        }

        // false when the element or either attribute is missing or malformed
        public bool fromXml(XmlTextReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "header")
                    return Guid.TryParse(reader.GetAttribute("guid"), out guid)
                        && Int32.TryParse(reader.GetAttribute("revision"), NumberStyles.Integer, CultureInfo.InvariantCulture, out revision);
            }
            return false;
        }
    }
}
