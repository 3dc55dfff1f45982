/*
 * Sends job output as raw data to a named printer, using the job name as the spooled document
 * name.
 */
using System;
using System.IO;

namespace Galvavio.XF.Jobs
{
    [Serializable]
    public class PrinterOutput : IJobOutput
    {
        private string printerName="";

		public PrinterOutput()
		{}

		public PrinterOutput(string printerName)
		{
			this.printerName = printerName;
		}

		public string PrinterName
		{
			get { return printerName;}
			set { printerName = value; }
		}
		
		public void Validate()
		{
			if (printerName == "")
				throw new Exception("Printer name must be specified");
		}

		public void SetOutput(Stream data, string jobName, string mimeType)
		{
			// RenderingJob forces the PCL output format whenever its output is this type.
			RawPrinterHelper.SendStreamToPrinter(this.PrinterName, jobName, data);
		}
	}
}
