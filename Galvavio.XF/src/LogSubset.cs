/*
 * Gives a severity-filtered view of a Log. Enumeration, text and XML are each produced by a new
 * LogSubsetEnumerator that uses the same mask. An event passes only when every bit of its severity
 * lies inside the mask.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

namespace Galvavio.XF
{
  public class LogSubset
  {
    private Severity filter;
    private LogEvent[] events;

    public LogSubset(Log log, Severity filter)
    {
      // Holds the Log's array reference, so a later reassignment of log.events is not seen here.
      this.events = log.events;
      this.filter = filter;
    }
    
    public System.Collections.IEnumerator GetEnumerator()
    {
      return new LogSubsetEnumerator(events, filter);
    }

    public bool IsEmpty()
    {
      // A null event array counts as empty.
      if (events != null)
      {
        foreach (LogEvent evt in events)
        {
          if ((filter & evt.severity) == evt.severity)
            return false;
        }
      }
      return true;
    }

    public override string ToString()
    {
      return (new LogSubsetEnumerator(events, filter)).ToString();
    }

    public String xml
    {
      get
      {
        return (new LogSubsetEnumerator(events, filter)).xml;
      }
    }
  }
}
