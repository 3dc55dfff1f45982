/*
 * Adapts a .NET Stream to the COM IStream interface so that native and COM rendering code can read
 * input from it and write output into it. Read, Write, Seek, SetSize and Stat forward to the
 * wrapped stream, and the other members throw. pos is updated after each Read and Seek.
 */
namespace Galvavio.XF {
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;

	internal class IStreamImpl : System.Runtime.InteropServices.ComTypes.IStream {
		private const int STREAM_SEEK_SET = 0;
		private const int STREAM_SEEK_CUR = 1;
		private const int STREAM_SEEK_END = 2;

		private Stream netStream;
		private int pos;

		public IStreamImpl(Stream netStream) {
			this.netStream = netStream;
			this.pos = 0;
		}

		public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) {
			throw new Exception("Clone: The method or operation is not implemented.");
		}

		public void Commit(int grfCommitFlags) {
			throw new Exception("Commit: The method or operation is not implemented.");
		}

		public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) {
			throw new Exception("CopyTo: The method or operation is not implemented.");
		}

		public void LockRegion(long libOffset, long cb, int dwLockType) {
			throw new Exception("LockRegion: The method or operation is not implemented.");
		}

		/// <summary>
		/// Fills pv from index 0 with up to cb bytes. The actual count goes to pcbRead when the
		/// caller supplied that pointer; it may be smaller than cb, and it is 0 at the end of the
		/// stream.
		/// </summary>
		public void Read(byte[] pv, int cb, IntPtr pcbRead) {
			int ret = netStream.Read(pv, 0, cb);
			pos += ret;
			if(pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, ret);
		}

		public void Revert() {
			throw new Exception("Revert: The method or operation is not implemented.");
		}

		/// <summary>
		/// The COM origin codes 0, 1 and 2 map to Begin, Current and End, and any other code throws
		/// before the stream moves. The resulting position is written back as a 64-bit value when
		/// plibNewPosition is non-null.
		/// </summary>
		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) {
			switch(dwOrigin)
			{
				case STREAM_SEEK_SET:
					pos = (int) netStream.Seek(dlibMove, SeekOrigin.Begin);
					break;
				case STREAM_SEEK_CUR:
					pos = (int) netStream.Seek(dlibMove, SeekOrigin.Current);
					break;
				case STREAM_SEEK_END:
					pos = (int) netStream.Seek(dlibMove, SeekOrigin.End);
					break;
				default:
					throw new Exception("Invalid seek origin.");
			}
			if (plibNewPosition != IntPtr.Zero) {
				Marshal.WriteInt64(plibNewPosition, pos);
			}
		}

		public void SetSize(long libNewSize) {
			netStream.SetLength(libNewSize);
		}

		/// <summary>
		/// Only the size field is filled in; every other STATSTG field keeps its default value.
		/// </summary>
		public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) {
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
			pstatstg.cbSize = netStream.Length;
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType) {
			throw new Exception("UnlockRegion: The method or operation is not implemented.");
		}

		/// <summary>
		/// Reports cb as written because Stream.Write either writes every byte or throws.
		/// </summary>
		public void Write(byte[] pv, int cb, IntPtr pcbWritten) {
			netStream.Write(pv, 0, cb);
			if(pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
		}
	}
}
