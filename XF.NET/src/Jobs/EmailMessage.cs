/*
 * Mails rendered job output as an attachment: the MIME type picks a file extension, the data is
 * copied to a uniquely named temporary file, and that file is attached to a message built from To,
 * From, Subject and Body and sent through SmtpMail. The SMTP server setting is static and forwards
 * to SmtpMail.SmtpServer, so it is shared by every instance.
 */
using System;
using System.IO;
using System.Web.Mail;

namespace Galvavio.XF.Jobs
{
    [Serializable]
    public class EmailMessage : IJobOutput
    {
		public static string SmtpServer
		{
			get
			{
				return SmtpMail.SmtpServer;
			}
			set
			{
				SmtpMail.SmtpServer = value;
			}
		}

        public String To
        {
            get { return to;}
            set { to = value; }
        }
        public String From
        {
            get { return from;}
            set { from = value; }
        }
        public String Body
        {
            get { return body;}
            set { body = value; }
        }
        public String Subject
        {
            get { return subject;}
            set { subject = value; }
        }
		/// <summary>
		/// Only the recipient is checked; an empty From, Subject or Body passes.
		/// </summary>
		public void Validate()
		{
			if (To.Length == 0)
				throw new Exception("Destination email must be specified");
		}

		private string to   = "";
		private string subject = "";
		private string from = "";
		private string body = "";
		public void SetOutput(Stream data, string jobName, string mimeType)
		{
			string attachmentExt;
			// Unknown MIME types throw here, before any temporary file is created.
			switch (mimeType)
			{
				case "application/pdf":
					attachmentExt = ".pdf";
					break;
				case "image/bmp":
					attachmentExt = ".bmp";
					break;
				case "image/gif":
					attachmentExt = ".gif";
					break;
				case "image/jpeg":
					attachmentExt = ".jpeg";
					break;
				case "image/png":
					attachmentExt = ".png";
					break;
				case "image/tiff":
					attachmentExt = ".tiff";
					break;
				case "application/postscript":
					attachmentExt = ".ps";
					break;
				case "application/vnd.hp-PCL":
					attachmentExt = ".pcl";
					break;
				case "image/svg+xml":
					attachmentExt = ".svg";
					break;
				case "text/html":
					attachmentExt = ".html";
					break;
				case "application/xf-layout":
					attachmentExt = ".xlm";
					break;
				default:
					throw new Exception("Can't determine file type for MIME " + mimeType);
			}

			MailMessage message = new MailMessage();
			// A fresh GUID name plus the extension, opened with CreateNew, so an existing file is
			// never overwritten.
			string temporaryFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString()+attachmentExt);
			FileStream wf=new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
			
			try
			{
				byte[] buffer = new byte[1024 * 100];
				int count;

				do
				{
					count = data.Read(buffer, 0, buffer.Length);
					wf.Write(buffer, 0, count);
				} while (count > 0);

				// Closed before attaching so the data is flushed and the exclusive FileShare.None
				// lock is released for the send.
				wf.Close();

				message.To      = this.To;
				message.From    = this.From;
				message.Subject = this.Subject;
				message.Body    = this.Body;
				message.Attachments.Add(new MailAttachment(temporaryFile));
				SmtpMail.Send(message);
			}
			finally
			{
				wf.Close();
				// The temporary file is deleted whether or not sending succeeded; the second Close
				// does nothing on an already closed stream.
				System.IO.File.Delete(temporaryFile);
			}
		}
	}
}
