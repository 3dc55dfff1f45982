using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Several tests change HKLM values that every engine object reads, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XF.Tests
{
    /// <summary>Runs the built programs (bin/ at the root) with mono in a child process.</summary>
    static class Programs
    {
        public static readonly string Bin = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Programs).Assembly.Location), "..", "..", "..", "bin"));

        public class Result
        {
            public string Output, Error;
        }

        public static Result Run(string workDir, string program, params string[] args)
        {
            string arguments = "\"" + Path.Combine(Bin, program) + "\"";
            foreach (string arg in args)
                arguments += " \"" + arg + "\"";
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                Result result = new Result { Output = process.StandardOutput.ReadToEnd() };
                result.Error = error.Result;
                Assert.True(process.WaitForExit(60000), program + " did not end");
                return result;
            }
        }

        /// <summary>A new empty folder for one test's files.</summary>
        public static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xf-tests", Guid.NewGuid().ToString("N"))).FullName;
        }
    }

    /// <summary>
    /// Sets values under an HKLM key for one test and removes them again. Mono keeps a key's values
    /// per spelling of its path (with or without a trailing backslash, as the code reads them) and
    /// writes them to disk late, so both spellings are written and flushed at once.
    /// </summary>
    class RegistryValues : IDisposable
    {
        readonly string[] keys;
        readonly object[] namesAndValues;
        readonly MachineLock machine = new MachineLock();

        public RegistryValues(string key, params object[] namesAndValues)
        {
            keys = new[] { key, key + "\\" };
            this.namesAndValues = namesAndValues;
            Write(true);
        }

        public void Dispose()
        {
            Write(false);
            machine.Dispose();
        }

        void Write(bool set)
        {
            foreach (string key in keys)
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                {
                    for (int i = 0; i < namesAndValues.Length; i += 2)
                        if (set)
                            k.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                        else
                            k.DeleteValue((string)namesAndValues[i], false);
                    k.Flush();
                }
        }
    }
}
