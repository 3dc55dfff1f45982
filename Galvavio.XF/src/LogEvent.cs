using System.Text;
using System.Xml.Serialization;

namespace Galvavio.XF
{
	/// <summary>
	/// An log event emitted during a conversion.
	/// </summary>
	public class LogEvent
	{
		/// <summary>
		/// The severity of the event.
		/// </summary>
    [XmlAttribute("severity")]
    public Severity severity;

		/// <summary>
		/// The text of the message.
		/// </summary>
    [XmlAttribute("message")]
    public string message;

    public override string ToString()
    { 
      StringBuilder sb = new StringBuilder();
      // A trailing space follows the message. A null message gives just "severity: ".
      sb.AppendFormat("{0}: {1} ", severity, message);
      return sb.ToString();
    }
	}
  
}
