using System;
using System.IO;
using System.Collections;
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
			Hashtable extByMime = new Hashtable(24, .5f);
			extByMime.Add("application/pdf"          , 0);
			extByMime.Add("image/bmp"                , 1);
			extByMime.Add("image/gif"                , 2);
			extByMime.Add("image/jpeg"               , 3);
			extByMime.Add("image/png"                , 4);
			extByMime.Add("image/tiff"               , 5);
			extByMime.Add("application/postscript"   , 6);
			extByMime.Add("application/vnd.hp-PCL"   , 7);
			extByMime.Add("image/svg+xml"            , 8);
			extByMime.Add("text/html"                , 9);
			extByMime.Add("application/xf-layout"    , 10);
			string attachmentExt;
			object extIndex = mimeType != null ? extByMime[mimeType] : null;
			switch (extIndex != null ? (int)extIndex : -1)
			{
				case 0:
					attachmentExt = ".pdf";
					break;
				case 1:
					attachmentExt = ".bmp";
					break;
				case 2:
					attachmentExt = ".gif";
					break;
				case 3:
					attachmentExt = ".jpeg";
					break;
				case 4:
					attachmentExt = ".png";
					break;
				case 5:
					attachmentExt = ".tiff";
					break;
				case 6:
					attachmentExt = ".ps";
					break;
				case 7:
					attachmentExt = ".pcl";
					break;
				case 8:
					attachmentExt = ".svg";
					break;
				case 9:
					attachmentExt = ".html";
					break;
				case 10:
					attachmentExt = ".xlm";
					break;
				default:
					throw new Exception("Can't determine file type for MIME " + mimeType);
			}

			MailMessage message = new MailMessage();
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
				System.IO.File.Delete(temporaryFile);
			}
		}
	}
}
