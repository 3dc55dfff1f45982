/*
 * Merges several input documents into one output file. Main queues a thread-pool load for each
 * input, and a single assembler worker exports the loaded documents into one shared XFMergeContext
 * in command-line order. Loaders hand finished documents over through the locked loadedDocuments
 * list and an auto-reset event, and the assembler picks them by ordinal, so export order does not
 * depend on which load finishes first. A semaphore sized from the thread count makes Main wait for
 * a free slot before queuing the next load. Main keeps the context alive until the assembler
 * signals finishedEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Galvavio.XF;

namespace Merge.NET
{
    class Program
    {
        // Loaded documents waiting to be merged
        static List<MergeWorkItem> loadedDocuments = new List<MergeWorkItem>();

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Merge.NET - Merge one or more input files in a output file");
                Console.Error.WriteLine("");
                Console.Error.WriteLine("Usage Merge.NET.exe outputFile [-t threadCount] inputFile1, inputFile2 ... inputFileN");
                return;
            }

            // args[0] is always the output path. With "-t", the thread count is args[2] and the
            // inputs start at index 3; otherwise the inputs start at index 1. For example, "out -t
            // 2 a b" gives two threads and the inputs {a, b}.
            string outputFile = Path.GetFullPath(args[0]);
            int threadCount = 1;
            string[] inputFiles;
            if (args[1] == "-t")
            {
                threadCount = int.Parse(args[2]);
                inputFiles = new string[args.Length - 3];
                copyArrayTo(args, inputFiles, 3, args.Length - 3);
            }
            else
            {
                inputFiles = new string[args.Length - 1];
                copyArrayTo(args, inputFiles, 1, args.Length - 1);
            }

            Console.Out.WriteLine("Rendering {0} files on {1} thread(s) in {2}", inputFiles.Length, threadCount, outputFile);

            // Create the XFMergeContext object - it will be passed to every document being converted
            // and represents the output destination for a merge operation
            using (XFMergeContext ctx = new XFMergeContext())
            {
                // Set output format and target file
                ctx.outputFormat = Util.GetOutputFormatFromFileName(outputFile);
                ctx.SetOutput(outputFile);

                // Fire thread to assemble out document async.
                AssembleWorkItem assembleWorkItem = new AssembleWorkItem(ctx, inputFiles.Length, threadCount);
                // The assembler is queued before any load and is given inputFiles.Length, which it
                // counts down to know when every document has been handled.
                System.Threading.ThreadPool.QueueUserWorkItem(assembleDocuments, assembleWorkItem);

                for (int i = 0; i < inputFiles.Length; ++i)
                {
                    string inputFile = Path.GetFullPath(inputFiles[i]);

                    // Fire a render document thread.
                    MergeWorkItem mergeWorkItem = new MergeWorkItem(assembleWorkItem, inputFile, i);
                    // After queuing a load, Main takes a semaphore slot. The count starts at
                    // threadCount - 1 and is released once per exported document. With threadCount
                    // 3, Main queues documents 0, 1 and 2 and then blocks until document 0 is
                    // exported, so at most threadCount documents are loading or waiting for
                    // export. With threadCount 1, each load waits for the previous export.
                    System.Threading.ThreadPool.QueueUserWorkItem(renderDocument, mergeWorkItem);

                    // Wait until the document is done to allow other to be loaded.
                    assembleWorkItem.workers.WaitOne();
                }


                // Wait until the converting is done.
                assembleWorkItem.finishedEvent.WaitOne();
            }
            Console.Out.WriteLine("Done.");
        }


        /// <summary>
        /// Runs on a pool thread for one input and loads it into wi.doc. If loading throws, doc is
        /// disposed and left null, and the item is still handed to the assembler, which treats null
        /// as a document to skip.
        /// </summary>
        static void renderDocument(Object _workItem)
        {
            MergeWorkItem wi = (MergeWorkItem)_workItem;

            Console.Out.WriteLine("{0} - Started {1} ...", wi.ordinal, wi.inputFile);
            try
            {
                wi.doc = new XFDocument();
                wi.doc.LoadUrl(wi.inputFile);

                // Force the doc to finish async parsing.
                wi.doc.GetPageCount();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("{0} - Exception occured during load: {1}", wi.ordinal, ex.ToString());
                if (wi.doc != null)
                {
                    wi.doc.Dispose();
                    wi.doc = null;
                }
            }
            finally 
            {
                // The item is added even after a failed load, so the assembler still counts it and
                // moves past its ordinal; otherwise the assembler would wait for that ordinal
                // forever.
                lock(loadedDocuments)
                {
                    loadedDocuments.Add(wi);
                }

                // The item is added to the list before the event is set, so the assembler finds it
                // when it wakes.
                wi.documentAddedEvent.Set();
            }

            Console.Out.WriteLine("{0} - Loaded {1}", wi.ordinal, wi.inputFile);
        }

        /// <summary>
        /// Exports documents strictly by ordinal, starting at 0. When documentCount reaches zero,
        /// it sets finishedEvent.
        /// </summary>
        static void assembleDocuments(Object _workItem)
        {
            AssembleWorkItem wi = (AssembleWorkItem)_workItem;
            Console.Out.WriteLine("Merge running for {0} files", wi.documentCount);
            int nextOrdinal = 0;
            while (wi.documentCount > 0)
            {
                // Wait for a new document.
                wi.documentAddedEvent.WaitOne();

                // Find a new document.
                MergeWorkItem mergeWI;
                // documentAddedEvent is auto-reset, so several Set calls before one wait collapse
                // into a single wake-up. This loop therefore drains every consecutive ordinal
                // already in the list. A document that arrives ahead of its predecessor stays in
                // the list until that predecessor is added and sets the event again.
                do
                {
                    mergeWI = getNextDocument(nextOrdinal);
                    if (mergeWI != null)
                    {
                        // A null doc marks a failed load: nothing is exported, but the slot is
                        // still released and the count and ordinal still advance.
                        if (mergeWI.doc != null)
                        {
                            Console.Out.WriteLine("{0} - Exporting {1}", mergeWI.ordinal, mergeWI.inputFile);
                            try
                            {
                                mergeWI.doc.ExportTo(wi.ctx);
                            }
                            catch (Exception ex)
                            {
                                Console.Out.WriteLine("{0} - Exception occured during export: {1}", mergeWI.ordinal, ex.ToString());
                            }
                            finally 
                            {
                                // Document is causing problems when not disposed.
                                mergeWI.doc.Dispose();
                                mergeWI.doc = null;
                            }

                            Console.Out.WriteLine("{0} - Done {1}", mergeWI.ordinal, mergeWI.inputFile);
                        }

                        // Document is done, release the worker thread.
                        wi.workers.Release();

                        // Found document, go find the next one.
                        wi.documentCount--;
                        nextOrdinal++;
                    }

                }
                while (mergeWI != null);
            }
            // Main blocks on this event before leaving the using block that disposes ctx, so every
            // export ends before the context is disposed.
            wi.finishedEvent.Set();
        }

        /// <summary>
        /// Searches the list under the same lock the loaders use. It removes and returns the item
        /// with the wanted ordinal, or returns null if that item has not been added yet.
        /// </summary>
        static MergeWorkItem getNextDocument(int nextOrdinal)
        {
            lock (loadedDocuments)
            {
                for (int i = 0; i != loadedDocuments.Count; i++)
                {
                    if (loadedDocuments[i].ordinal == nextOrdinal)
                    {
                        // Save the result.
                        MergeWorkItem retVal = loadedDocuments[i];

                        // Remove from list.
                        loadedDocuments.RemoveAt(i);
                        return retVal;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Copies count elements of src, starting at startIdx, into dest from index 0; dest must
        /// hold at least count elements.
        /// </summary>
        static void copyArrayTo(string[] src, string[] dest, int startIdx, int count)
        {
            for (int i = 0; i != count; i++)
                dest[i] = src[startIdx + i];
        }

        /// <summary>
        /// Per-input state that goes to renderDocument and then, through loadedDocuments, to the
        /// assembler. Its handles and context are the same objects held by the AssembleWorkItem.
        /// </summary>
        class MergeWorkItem
        {
            // CTOR
            public MergeWorkItem(AssembleWorkItem assembleWorkItem, string inputFile, int ordinal)
            {
                this.documentAddedEvent = assembleWorkItem.documentAddedEvent;
                this.workers = assembleWorkItem.workers;
                this.ctx = assembleWorkItem.ctx;
                this.inputFile = inputFile;
                this.ordinal = ordinal;
            }

            // MEMBERS
            public EventWaitHandle documentAddedEvent;
            public Semaphore workers;
            public XFMergeContext ctx;

            public string inputFile;
            /// <summary>
            /// Zero-based position of the input among the input files, which sets its export order.
            /// </summary>
            public int ordinal;

            /// <summary>
            /// Set by the loader, then disposed and cleared by the assembler after export; it is
            /// null if loading failed.
            /// </summary>
            public XFDocument doc;
        }

        /// <summary>
        /// Shared state for the assembler thread; only that thread decrements documentCount.
        /// </summary>
        class AssembleWorkItem
        {
            public Semaphore workers;
            public EventWaitHandle documentAddedEvent;
            public EventWaitHandle finishedEvent;
            public XFMergeContext ctx;
            public int documentCount;

            public AssembleWorkItem(XFMergeContext ctx, int documentCount, int maxRunningDocs)
            {
                this.ctx = ctx;
                this.documentCount = documentCount;
                this.documentAddedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
                this.finishedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
                // The initial count is threadCount - 1 because Main queues a load before each
                // WaitOne, so it blocks only once threadCount documents are outstanding.
                this.workers = new Semaphore(maxRunningDocs - 1, maxRunningDocs);
            }
        }
    }


}
