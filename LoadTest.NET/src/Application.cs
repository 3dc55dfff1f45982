/*
 * Reads a load file of input and output path pairs, one pair per line, and renders each pair as a
 * numbered job on a fixed number of worker threads. The whole file is parsed before any job is
 * queued, and the program returns only after every worker is idle.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace LoadTest.NET {

	class Application {
		private static bool validateCmdLine(string[] args) {
			if(args.Length == 0 || args.Length > 2) {
				return false;
			}
			return true;
		}

		[MTAThread]
		static void Main(string[] args) {
			if(!validateCmdLine(args)) {
				Console.Error.WriteLine("Load test XF.NET library.\n");
				Console.Error.WriteLine("LoadTest.NET.exe loadFile [noThreads]\n");
				Console.Error.WriteLine(" loadFile\tThe input file containing rendering operations.\n\t\tEach rendering operation is specified by a single line\n\t\tin the load file.\n");
				Console.Error.WriteLine(" noThreads\tNumber of simultaneous threads that must process the load file.\n\t\tEach thread will process a single line at a time.\n\t\tThis parameter is optional.\n\nNotes:\nIf relative paths are used, they must be relative to the load file.");
				Console.Error.WriteLine("\nExample:");
				Console.Error.WriteLine(" LoadTest.NET.exe \"C:\\load.txt\" 2\n");
				Console.Error.WriteLine("\nThis command will process load.txt line by line on two separate threads. "+
									 "\nThe following is a possible load.txt file:\n");
				Console.Error.WriteLine("\"C:\\Test1.fo\" \"C:\\Test1.pdf\"");
				Console.Error.WriteLine("\"C:\\Test2.fo\" \"C:\\Test2.pdf\"\n");
				return;
			}
			//parse arguments
			try {
				// The load file is made absolute so that its directory, which parseLoadFile uses
				// to resolve relative paths, is known even when a relative name is given.
				string loadFile = Path.GetFullPath(args[0]);
				int noThreads = 1;
				// A missing or unparsable thread count leaves the default of one, while other
				// failures, such as an unreadable load file, are caught below and only their
				// message is printed.
				try {
					if(args.Length==2) {
						noThreads = int.Parse(args[1]);
					}
				}
				catch(Exception) {
				}
				processFile(loadFile, noThreads);
			}
			catch(Exception e) {
				Console.Error.WriteLine(e.Message);
			}
			
		}

		/// <summary>
		/// Each nonblank line holds two paths, each either wrapped in double quotes or ended by a
		/// space, tab or single quote. For example, in "a b.fo" out.pdf the closing quote gives sep
		/// 7 and file1 a b.fo, and the rest, out.pdf, has no separator, so file2 is all of it.
		/// </summary>
		private static ArrayList parseLoadFile(string loadFile) {
			ArrayList operations = new ArrayList();
			string workingDir = Path.GetDirectoryName(loadFile);

			using(StreamReader loading = new StreamReader(loadFile)) {
				while(loading.Peek()>=0) {
					string file1, file2, line = loading.ReadLine().Trim();
					int sep;
					if(line.Length==0) {
						continue;
					}
					if(line[0]=='"') {
						sep = line.IndexOf('"', 1);
						file1 = line.Substring(1, sep-1).Trim();
					}
					else {
						sep = line.IndexOfAny(" \t'".ToCharArray(), 1);
						file1 = line.Substring(0, sep).Trim();
					}
					line = line.Substring(sep+1).Trim();
					if(line[0]=='"') {
						sep = line.IndexOf('"', 1);
						file2 = line.Substring(1, sep-1).Trim();
					}
					else {
						sep = line.IndexOfAny(" \t'".ToCharArray(), 1);
						if(sep == -1) {
							sep = line.Length;
						}
						file2 = line.Substring(0, sep).Trim();
					}
					// Path.Combine returns a rooted second path unchanged, so absolute entries are
					// kept as they are.
					file1 = Path.Combine(workingDir, file1);
					file1 = Path.GetFullPath(file1);
					file2 = Path.Combine(workingDir, file2);
					file2 = Path.GetFullPath(file2);

					operations.Add(new RenderingOperation(file1, file2, operations.Count+1));
				}
			}

			return operations;
		}

		private static void processFile(string loadFile, int noThreads) {
			ArrayList operations = parseLoadFile(loadFile);
			ThreadPool pool = new ThreadPool(noThreads);
			// execute blocks until a worker is free, so at most noThreads jobs run at once.
			foreach(RenderingOperation op in operations) {
				ThreadStart ts = new ThreadStart(op.run);
				pool.execute(ts);
			}
			pool.waitToFinish();
		}
	}
}
