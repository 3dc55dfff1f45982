/*
 * Walks an event array and yields only the events whose severity bits all fall within the filter
 * mask. It can also render the passing events as text lines or as a serialized Log. A null array
 * gives an empty enumeration, empty text and XML with no events.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Collections;

namespace Galvavio.XF
{
  class LogSubsetEnumerator : IEnumerator
  {
    private LogEvent[] events;
    private IEnumerator allEnum;
    private Severity filter;

    public LogSubsetEnumerator(LogEvent[] events, Severity filter)
    {
      this.events = events;
      // allEnum stays null for a null array, so MoveNext then returns false at once.
      if (events != null)
        allEnum = events.GetEnumerator();
      this.filter = filter;
    }
    public bool MoveNext()
    {
      if (allEnum != null)
      {
        // Skips events that fail the mask and stops on the next match, so Current then returns
        // that match.
        while (allEnum.MoveNext())
        {
          LogEvent evt = (LogEvent)allEnum.Current;
          if ((filter & evt.severity) == evt.severity)
            return true;
        }
      }
      return false;
    }

    public void Reset()
    {
      allEnum.Reset();   
    }

    public object Current
    {
      get
      {
        return allEnum.Current;
      }
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      if (events != null)
      {
        // for every event build a string
        foreach (LogEvent evt in events)
        {
          // Each match adds LogEvent's "severity: message " followed by "\r\n", so two matches
          // give two lines.
          if ((filter & evt.severity) == evt.severity)
          {
            sb.Append(evt.ToString());
            sb.Append("\r\n");
          }
        }
      }
      return sb.ToString();
    }

    public String xml
    {
      get
      {
        // return an XML representation of the events that pass the filter
        Log log = new Log();
        // FindAll builds a new array in a fresh Log, which leaves the caller's array unchanged.
        log.events = events == null ? null : Array.FindAll(events, evt => (filter & evt.severity) == evt.severity);
        XmlSerializer serializer = new XmlSerializer(typeof(Log));
        StringWriter writer = new StringWriter();
        serializer.Serialize(writer, log);
        return writer.GetStringBuilder().ToString();
      }
    }

  }
}
