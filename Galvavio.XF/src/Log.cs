using System;
using System.Collections;
using System.Xml.Serialization;

namespace Galvavio.XF
{
	/// <summary>
	/// The log of a conversion.
	/// </summary>
	[XmlRoot("log", Namespace="http://www.galvavio.com/xlog")]
	public class Log
	{
    /// <summary>
    /// Each event is written as a repeated "event" element directly under "log", with no wrapper
    /// element.
    /// </summary>
    [XmlElement("event")]
    public LogEvent[] events;

    /// <summary>
    /// Check wether the log is empty.
    /// </summary>
    /// <returns>TRUE if the log contains no events, FALSE otherwise. </returns>
    public bool IsEmpty()
    {
      // A null array and a zero-length array both count as empty.
      return (events == null || events.Length == 0);
    }
    
    /// <summary>
    /// Returns an enumerator that permits iterating over the log events.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
      return new LogSubsetEnumerator(events, Severity.All);

    }

    /// <summary>
    /// Returns a given range of severities of the log.
    /// </summary>
    /// <param name="severity">A ORed value of the severities that should be included.</param>
    public LogSubset Filter(Severity severity)
    {
      // The subset holds the current events array, so a later reassignment of events is not seen
      // by it.
      return new LogSubset(this, severity);
    }

    public override string ToString()
    {
      return (new LogSubsetEnumerator(events, Severity.All)).ToString();
    }

    /// <summary>
    /// A null Log throws NullReferenceException here.
    /// </summary>
    public static implicit operator String(Log log)
    {
      return log.ToString();
    }

    public String xml
    {
      get 
      {
        return (new LogSubsetEnumerator(events, Severity.All)).xml;
      }
    }

    public String text
    {
      get
      {
        return ToString();
      }
    }
	}
  
}
