/*
 * Appends one line per call to the master log file from Settings; if that name is null, every Log
 * call does nothing. The file is opened, written, flushed and closed on each call, with
 * FileShare.ReadWrite so other writers can share it. The overloads format their arguments and
 * funnel into Log(severity, msg).
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvavio.XF.Jobs
{
	public class Logger 
	{
		[DllImport("kernel32.dll")]
		static extern int GetCurrentThreadId();
		private string logFileName;

		public Logger() 
		{
			logFileName = Settings.GetMasterLogFileName();
		}

		public void Log(LogSeverity severity, string msg) 
		{
			if(logFileName != null) 
			{
				FileStream f = new FileStream(logFileName,
					FileMode.Append,
					FileAccess.Write,
					FileShare.ReadWrite,
					512,
					false);
				try 
				{
					// Thread id is hex with at least three digits, e.g. 26 becomes 01A; severity
					// is a four-character tag, or empty for other values. Text is written as
					// UTF-16.
					string message = String.Format("JOBS                {0:X03}  {1}  {2} : {3}\r\n",
						GetCurrentThreadId(),
						DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy"),
						ConvertSeverityStr(severity),
						msg);
					byte[] buffer = Encoding.Unicode.GetBytes(message);
					f.Write(buffer, 0, buffer.Length);
					f.Flush();
				} 
				finally 
				{
					f.Close();
				}

			}
		}

		public void Log(LogSeverity severity, String fmt, Object o) 
		{
			Log(severity, String.Format(fmt, o));
		}

		public void Log(LogSeverity severity, String fmt, Object o1, Object o2) 
		{
			Log(severity, String.Format(fmt, o1, o2));
		}

		public void Log(LogSeverity severity, String fmt, Object[] o) 
		{
			Log(severity, String.Format(fmt, o));
		}

		public void Log(Exception e) 
		{
			Log(LogSeverity.Error, e.Message);
		}

		private string ConvertSeverityStr(LogSeverity s) 
		{
			switch(s) 
			{
				case LogSeverity.Information:
					return "INFO";
				case LogSeverity.Error:
					return "ERR ";
				case LogSeverity.Warning:
					return "WARN";
				default:
					return "";
			}
		}
	}
}
