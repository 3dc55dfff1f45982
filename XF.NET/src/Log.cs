/*
 * Holds engine log events and returns them whole or filtered by severity, as text or as XML. Log
 * owns the event array. Filter wraps that same array, without a copy, in a LogSubset. Both pass
 * the array and a severity mask to LogSubsetEnumerator, which does the filtering for enumeration,
 * ToString and xml.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Galvavio.XF
{
	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]
	public class LogEvent 
	{
		[XmlAttribute("severity")]
		public Severity severity;
		[XmlAttribute("message")]
		public string message;

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Each event renders as "Severity: message " with a trailing space, and the
			// enumerator's ToString then adds a CRLF after each one.
			sb.AppendFormat("{0}: {1} ", severity, message);
			return sb.ToString();
		}
	}


	// XmlRoot stays before Obsolete: XmlSerializer stops reading a type's attributes at Obsolete.
	[XmlRootAttribute("log", Namespace="http://www.galvavio.com/xlog")]
	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]
	public class Log
	{
		[XmlElement("event")]
		public LogEvent[] events=null;
		public bool IsEmpty()
		{ 
			// A null array and an empty array both count as empty, and severity is not checked
			// here, unlike LogSubset.IsEmpty.
			return ( events == null || events.Length == 0);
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

		/// <summary>
		/// XML representation of the Log.
		/// </summary>
		public string xml
		{
			get
			{
				return new LogSubsetEnumerator(this.events, Severity.All).xml;
			}
		}
	}

	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]	
	public class LogSubset
	{
		private Severity filter;
		private LogEvent[] events;
		public LogSubset(Log log, Severity filter)
		{
			// Only the array reference is kept, so a new array assigned to the Log later is not
			// seen by this subset.
			this.events = log.events;
			this.filter = filter;
		}
		public IEnumerator GetEnumerator()
		{
			return new LogSubsetEnumerator(this.events, this.filter);
		}
		public bool IsEmpty()
		{
			if (events != null)
			{
				foreach (LogEvent evt in events)
				{
					// The test holds when every bit of the event's severity is also set in the
					// filter. With filter 0b0110, severity 0b0010 passes and 0b0011 does not.
					if ((this.filter & evt.severity) == evt.severity)
						return false;
				}
			}
			return true;
		}

		public override string ToString()
		{
			return new LogSubsetEnumerator(events, filter).ToString();
		}

		/// <summary>
		/// XML representation of the LogSubset.
		/// </summary>
		public string xml
		{
			get
			{
				return new LogSubsetEnumerator(this.events, this.filter).xml;
			}
		}
	}

	class LogSubsetEnumerator : IEnumerator
	{
		private LogEvent[] events;
		private IEnumerator allEnum;
		private Severity filter;

		public LogSubsetEnumerator(LogEvent[] events, Severity filter)
		{
			this.events = events;
			if (events != null)
				allEnum = events.GetEnumerator();
			this.filter = filter;
		}

		public bool MoveNext()
		{
			if (allEnum == null) return false;
			// Events that fail the mask are skipped, so Current only ever holds a matching event.
			while (allEnum.MoveNext())
			{
				LogEvent le = (LogEvent)allEnum.Current;
				if ((filter & le.severity) != le.severity)
					continue;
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

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			if (events != null)
			{
				foreach (LogEvent evt in events)
				{
					if ((filter & evt.severity) != evt.severity)				
						continue;
					sb.Append(evt.ToString());
					sb.Append("\r\n");
				}
			}
			return sb.ToString();
		}

		public string xml
		{
			get
			{
				Log log = new Log();
				// Matching events go into a new Log, so filtered and unfiltered output share the
				// same root and namespace.
				log.events = events == null ? null : Array.FindAll(events, evt => (filter & evt.severity) == evt.severity);
				XmlSerializer serializer = new XmlSerializer(typeof(Log));
				StringWriter stringWriter = new StringWriter();
				serializer.Serialize(stringWriter, log);
				// StringWriter reports UTF-16, so the XML declaration names that encoding.
				return stringWriter.GetStringBuilder().ToString();
			}
		}
	}
}
