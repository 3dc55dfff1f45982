/*
 * Renders a job's input into the chosen format and hands the result to the job's output. Execute
 * merges when the input is a MultiFileInput and does a single render otherwise; both paths build
 * the renderer through CreateAndInitializeEngine, which forces PCL when the output is a printer.
 * The output receives the job description as its job name and the renderer's MIME type.
 */
using System;
using System.IO;
using System.Messaging;
using System.Security;
using System.Security.Principal;
using Galvavio.Core;
using XFComLib;

namespace Galvavio.XF.Jobs
{
    /// <summary>
    /// Job designed for rendering documents (XML docs or report definitions)
    /// </summary>
	[Serializable]
	public class RenderingJob : Job
	{
		public enum OutputFormat
		{
			BITMAP = 1, 
			GIF = 2,
			PNG = 3, 
			JPEG = 4, 
			PDF = 5,
			HTML = 7,
			POSTSCRIPT = 8,
			SVG = 9,
			TIFF = 10,
			PCL = 11,
			LAYOUT = 12,
			ZLAYOUT = 14,
			AFP = 13,
			TEXT = 15
		}

		private OutputFormat outputFormat = OutputFormat.PDF;

		public RenderingJob() : base()
		{}

		public OutputFormat OutputFormatType
		{
			get{ return outputFormat; }
			set{ outputFormat = value; }
		}

		public override void Validate()
		{
			base.Validate();
		}

		public override void Execute()
		{
			if (this.Input is MultiFileInput)
				ExecuteMerge();
			else
				ExecuteRender();
		}


		private void ExecuteRender()
		{
			System.IO.Stream istream = null;
			System.IO.Stream ostream = null;

			try
			{
				istream = this.Input.GetInput();
				ostream = new MemoryStream();
				XFRenderer renderer = this.CreateAndInitializeEngine();

				renderer.render(istream, ostream);
				// Rewound so the output reads the rendered bytes from the start; the input stream
				// is closed in finally, including one supplied through StreamInput.
				ostream.Position = 0;
				this.Output.SetOutput(ostream, this.Description, renderer.outputMimeType);
			}
			finally
			{
				if (istream != null)
					istream.Close();
				if (ostream != null)
					ostream.Close();
			}
		}

		private void ExecuteMerge()
		{
			MultiFileInput input = (MultiFileInput)this.Input;
			XFRenderer renderer = this.CreateAndInitializeEngine();
			String tempFile;

			// A file output is written directly by the merge context, so no copy is needed; any
			// other output gets a temporary file that is read back and then deleted.
			if (this.Output is FileOutput)
				tempFile = ((FileOutput)this.Output).Path;
			else
				tempFile = System.IO.Path.GetTempFileName();
			try
			{
				using(XFMergeContext merge = new XFMergeContext())
				{
					merge.outputFormat = renderer.outputFormat;
					merge.setOutput(tempFile);
					foreach(String url in input)
					{
						renderer.loadUrl(url);
						renderer.exportTo(merge);
					}
				
				}

				// This runs after the using block has disposed the merge context.
				if (!(this.Output is FileOutput))
				{
					using (FileStream stm = 
							 new FileStream(tempFile,
											FileMode.Open,
											FileAccess.Read,
											FileShare.Read))
					{
						this.Output.SetOutput(stm,
											  this.Description,
											  renderer.outputMimeType);
					}
				}
			}
			finally
			{
				if (!(this.Output is FileOutput))
				{
					// Delete failures are swallowed, so cleanup never replaces an exception raised
					// by the merge.
					try { File.Delete(tempFile); }
					catch (Exception) {}
				}
				renderer.Dispose();
			}
		}

		private XFRenderer CreateAndInitializeEngine()
		{
			XFRenderer renderer = new XFRenderer();
			// This overwrites the stored format field, so the job keeps PCL afterwards. Only PDF,
			// POSTSCRIPT, TIFF and PCL are passed on; other values leave the renderer's format as
			// it was created.
			if (this.Output is PrinterOutput) this.outputFormat = OutputFormat.PCL;
			switch (outputFormat) 
			{
				case OutputFormat.PDF :
				case OutputFormat.POSTSCRIPT :
				case OutputFormat.TIFF :
					renderer.outputFormat = (XFRenderer.OutputFormat)outputFormat;
					break;
				case OutputFormat.PCL :
					renderer.outputFormat = XFRenderer.OutputFormat.PCL;
					if (this.Output is PrinterOutput)
					{
						renderer.setProperty("UsePrinterDriver", 1);
						renderer.setProperty("JobPrinterDriver", 
							((PrinterOutput)this.Output).PrinterName);
					}
					break;
			}
			return renderer;
		}
	}
}
