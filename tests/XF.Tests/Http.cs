/*
 * Runs an ASP.NET response against a worker request that keeps the response body in a string and
 * the headers in a dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace XF.Tests
{
    /// <summary>An ASP.NET request whose response body and headers the test can read.</summary>
    class RecordedResponse : SimpleWorkerRequest
    {
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        readonly StringWriter body;
        public readonly HttpResponse Response;

        public RecordedResponse() : this(new StringWriter()) { }

        /// <summary>
        /// The writer handed to the base is the same one Body reads, so response output lands
        /// there.
        /// </summary>
        RecordedResponse(StringWriter body) : base("/", Path.GetTempPath(), "page", "", body)
        {
            this.body = body;
            Response = new HttpContext(this).Response;
        }

        public string Body => body.ToString();

        /// <summary>
        /// Known headers arrive as an index and are stored under their name; a repeated header
        /// keeps its last value.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) => Headers[GetKnownResponseHeaderName(index)] = value;

        public override void SendUnknownResponseHeader(string name, string value) => Headers[name] = value;
    }
}
