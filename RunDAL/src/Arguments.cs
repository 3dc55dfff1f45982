using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace RunDAL
{
    public class Arguments
    {
        /// <summary>
        /// StringDictionary stores keys in lower case, so lookups ignore case: /JOB and /job name
        /// the same switch.
        /// </summary>
        StringDictionary Parameters;

        public Arguments(string[] Args)
        {
            Parameters = new StringDictionary();
            // Splits into at most three pieces. A leading -, -- or / gives an empty first piece,
            // so "/job:C:\a.xml" yields "", "job", "C:\a.xml"; the limit keeps the drive colon in
            // the value.
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips one optional quote from each end, so "'x'" becomes x.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            foreach (string Txt in Args)
            {
                Parts = Spliter.Split(Txt, 3);
                switch (Parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        // A bare token counts as a value only when a name is waiting for one;
                        // otherwise it is dropped.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter = null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            // A name followed by another name gets "true", which is how flags like
                            // /s are stored.
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter)) 
                                Parameters.Add(Parameter, "true");
                        }

                        // A repeated name keeps its first value; later values are dropped.
                        Parameter = Parts[1];

                        // Remove possible enclosing characters (",')
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (Parameter != null)
            {
                if (!Parameters.ContainsKey(Parameter)) 
                    Parameters.Add(Parameter, "true");
            }
        }

        public string this[string Param]
        {
            get
            {
                // Gives null for a name that was never passed, which Program relies on to detect
                // missing switches.
                return(Parameters[Param]);
            }
            set
            {
                Parameters[Param] = value;
            }
           
        }

        public bool findParameter(string name)
        {
            if (Parameters.ContainsKey(name))
                return true;

            return false;
           
        }
    }
}
