/*
 * Sends raw bytes to a Windows printer through the winspool API. The stream, file and string entry
 * points each put the data in unmanaged memory and call SendBytesToPrinter, which opens the
 * printer, starts a document and a page, writes the whole buffer in one WritePrinter call, then
 * ends page and document and closes the printer. A failure along the way surfaces as a
 * Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;

namespace Galvavio.XF.Jobs
{
	internal class RawPrinterHelper
    {
        // Winspool API
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		public class DOCINFOA 
		{
			[MarshalAs(UnmanagedType.LPStr)] public string pDocName;
			[MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
			[MarshalAs(UnmanagedType.LPStr)] public string pDataType;
		}

		[DllImport("winspool.drv", EntryPoint="OpenPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd); 

		[DllImport("winspool.drv", EntryPoint="ClosePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool ClosePrinter(IntPtr hPrinter); 

		[DllImport("winspool.drv", EntryPoint="StartDocPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di); 

		[DllImport("winspool.drv", EntryPoint="EndDocPrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool EndDocPrinter(IntPtr hPrinter); 

		[DllImport("winspool.drv", EntryPoint="StartPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool StartPagePrinter(IntPtr hPrinter); 

		[DllImport("winspool.drv", EntryPoint="EndPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool EndPagePrinter(IntPtr hPrinter); 

		[DllImport("winspool.drv", EntryPoint="WritePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten); 

		[DllImport("kernel32.dll", EntryPoint="GetLastError", ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
			public static extern Int32 GetLastError();



		public static void SendBytesToPrinter(string szPrinterName, string documentName, IntPtr pBytes, Int32 dwCount)
		{
			Int32 dwError = 0, dwWritten = 0;
			IntPtr hPrinter = IntPtr.Zero;
			DOCINFOA di = new DOCINFOA ();
			// Stays false unless WritePrinter itself succeeds, so a failed open, document start or
			// page start also ends in the exception below.
			bool bSuccess = false;

			di.pDocName = documentName;
			// RAW tells the spooler to pass the bytes to the printer unchanged; a null output file
			// sends them to the printer rather than a file.
			di.pDataType = "RAW";
			di.pOutputFile = null;

			if (OpenPrinter(szPrinterName, out hPrinter, IntPtr.Zero))
			{
				if (StartDocPrinter(hPrinter, 1, di))
				{
					if (StartPagePrinter(hPrinter))
					{
						bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
						// Each successful Start call is matched by its End call, and the printer
						// is closed whenever it was opened, even when writing failed.
						EndPagePrinter(hPrinter);
					}
					EndDocPrinter(hPrinter);
				}
				ClosePrinter(hPrinter);
			}
			if (bSuccess)
				return;

			dwError = GetLastError();
			throw new Win32Exception(dwError);
		}
        
		
		public static void SendFileToPrinter(string szPrinterName, string documentName, string szFileName)
		{
			using (FileStream fs = new FileStream(szFileName, FileMode.Open))
				SendStreamToPrinter(szPrinterName, documentName, fs);
		}

		public static void SendStreamToPrinter(string szPrinterName, string documentName, Stream fs)
		{
			// The stream is read from its current position into one array sized by Length, so it
			// must support Length; Convert.ToInt32 throws OverflowException for lengths beyond int
			// range.
			BinaryReader br = new BinaryReader(fs);
			Byte [] bytes = new Byte[fs.Length];
			IntPtr pUnmanagedBytes = IntPtr.Zero;
			int nLength = Convert.ToInt32(fs.Length);

			bytes = br.ReadBytes(nLength);
			// The unmanaged copy is freed in finally even if printing throws.
			pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
			try
			{
				Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
				SendBytesToPrinter(szPrinterName, documentName, pUnmanagedBytes, nLength);
			}
			finally
			{
				Marshal.FreeCoTaskMem(pUnmanagedBytes);
			}
		}

		public static void SendStringToPrinter(string szPrinterName, string documentName, string szString)
		{
			IntPtr pBytes;
			Int32 dwCount;

			// The count is the character count, so the terminating null that StringToCoTaskMemAnsi
			// adds is not sent.
			dwCount = szString.Length;
			pBytes = Marshal.StringToCoTaskMemAnsi(szString);
			try
			{
				SendBytesToPrinter(szPrinterName, documentName, pBytes, dwCount);
			}
			finally
			{
				Marshal.FreeCoTaskMem(pBytes);
			}
		}
    }
}
