using System;
using System.Collections.Generic;
using System.IO;
using Compression = System.IO.Compression;

namespace WexInstallerUpdater.Zip
{
    /// <summary>
    /// A zip file on disk, read and written through the framework's System.IO.Compression. Opened
    /// with FileAccess.Read it is read-only; opened with FileAccess.ReadWrite it takes AddFile and
    /// DeleteFile, which are written to the file when it is disposed.
    /// </summary>
    public class ZipArchive : IDisposable
    {
        public enum CompressionMethodEnum
        {
            Stored = 0,
            Deflated = 8
        }

        /// <summary>
        /// The values of bits 1 and 2 of a deflated entry's general purpose flag.
        /// </summary>
        public enum DeflateOptionEnum
        {
            Normal,
            Maximum,
            Fast,
            SuperFast
        }

        private Compression.ZipArchive _archive;
        private List<ZipArchiveItemInfo> _files = new List<ZipArchiveItemInfo>();

        public string ZipFilePath { get; private set; }

        public IEnumerable<ZipArchiveItemInfo> Files
        {
            get { return _files; }
        }

        private ZipArchive(string path, Stream stream, bool readOnly)
        {
            ZipFilePath = path;
            // System.IO.Compression does not expose each entry's method and flag, so they are read
            // from the central directory, which lists the entries in the same order.
            var stored = ReadCentralDirectory(stream);
            _archive = new Compression.ZipArchive(stream, readOnly ? Compression.ZipArchiveMode.Read : Compression.ZipArchiveMode.Update);
            for (int i = 0; i < _archive.Entries.Count; i++)
            {
                _files.Add(new ZipArchiveItemInfo(_archive.Entries[i], (CompressionMethodEnum)stored[i][1], (DeflateOptionEnum)((stored[i][0] >> 1) & 3), _archive.Entries[i].Length));
            }
        }

        public static ZipArchive OpenOnFile(string path, FileMode mode, FileAccess access, FileShare share, bool streaming)
        {
            var stream = new FileStream(path, mode, access, share);
            try
            {
                return new ZipArchive(path, stream, access == FileAccess.Read);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns, for each central directory record, its general purpose flag and compression
        /// method.
        /// </summary>
        private static List<int[]> ReadCentralDirectory(Stream stream)
        {
            var records = new List<int[]>();
            var reader = new BinaryReader(stream);
            // The end of central directory record (22 bytes and a comment) is found from the end.
            long end = stream.Length - 22;
            for (; end >= 0; end--)
            {
                stream.Position = end;
                if (reader.ReadUInt32() == 0x06054b50) break;
            }
            if (end < 0) throw new InvalidDataException("The file is not a zip archive.");
            stream.Position = end + 10;
            int count = reader.ReadUInt16();
            reader.ReadUInt32();
            stream.Position = reader.ReadUInt32();
            for (int i = 0; i < count; i++)
            {
                byte[] header = reader.ReadBytes(46);
                records.Add(new int[] { BitConverter.ToUInt16(header, 8), BitConverter.ToUInt16(header, 10) });
                stream.Position += BitConverter.ToUInt16(header, 28) + BitConverter.ToUInt16(header, 30) + BitConverter.ToUInt16(header, 32);
            }
            stream.Position = 0;
            return records;
        }

        public ZipArchiveItemInfo AddFile(string fileName, CompressionMethodEnum compressionMethod, DeflateOptionEnum deflateOption)
        {
            if (_archive.GetEntry(fileName) != null)
                throw new IOException("An item named " + fileName + " is already in the archive.");

            Compression.CompressionLevel level = Compression.CompressionLevel.Optimal;
            if (compressionMethod == CompressionMethodEnum.Stored)
                level = Compression.CompressionLevel.NoCompression;
            else if (deflateOption == DeflateOptionEnum.Fast || deflateOption == DeflateOptionEnum.SuperFast)
                level = Compression.CompressionLevel.Fastest;

            byte[] contents = File.ReadAllBytes(fileName);
            var entry = _archive.CreateEntry(fileName, level);
            using (var stream = entry.Open())
            {
                stream.Write(contents, 0, contents.Length);
            }
            // The entry's Length is unavailable once it is written, so the file's length goes with it.
            var item = new ZipArchiveItemInfo(entry, compressionMethod, deflateOption, contents.Length);
            _files.Add(item);
            return item;
        }

        public void DeleteFile(string name)
        {
            var item = _files.Find(f => f.Name == name);
            item.Entry.Delete();
            _files.Remove(item);
        }

        public void Dispose()
        {
            _archive.Dispose();
        }

        /// <summary>
        /// One entry of the archive.
        /// </summary>
        public class ZipArchiveItemInfo
        {
            internal Compression.ZipArchiveEntry Entry { get; private set; }

            private long _length;

            internal ZipArchiveItemInfo(Compression.ZipArchiveEntry entry, CompressionMethodEnum compressionMethod, DeflateOptionEnum deflateOption, long length)
            {
                Entry = entry;
                _length = length;
                CompressionMethod = compressionMethod;
                DeflateOption = deflateOption;
            }

            /// <summary>
            /// The entry's full name, folders included.
            /// </summary>
            public string Name
            {
                get { return Entry.FullName; }
            }

            public bool FolderFlag
            {
                get { return Entry.FullName.EndsWith("/") || Entry.FullName.EndsWith("\\"); }
            }

            public DateTime LastModFileDateTime
            {
                get { return Entry.LastWriteTime.DateTime; }
            }

            public CompressionMethodEnum CompressionMethod { get; private set; }

            public DeflateOptionEnum DeflateOption { get; private set; }

            /// <summary>
            /// A read-only stream on the entry's uncompressed data; the entry is opened at the first
            /// read, so until then the stream costs nothing.
            /// </summary>
            public Stream GetStream(FileMode mode, FileAccess access)
            {
                return new EntryStream(Entry, _length);
            }
        }

        private class EntryStream : Stream
        {
            private Compression.ZipArchiveEntry _entry;
            private Stream _stream;
            private long _length;

            public EntryStream(Compression.ZipArchiveEntry entry, long length)
            {
                _entry = entry;
                _length = length;
            }

            private Stream Opened
            {
                get { return _stream ?? (_stream = _entry.Open()); }
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }

            /// <summary>
            /// The entry's uncompressed size.
            /// </summary>
            public override long Length
            {
                get { return _length; }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return Opened.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override void Flush()
            {
                if (_stream != null) _stream.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && _stream != null) _stream.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
