/*
 * Holds log events read from XML and lets callers view either all of them or only those whose
 * severity fits a Severity flag mask. Log and LogSubset share one events array, and each builds a
 * fresh LogSubsetEnumerator for enumeration, text and XML. The filtering test therefore lives in
 * the enumerator and in LogSubset.IsEmpty. Neither type implements IEnumerable; foreach works
 * through their public GetEnumerator methods.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Galvavio.XF;

[XmlRoot("log", Namespace = "http://www.galvavio.com/xlog")]
public class Log
{
    [XmlElement("event")] public LogEvent[] events = null;

    public bool IsEmpty()
    {
        return events == null || events.Length == 0;
    }

    public IEnumerator GetEnumerator()
    {
        return new LogSubsetEnumerator(events, Severity.All);
    }

    public LogSubset Filter(Severity severity)
    {
        return new LogSubset(this, severity);
    }

    public override string ToString()
    {
        return new LogSubsetEnumerator(events, Severity.All).ToString();
    }

    public static implicit operator string(Log log)
    {
        return log.ToString();
    }

    public string xml
    {
        get
        {
            return new LogSubsetEnumerator(events, Severity.All).xml;
        }
    }

    public string text
    {
        get { return ToString(); }
    }
}

public class LogSubset
{
    private Severity filter;
    private LogEvent[] events;

    public LogSubset(Log log, Severity filter)
    {
        // Keeps the array held at this moment, so assigning a new array to log.events later
        // doesn't reach this subset.
        events = log.events;
        this.filter = filter;
    }

    public IEnumerator GetEnumerator()
    {
        return new LogSubsetEnumerator(events, filter);
    }

    public bool IsEmpty()
    {
        if (events != null)
        {
            foreach (LogEvent ev in events)
            {
                // Flag test: with filter Warning|Error (6), a Warning event (2) passes because
                // 6&2=2, while an Information event (1) fails because 6&1=0. An event whose
                // severity is 0 passes any filter.
                if ((filter & ev.severity) == ev.severity)
                    return false;
            }
        }

        return true;
    }

    public override string ToString()
    {
        return new LogSubsetEnumerator(events, filter).ToString();
    }

    public string xml
    {
        get
        {
            return new LogSubsetEnumerator(events, filter).xml;
        }
    }
}

internal class LogSubsetEnumerator : IEnumerator
{
    private LogEvent[] events;
    private IEnumerator allEnum;
    private Severity filter;

    public LogSubsetEnumerator(LogEvent[] events, Severity filter)
    {
        this.events = events;
        if (events != null)
        {
            allEnum = events.GetEnumerator();
        }

        this.filter = filter;
    }

    /// <summary>
    /// Skips events outside the filter and stops on the next match, so Current is only meaningful
    /// after MoveNext has returned true.
    /// </summary>
    public bool MoveNext()
    {
        if (allEnum == null)
            return false;
        while (allEnum.MoveNext())
        {
            LogEvent logEvent = (LogEvent) allEnum.Current;
            if ((filter & logEvent.severity) == logEvent.severity)
                return true;
        }

        return false;
    }

    public void Reset()
    {
        allEnum.Reset();
    }

    public object Current
    {
        get { return allEnum.Current; }
    }

    /// <summary>
    /// Writes each matching event on its own CRLF-terminated line; a null array or no matches gives
    /// an empty string.
    /// </summary>
    public override string ToString()
    {
        StringBuilder ret = new StringBuilder();
        if (events != null)
        {
            foreach (LogEvent ev in events)
            {
                if ((filter & ev.severity) == ev.severity)
                {
                    ret.Append(ev.ToString());
                    ret.Append("\r\n");
                }
            }
        }

        return ret.ToString();
    }

    public string xml
    {
        get
        {
            // Wraps the events in a new Log so the output carries the log root and namespace;
            // because it writes to a StringWriter, the XML declaration names utf-16.
            Log log = new Log();
            log.events = events;

            XmlSerializer serializer = new XmlSerializer(typeof(Log));
            StringWriter sw = new StringWriter();
            serializer.Serialize(sw, log);

            return sw.GetStringBuilder().ToString();
        }
    }
}
