/*
 * Reads and writes a binary record file laid out as one packed Header followed by a run of equally
 * sized FrameData frames, converting each to and from bytes through StructureHelper. Opening for
 * Write writes a placeholder header and records where frames start; WriteNext appends frames, and
 * Close rewrites the header with the final size and frame count after validating it. Opening for
 * Read loads and validates the header and seeks to the first frame, after which ReadNext and Read
 * return frames in order or by index. The stream, access mode, header and current frame index are
 * shared state, and Close or a failed Open resets all of them.
 */
using System;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Gardenor.Common.Helpers
{
    /// <summary>
    /// Represents a file record.
    /// </summary>
    /// <typeparam name="DataInformation">Contains the record's information.</typeparam>
    /// <typeparam name="FrameData">Contains the frame's information.</typeparam>
    public class FileRecordHelper<DataInformation, FrameData> : IDisposable
        where DataInformation : struct
        where FrameData : struct
    {
        /// <summary>
        /// Represents the size in bytes of extension.
        /// </summary>
        private const int ExtensionSize = 4;


        #region Private Fields

        /// <summary>
        /// Size of the header part.
        /// </summary>
        private static readonly int headerSize = Marshal
            .SizeOf(new Header());

        /// <summary>
        /// Size of the data frame.
        /// </summary>
        private static readonly int frameSize = Marshal
            .SizeOf(typeof (FrameData));

        /// <summary>
        /// Contains file's extension.
        /// </summary>
        private readonly byte[] extension;

        /// <summary>
        /// FileStream object.
        /// </summary>
        private FileStream FileStream = null;

        /// <summary>
        /// Current stream availability.
        /// </summary>
        private FileAccess mode = FileAccess.ReadWrite;

        /// <summary>
        /// File's header.
        /// </summary>
        private Header header = new Header();

        /// <summary>
        /// Current index.
        /// </summary>
        private int index = 0;

        #endregion


        /// <summary>
        /// Represents the file's header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Header
        {
            /// <summary>
            /// File's type indicator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ExtensionSize)]
            public byte[] Extension;

            /// <summary>
            /// Offset to start of data.
            /// </summary>
            public uint DataOffset;

            /// <summary>
            /// Represents the record's timestamp.
            /// </summary>
            public long DateTime;

            /// <summary>
            /// Represents the frame's quantity.
            /// </summary>
            public uint FrameCount;

            /// <summary>
            /// Represents data playback framerate.
            /// </summary>
            public double Fps;

            /// <summary>
            /// Represents the file's size.
            /// </summary>
            public uint FileSize;

            /// <summary>
            /// Record's information.
            /// </summary>
            public DataInformation Information;


            /// <summary>
            /// File's default header.
            /// </summary>
            public static Header Default
            {
                get
                {
                    // Value assigned after Close or a failed Open, so the header of the last file
                    // does not linger; Fps is NaN here as in every header this class writes.
                    Header header = new Header();
                    header.DataOffset = 0;
                    header.DateTime = 0;
                    header.FileSize = 0;
                    header.Fps = double.NaN;
                    header.FrameCount = 0;
                    header.Information = new DataInformation();
                    header.Extension = null;

                    return header;
                }
            }
        }


        /// <summary>
        /// Tracking for disposing.
        /// </summary>
        private bool isDisposed = false;


        /// <summary>
        /// Initializes a new instance of the FileRecordHelper.
        /// </summary>
        /// <param name="extension">Extension of the file (max. 3 bytes).</param>
        public FileRecordHelper(string extension)
        {
            // GetExtension turns the text into the four header bytes, for example "dat" into '.',
            // 'D', 'A', 'T', and throws ArgumentException when the text is too long or has a
            // character that is not a letter or digit.
            this.extension = GetExtension(extension);
            isDisposed = false;
        }


        #region Public Methods

        /// <summary>
        /// Opens the record.
        /// </summary>
        /// <param name="filename">Pathname of the file.</param>
        /// <param name="mode">File access mode.</param>
        public void Open(string filename, FileAccess mode)
        {
            // Opening again closes the current file first, which in Write mode also finalizes that
            // file's header.
            if (FileStream != null)
            {
                Close();
            }

            try
            {
                switch (mode)
                {
                    case FileAccess.Read:
                        this.mode = mode;
                        FileStream = File.OpenRead(filename);

                        long fileSize = FileStream.Length;

                        // A file shorter than the header cannot hold a valid record, and this
                        // guard lets the read below fill the whole header buffer.
                        if (fileSize < headerSize)
                            throw new Exception("File size checking failed.");

                        byte[] headerBlock = new byte[headerSize];

                        FileStream.Read(headerBlock, 0, headerSize);
                        header = StructureHelper.BytesToStructure<Header>(headerBlock);

                        // Rejects files whose extension bytes differ from this instance's, or
                        // whose stored size or frame count does not match the actual length, such
                        // as a truncated file.
                        if (!CheckHeader())
                            throw new Exception("File header checking failed.");

                        // Moving to DataOffset keeps the stream position in step with index 0,
                        // which ReadNext and Read depend on.
                        FileStream.Seek(header.DataOffset, SeekOrigin.Begin);
                        index = 0;
                        break;

                    case FileAccess.Write:
                        this.mode = mode;
                        FileStream = File.Create(filename);

                        // The extension is copied into a new array, so the header does not share
                        // the instance's array; DataOffset and FrameCount are placeholders until
                        // Close.
                        Header defaultHeader = new Header();
                        defaultHeader.Extension = new byte[] { this.extension[0], this.extension[1], this.extension[2], this.extension[3] };
                        defaultHeader.DataOffset = 0;
                        defaultHeader.DateTime = System.DateTime.Now.Ticks;
                        defaultHeader.FrameCount = 0;
                        defaultHeader.Fps = double.NaN;
                        // A file with no frames yet is exactly one header long.
                        defaultHeader.FileSize = (uint)headerSize;

                        header = defaultHeader;
                        
                        byte[] headerBytes = StructureHelper.StructureToBytes<Header>(header);
                        FileStream.Write(headerBytes, 0, headerBytes.Length);

                        // After the header is written, Position equals headerSize, so frames start
                        // there; this offset stays in memory until Close writes it to disk.
                        header.DataOffset = (uint)FileStream.Position;
                        index = 0;
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception)
            {
                // FileStream may still be null if creating or opening the file failed, so errors
                // from this cleanup are swallowed and the original exception is rethrown after the
                // state is reset.
                try { FileStream.Close(); FileStream.Dispose(); }
                catch { }

                FileStream = null;
                this.mode = FileAccess.ReadWrite;
                header = Header.Default;

                throw;
            }
        }

        /// <summary>
        /// Closes the record.
        /// </summary>
        public void Close()
        {
            if (FileStream != null)
            {
                try
                {
                    switch (this.mode)
                    {
                        case FileAccess.Write:
                            // The position after the last WriteNext marks the end of the data;
                            // with a header of H bytes, frameSize 16 and three frames, FileSize
                            // becomes H + 48 and FrameCount 3, which satisfies the DataOffset +
                            // FrameCount * frameSize test in CheckHeader.
                            header.FileSize = (uint)FileStream.Position;
                            header.FrameCount = (uint)index;
                            header.Fps = double.NaN;

                            if (!CheckHeader())
                                throw new Exception("File header checking failed.");

                            // The header has a fixed size, so rewriting it at offset 0 overwrites
                            // only the placeholder and leaves the frames intact.
                            FileStream.Seek(0, SeekOrigin.Begin);

                            byte[] headerBytes = StructureHelper.StructureToBytes<Header>(header);
                            FileStream.Write(headerBytes, 0, headerBytes.Length);

                            FileStream.Flush();
                            break;

                        case FileAccess.Read:
                            break;
                    }
                }
                finally
                {
                    // Runs even when the header check throws, so the stream is always released and
                    // the state reset while the exception still reaches the caller.
                    FileStream.Close();
                    FileStream.Dispose();

                    FileStream = null;
                    this.mode = FileAccess.ReadWrite;
                    header = Header.Default;
                }
            }
        }

        /// <summary>
        /// Data record's information.
        /// </summary>
        public DataInformation Information
        {
            get
            {
                // Information can only be read from an opened Read file and only set on a Write
                // file; a value set before Close is stored in the final header.
                if (mode == FileAccess.Read)
                    return this.header.Information;
                else
                    throw new NotImplementedException();
            }
            set
            {
                if (mode == FileAccess.Write)
                    this.header.Information = value;
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads data from the data record.
        /// </summary>
        /// <param name="data">Returned data.</param>
        public void ReadNext(out FrameData data)
        {
            // Reads at the current stream position without seeking, so it assumes the position
            // matches index.
            byte[] tmp = new byte[frameSize];
            FileStream.Read(tmp, 0, frameSize);

            ++index;
            data = StructureHelper.BytesToStructureLite<FrameData>(tmp);
        }

        /// <summary>
        /// When the requested frame is the next one no seek is made; otherwise the stream moves to
        /// DataOffset + frameSize * index, for example to H + 80 for frame 5 with 16-byte frames.
        /// </summary>
        public void Read(int index, out FrameData data)
        {
            if (this.index == index)
            {
                ReadNext(out data);
                return;
            }

            FileStream.Seek(header.DataOffset + frameSize * index, SeekOrigin.Begin);
            this.index = index;

            ReadNext(out data);
        }

        /// <summary>
        /// Writes next data to the data record.
        /// </summary>
        /// <param name="data">Data to be written.</param>
        public void WriteNext(FrameData data)
        {
            // Appends at the current position; the count kept in index becomes FrameCount when
            // Close runs.
            byte[] tmp = StructureHelper.StructureToBytesLite<FrameData>(data);
            FileStream.Write(tmp, 0, tmp.Length);

            ++index;
        }

        /// <summary>
        /// Only the next sequential index can be written; any other index throws
        /// NotImplementedException.
        /// </summary>
        public void Write(int index, FrameData data)
        {
            if (this.index == index)
            {
                WriteNext(data);
                return;
            }

            throw new NotImplementedException();
        }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// Implementation of IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        #region Public Properties

        public DateTime CreateDateTime
        {
            // Ticks come from the time of a Write Open or from the loaded header; after Close the
            // header is Default, so this gives DateTime.MinValue.
            get { return new DateTime(this.header.DateTime); }
        }

        public int FrameCount
        {
            // In Write mode this stays 0 until Close, and Close then resets the header, so the
            // value is only meaningful for a file opened for Read.
            get { return (int)this.header.FrameCount; }
        }

        #endregion


        #region Finalize and Dispose

        ~FileRecordHelper()
        {
            // The finalizer passes false, so it does not touch the managed FileStream.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            if (disposing)
            {
                // Errors from Close, such as a failed header check, are ignored while disposing,
                // and the stream is disposed below if Close left it open.
                try { Close(); }
                catch { }

                if (FileStream != null)
                {
                    FileStream.Dispose();
                    FileStream = null;
                }
            }

            isDisposed = true;
        }

        #endregion


        #region Private Methods
        private bool CheckHeader()
        {
            // All four extension bytes must match, including the leading '.' that GetExtension
            // inserts.
            for (int i = 0; i < ExtensionSize; ++i)
                if (header.Extension[i] != this.extension[i])
                    return false;

            if (header.FileSize != FileStream.Length)
                return false;

            if (header.DataOffset + header.FrameCount * frameSize != header.FileSize)
                return false;

            // An offset below headerSize would place frames on top of the header.
            if (header.DataOffset < headerSize)
                return false;

            return true;
        }

        /// <summary>
        /// A null extension yields a new array whose bytes are left unset; otherwise at most three
        /// characters fit after the '.', so "bin" gives '.', 'B', 'I', 'N' and "ab" leaves the last
        /// byte unset.
        /// </summary>
        private static byte[] GetExtension(string ext)
        {
            byte[] extension = new byte[ExtensionSize];

            if (ext == null)
                return extension;

            if (ext.Length + 1 > extension.Length)
                throw new ArgumentException();

            extension[0] = (byte)'.';

            for (int i = 0; i < ext.Length; ++i)
            {
                if (!char.IsLetterOrDigit(ext[i]))
                    throw new ArgumentException();

                // Letters are upper-cased with the invariant culture, so "dat" and "DAT" produce
                // the same bytes on any machine.
                extension[i + 1] = (byte)(char.ToUpper(ext[i], CultureInfo.InvariantCulture));
            }

            return extension;
        }
        #endregion
    }

    /// <summary>
    /// Callback signature reporting progress as a current value against a maximum value.
    /// </summary>
    public delegate void ProgressHandler(int currentValue, int maxValue);
}
