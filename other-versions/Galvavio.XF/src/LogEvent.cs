/*
 * A log entry made of a severity and a message, read from XML attributes and printed as "Severity:
 * message" with a trailing space.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Galvavio.XF;

public class LogEvent
{
    [XmlAttribute("severity")] public Severity severity;
    [XmlAttribute("message")] public string message;

    public override string ToString()
    {
        StringBuilder sbuf = new StringBuilder();
        sbuf.AppendFormat("{0}: {1} ", severity, message);
        return sbuf.ToString();
    }
}
