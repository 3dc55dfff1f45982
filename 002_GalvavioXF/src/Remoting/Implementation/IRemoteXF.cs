using System;
using System.Collections;

namespace Galvavio.XF.Remoting.Implementation
{
    [Serializable]
    public class AuxiliaryServerResults
    {
        public string logXml;
    }

    [Serializable]
    public class RemotingProperties
    {
        private InputFormat inputFormat;
        private OutputFormat outputFormat;
        private string baseUrl;
        private int timeoutVal = 0;
        public Hashtable properties = new Hashtable();

        public string BaseUrl
        {
            get { return baseUrl; }
            set { baseUrl = value; }
        }

        public InputFormat InputFormat
        {
            get { return inputFormat; }
            set { inputFormat = value; }
        }

        public OutputFormat OutputFormat
        {
            get { return outputFormat; }
            set { outputFormat = value; }
        }

        public int Timeout
        {
            get { return timeoutVal; }
            set { timeoutVal = value; }
        }
    }
}
