/*
 * Moves bytes between managed Stream objects and COM IStream objects, creates an IStream backed by
 * process memory, and turns failing HRESULT codes into COMException carrying the system message
 * text. Both transfer overloads rewind source and destination to the start before copying and
 * again afterwards, so callers get both streams back at offset zero.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using UCOMIStream = System.Runtime.InteropServices.UCOMIStream;

namespace Galvavio.XF
{
	internal class COMUtil
	{
		/// <summary>
		/// Copy chunk size for both transfer directions: 1024 * 100 = 102,400 bytes per read or
		/// write.
		/// </summary>
		private const int TRANSFER_BUFFER_SIZE=1024 * 100;

		private const int FORMAT_MESSAGE_FROM_SYSTEM =0x00001000;
		private const int FORMAT_MESSAGE_IGNORE_INSERTS =0x00000200;

		[DllImport("Ole32.dll", EntryPoint="CreateStreamOnHGlobal")]
		private static extern System.IntPtr CreateStreamOnHGlobal(System.IntPtr hGlobal, int deleteOnRelease, out UCOMIStream stm);
		[DllImport("Kernel32.dll", EntryPoint="FormatMessageW")]
		private static extern int FormatMessageW(
			int dwFlags,
			System.IntPtr lpSource,
			int dwMessageId,
			int dwLanguageId,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpBuffer,
			int nSize,
			System.IntPtr Arguments);
		    
		internal const int STREAM_SEEK_SET = 0;

		/// <summary>
		/// Any nonzero HRESULT throws. The system message goes into a 1024-character buffer and its
		/// last two characters, the trailing line break, are cut; when nc is 0 or 1 the message is
		/// empty.
		/// </summary>
		private static void CheckHResult(int hr)
		{
			if (hr != 0)
			{
				StringBuilder buffer = new StringBuilder(1024);
				int nc = FormatMessageW(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, System.IntPtr.Zero, hr, 1024, buffer, 1024, System.IntPtr.Zero);
				string msg = buffer.ToString(0, nc < 2 ? 0 : nc - 2);
				throw new System.Runtime.InteropServices.COMException(msg, hr);
			}
		}
        
		internal static UCOMIStream CreateStreamOnHGlobal()
		{
			UCOMIStream stm=null;

			// A zero hGlobal makes the call allocate its own memory, and deleteOnRelease 1 frees
			// that memory when the stream is released.
			CheckHResult(CreateStreamOnHGlobal(System.IntPtr.Zero, 1, out stm).ToInt32());
			if (stm == null)  throw new System.Exception("Can not create memory stream");
			return stm;
		}
        
		internal static void transfer(Stream src, UCOMIStream dest)
		{
			int size;
            dest.Seek(0 ,STREAM_SEEK_SET, System.IntPtr.Zero);
            src.Seek(0, SeekOrigin.Begin);

			byte[] buffer = new Byte[TRANSFER_BUFFER_SIZE];

			size = src.Read(buffer, 0, buffer.Length);
        
			byte[] dummy = new Byte[256];
			System.IntPtr dummyWritten = System.IntPtr.Zero;
			while (size > 0 ) 
			{
				dest.Write(buffer, size, dummyWritten);
				size = src.Read(buffer, 0, buffer.Length);  
			}
			// After the data, 256 zero bytes are appended and SetSize then cuts the stream back to
			// the source length; e.g. a 1,000-byte source grows to 1,256 bytes and is set back to
			// 1,000.
			dest.Write(dummy, dummy.Length, dummyWritten);

			dest.SetSize(src.Length);

			dest.Seek(0, STREAM_SEEK_SET, System.IntPtr.Zero);
			src.Seek(0, SeekOrigin.Begin);
		}


		internal static void transfer(UCOMIStream src, Stream dest)
		{
			int size;
			int count;
			System.IntPtr dummyWritten = System.IntPtr.Zero;
        
			src.Seek(0, STREAM_SEEK_SET, System.IntPtr.Zero);
			dest.Seek(0, SeekOrigin.Begin);

			byte[] buffer = new Byte[TRANSFER_BUFFER_SIZE];
			System.Runtime.InteropServices.STATSTG statInfo;
			// The copy length comes from Stat's cbSize, and each pass moves at most one buffer;
			// e.g. 250,000 bytes go as 102,400, 102,400 and 45,200.
			src.Stat(out statInfo, 0);
			size = (int)statInfo.cbSize;

			while (size > 0) 
			{
				count = min(TRANSFER_BUFFER_SIZE, size);
				src.Read(buffer, count, dummyWritten);
				dest.Write(buffer, 0, count);
				size -= count;
			}
			src.Seek(0, STREAM_SEEK_SET, System.IntPtr.Zero);
			dest.Seek(0, SeekOrigin.Begin);
		}

		private static int min(int c1, int c2)
		{
			return c1 < c2 ? c1 : c2;
		}

	}
}
