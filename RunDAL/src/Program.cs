/*
 * Runs a DAL job from the command line: switches are parsed by Arguments, the XML job file named
 * by /job is read, and the result is written to an output file. Main stores each option in a
 * static field, deriving the output name from the job file when /out is absent. The job gets Begin
 * with the description and the output stream, then one AddDocumentUrl per /add path in the given
 * order, then End. The finally block closes both streams and, when a log path was given, writes
 * the job's log whether or not processing succeeded.
 */
using Galvavio.XF.DAL;
using System.IO;
using System;


namespace RunDAL
{
    enum LogType { Error, Warning };
    enum LogFormat { XML, PlainText };

    class Program
    {
        static string inputDalXmlFilePath = string.Empty;
        static string outputFilePath = string.Empty;
        static string logFilePath = string.Empty;

        static LogFormat logFormat = LogFormat.XML;

        static string licenseKey = string.Empty;

        static string[] documents = new string[] { };
        

        /// <summary>
        /// Shared by Main and the finally block, which reads its Log after the job has run or
        /// failed.
        /// </summary>
        static MultipartDALJob multiPartDALJob = new MultipartDALJob();

        static bool ignoreMessages = false;

        static void Main(string[] args)
        {
            
            // Main does not stop after the help text; with no arguments the /job check below
            // reports the error and returns.
            if (args.Length == 0)
                printHelp();

             Arguments propertyList = new Arguments(args);

             // StringDictionary lowercases its keys, so lookups such as "s" and "job" match in any
             // case. Silent mode hides only the option messages below; "Done!" and processing
             // errors are still printed.
             if (propertyList.findParameter("s"))
                 ignoreMessages = true;

            if (propertyList["job"] == null)
            {
                if(!ignoreMessages) 
                        printLog(LogType.Error, "Input XML DAL job file! Use /job:jobFile to set this parameter.");

                return;
            }
            else
                inputDalXmlFilePath = propertyList["job"]; 
            
            if (propertyList["out"] == null)
            {
                if(!ignoreMessages) 
                    printLog(LogType.Warning, "Output file parameter is not set! Use /out:outputFile  to set this parameter. Default value was loaded.");

                // Example: a job at C:\jobs\run.xml gives run.pdf, a bare name that resolves
                // against the current directory, not the job's folder.
                outputFilePath = getFileName(inputDalXmlFilePath)+ ".pdf";
            }
            else
                outputFilePath = propertyList["out"];
            
            if (propertyList["log"] == null)
            {
                if(!ignoreMessages) 
                    printLog(LogType.Warning, "Log file parameter is not set! If you want to start logger use /log:logFile  to set logger path parameter.");
             }
            else
                logFilePath = propertyList["log"];
            
            // When given, the value is split on commas, so a path containing a comma cannot be
            // passed, and a trailing comma adds an empty entry.
            if (propertyList["add"] == null)
            {
                if(!ignoreMessages) 
                    printLog(LogType.Warning, "You can additional add some documents at the end of output document by using [/add:docPath1,docPath2,...]. Example: RunDAL.exe /addDocs:\"C:\\FirstDocument.svg,C:\\SecondDocument.fo\"");
            }
            else

                 documents = propertyList["add"].Split(new char[] { ',' });
                
            // The logFormat field keeps its XML default here, so the finally block writes Log.xml
            // rather than Log.
            multiPartDALJob.SetProperty("logFormat", (int)LogFormat.PlainText);
            StreamReader file = new StreamReader(inputDalXmlFilePath);
            FileStream outStream = null;
            string xmlDALJobDescription = file.ReadToEnd();

  

            try
            {
                outStream = new FileStream(outputFilePath, FileMode.Create);
                multiPartDALJob.Begin(xmlDALJobDescription, outStream);
                for (int i = 0; i < documents.Length;i++)
                    multiPartDALJob.AddDocumentUrl(documents[i]);

                multiPartDALJob.End();   
                Console.WriteLine("Done!");

            }
            catch (Exception e)
            {
                Console.WriteLine("An error ocurred during documents processing event!");
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Runs after success or failure, so any log produced before a caught exception is
                // still saved.
                if (file != null)
                { file.Close(); }
 
                if(outStream != null)
                {outStream.Close(); } 
                
                if (logFilePath != String.Empty && logFormat == LogFormat.PlainText)
                    writeLogFile(logFilePath, multiPartDALJob.Log);
                else if (logFilePath != String.Empty && logFormat == LogFormat.XML)
                {
                    writeLogFile(logFilePath, multiPartDALJob.Log.xml);
                }
             
            }

        }

        /// <summary>
        /// Returns the file name without its directory and last extension, e.g. "a.b.xml" gives
        /// "a.b".
        /// </summary>
        private static string getFileName(string filePath)
        {
            FileInfo fi = new FileInfo(filePath);

            try
            {
                int endIndex = fi.Name.Length;
                // Scans back for the last dot; with none, the index drops below zero and the
                // exception reaches the catch.
                do
                    endIndex--;
                while (fi.Name[endIndex] != '.');

                return fi.Name.Substring(0, endIndex);
                
            }
            catch (Exception e)
            {
                // The whole input path comes back, so C:\jobs\run gives C:\jobs\run.pdf beside the
                // job file.
                return filePath;
            }
        }

        /// <summary>
        /// The false argument overwrites an existing log file rather than appending.
        /// </summary>
        private static void writeLogFile(string filePath, string text)
        {
            TextWriter tw = new StreamWriter(filePath, false);

            tw.WriteLine(text);

            tw.Close();
        }

        private static void printLog(LogType logType, string message)
        {
            Console.WriteLine(logType.ToString() + ": " + message);
            Console.WriteLine();
             
        }

        private static void printHelp()
        {
            Console.WriteLine();
            Console.WriteLine("RunDAL - Run a XF DAL (Digital Assembly Line) job.");
            Console.WriteLine("Copyright (c) 2002-2007 Galvavio Software Inc. All rights reserved.");
            Console.WriteLine();
            Console.WriteLine("Usage: RunDAL.exe /job:jobFile [/out:outputFile] [/s] [/log:logFile] [/add:docPath1,docPath2,...]");
            Console.WriteLine();
            Console.WriteLine("/job:jobFile\t\t-Input XML DAL job file.");
            Console.WriteLine("/out:outputFile\t\t-Output file.");
            Console.WriteLine("/log:logFile\t\t-Log file path.");
            Console.WriteLine("/add:docPath1,...\t-Additional documents to append.");
            Console.WriteLine("/s\t\t\t-Silent mode");
            Console.WriteLine();
            Console.WriteLine("Examples");
            Console.WriteLine("\tRunDAL.exe /job:\"C:\\myDALJobFile.xml\"");
            Console.WriteLine("\tRunDAL.exe /job:\"C:\\myDALJobFile.xml\" /out:\"C:\\output.pdf\" /log:\"C:\\Output.txt\"");
            Console.WriteLine("\tRunDAL.exe /job:\"C:\\myDALJobFile.xml\" /out:\"C:\\output.pdf\" /add:\"C:\\Doc1.fo,C:\\Doc2.docx\"");
         }
         
    }
}
