/*
 * Exposes a managed Stream through the COM UCOMIStream interface, so unmanaged code can read,
 * write, seek and resize it. Read, Write, Seek and SetSize pass straight through to the wrapped
 * stream and report counts and positions through optional out pointers. Stat fills in only the
 * length, and Clone, Commit, CopyTo, LockRegion, UnlockRegion and Revert throw.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Galvavio.Core {
// Class to wrap System.IO.Stream to an IStream
// for use in interop.

    public class NETStreamToStream : UCOMIStream {

        //---------------------------------------
        #region Constants
        //---------------------------------------
        const int STREAM_SEEK_SET = 0;
        const int STREAM_SEEK_CUR = 1;
        const int STREAM_SEEK_END = 2;
        
		#endregion // Constants

        //---------------------------------------
        #region Fields
        //---------------------------------------
        Stream netStream;
        /// <summary>
        /// This holds the position returned by the last Seek; Read and Write move the wrapped
        /// stream without updating it.
        /// </summary>
        long pos;
        
		#endregion // Fields

        //---------------------------------------
        #region Constructors, destructors
        //---------------------------------------
        public NETStreamToStream(Stream netStream) {
            // The wrapped stream is stored as given, so every later call depends on its own
            // position and capabilities.
            this.netStream = netStream;
            pos = 0;
        }
        
		#endregion // Constructors, destructors

        //---------------------------------------
        #region Public
        //---------------------------------------
        public void Clone(out UCOMIStream ppstm) {
            throw new Exception("Clone: The method or operation is not implemented.");
        }

        public void Commit(int grfCommitFlags) {
            throw new Exception("Commit: The method or operation is not implemented.");
        }

        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) {
            throw new Exception("CopyTo: The method or operation is not implemented.");
        }

        public void LockRegion(long libOffset, long cb, int dwLockType) {
            throw new Exception("LockRegion: The method or operation is not implemented.");
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead) {
            // The count can be smaller than cb near the end of the stream and is zero at the end;
            // the actual count is what gets reported.
            int count = netStream.Read(pv, 0, cb);

            // A null pointer means the caller does not want the count, so nothing is written.
            if (pcbRead != IntPtr.Zero) {
                Marshal.WriteInt32(pcbRead, count);
            }
        }

        public void Revert() {
            throw new Exception("Revert: The method or operation is not implemented.");
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) {
            // The COM origin codes 0, 1 and 2 map one to one onto SeekOrigin Begin, Current and
            // End, and any other value throws.
            switch (dwOrigin) {
                case STREAM_SEEK_SET: {
                        pos = netStream.Seek(dlibMove, SeekOrigin.Begin);
                        break;
                    }
                case STREAM_SEEK_CUR: {
                        pos = netStream.Seek(dlibMove, SeekOrigin.Current);
                        break;
                    }
                case STREAM_SEEK_END: {
                        pos = netStream.Seek(dlibMove, SeekOrigin.End);
                        break;
                    }
                default: {
                        throw new Exception("Invalid seek origin.");
                    }
            }

            // The position reported back is the one the managed Seek returned, written as the
            // 64-bit value the caller expects.
            if (plibNewPosition != IntPtr.Zero) {
                Marshal.WriteInt64(plibNewPosition, pos);
            }
        }

        public void SetSize(long libNewSize) {
            // This forwards to SetLength, so growing or truncating follows the wrapped stream's
            // rules and throws if the stream cannot be resized.
            netStream.SetLength(libNewSize);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag) {
            // Only cbSize is set; every other STATSTG field keeps its default, and grfStatFlag is
            // never read.
            pstatstg = new STATSTG();
            pstatstg.cbSize = netStream.Length;
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType) {
            throw new Exception("UnlockRegion: The method or operation is not implemented.");
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) {
            netStream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) {
                // The full requested cb is reported as written because the managed Write returns
                // no count.
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }
		#endregion // Public
    }
}
