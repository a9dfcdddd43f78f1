using System;
using System.IO;

namespace WexInstallerUpdater.Zip
{
    /// <summary>
    /// Item of a file contained inside a ZipFile
    /// </summary>
    public class ZipFileItem
    {
        #region Fields...
        /// <summary>
        /// Opened once in the constructor and closed at the end of a file extraction or when an
        /// extraction fails; nothing here reopens it.
        /// </summary>
        private Stream _zipFileStream;

        private bool _extractOperationCanceled = false;
        #endregion
        #region Properties...
        /// <summary>
        /// File name without directory
        /// </summary>
        public string Name
        {            
            get;
            private set;
        }
        /// <summary>
        /// File size in bytes
        /// </summary>
        public Int64 FileSize
        {
            // Taken from the entry stream's Length when the item is built. Extract copies at most
            // this many bytes.
            get;
            private set;
        }
        /// <summary>
        /// Date of last modification
        /// </summary>
        public DateTime LastModified
        {
            get;
            private set;
        }
        /// <summary>
        /// If the file represents a directory
        /// </summary>
        public bool IsDirectory
        {
            get;
            private set;
        }
        /// <summary>
        /// Compression method used to store this file
        /// </summary>
        public CompressionMethod CompressionMethod
        {
            get;
            private set;
        }
        /// <summary>
        /// Compression level used to store this file
        /// </summary>
        public CompressionLevel CompressionLevel
        {
            get;
            private set;
        }
        /// <summary>
        /// The full file path of the file containing this item
        /// </summary>
        public string ParentZipFileName
        {
            get;
            private set;
        }
        #endregion
        #region Constructor...
        /// <summary>
        /// Constructor for internal use. Used by the ZipFile class.
        /// </summary>
        public ZipFileItem(ZipArchive.ZipArchiveItemInfo fromZipArchiveItemInfo, ZipFile parentZipFile)
        {
            // A null parent leaves an empty file name rather than failing.
            ParentZipFileName = (parentZipFile != null) ? parentZipFile.ZipFilePath : String.Empty;
            Name = fromZipArchiveItemInfo.Name;
            _zipFileStream = fromZipArchiveItemInfo.GetStream(FileMode.Open, FileAccess.Read);
            FileSize = _zipFileStream.Length;
            IsDirectory = fromZipArchiveItemInfo.FolderFlag;
            LastModified = fromZipArchiveItemInfo.LastModFileDateTime;
            CompressionMethod = GetCompressionMethod(fromZipArchiveItemInfo.CompressionMethod);
            CompressionLevel = GetCompressionLevel(fromZipArchiveItemInfo.DeflateOption);
        }
        #endregion
        #region Static Methods...
        /// <summary>
        /// Converts the CompressionMethod enum from the ZipArchive class
        /// </summary>
        /// <param name="compMethod">CompressionMethod enum from ZipArchive</param>
        /// <returns>CompressionMethod enum from ZipFileItem</returns>
        private static CompressionMethod GetCompressionMethod(object compMethod)
        {
            // Matches by enum name through ToString, so any value named Deflated or Stored maps
            // across and any other name gives Deflate. A null argument throws
            // NullReferenceException.
            CompressionMethod compMethodAux = CompressionMethod.Deflate;
            switch (compMethod.ToString())
            {
                case "Deflated":
                    compMethodAux = CompressionMethod.Deflate;
                    break;
                case "Stored":
                    compMethodAux = CompressionMethod.None;
                    break;
                default:
                    break;
            }

            return compMethodAux;
        }
        /// <summary>
        /// Converts the DeflateOption enum from the ZipArchive class
        /// </summary>
        /// <param name="deflateOption">DeflateOption enum from ZipArchive</param>
        /// <returns>CompressionLevel enum from ZipFileItem</returns>
        private static CompressionLevel GetCompressionLevel(object deflateOption)
        {
            // Unmatched names give Normal. A null argument throws NullReferenceException.
            CompressionLevel compLevelAux = CompressionLevel.Normal;
            switch (deflateOption.ToString())
            {
                case "Fast":
                    compLevelAux = CompressionLevel.Fast;
                    break;
                case "Maximum":
                    compLevelAux = CompressionLevel.Maximum;
                    break;
                case "Normal":
                    compLevelAux = CompressionLevel.Normal;
                    break;
                case "SuperFast":
                    compLevelAux = CompressionLevel.SuperFast;
                    break;
                default:
                    break;
            }
            return compLevelAux;

        }
        #endregion
        #region Events and Methods...
        /// <summary>
        /// Event to notify extraction progress of this file
        /// </summary>
        public event EventHandler<ExtractProgressEventArgs> ExtractProgress;
        /// <summary>
        /// Method that raises the ExtractProgress event to notify when exracting of the file is about to start
        /// </summary>
        /// <param name="targetPath">Folder path where this file will be extracted to</param>
        private void OnBeforeExtract(string targetPath)
        {
            _extractOperationCanceled = false;
            // Events are raised only when someone is subscribed. ZipFile attaches its forwarder
            // only for the duration of each Extract call.
            if (ExtractProgress != null)
            {
                ExtractProgressEventArgs ea = ExtractProgressEventArgs.BeforeExtractItem(this, targetPath);
           
                this.ExtractProgress(this, ea);
                _extractOperationCanceled = ea.Cancel;
            }
        }
        /// <summary>
        /// Method that raises the ExtractProgress event to notify when exracting of the file is is done
        /// </summary>
        /// <param name="targetPath">Folder path where this file will be extracted to</param>
        private void OnAfterExtract(string targetPath)
        {
            if (ExtractProgress != null)
            {
                ExtractProgressEventArgs ea = ExtractProgressEventArgs.AfterExtractItem(this, targetPath);

                this.ExtractProgress(this, ea);
                _extractOperationCanceled = ea.Cancel;
            }
        }
        /// <summary>
        /// Method that raises the ExtractProgress event to notify when extracting of the file is in progress
        /// and how many bytes have been exctacted
        /// </summary>
        /// <param name="targetPath">Folder path where this file is being extracted to</param>
        /// <param name="extractedBytes">Byte count that has been extracted so far</param>
        private void OnBytesExtracted(string targetPath, long extractedBytes)
        {
            if (ExtractProgress != null)
            {
                ExtractProgressEventArgs ea = ExtractProgressEventArgs.BytesExtracted(this, targetPath, extractedBytes, this.FileSize);

                this.ExtractProgress(this, ea);
                _extractOperationCanceled = ea.Cancel;
            }
        }
        /// <summary>
        /// Extracts the contents of this file item from the containing zip archive into a target directory
        /// </summary>
        /// <param name="targetPath">Folder path where this file is to be extracted to</param>
        public void Extract(string targetPath)
        {
            if (String.IsNullOrEmpty(targetPath))
                throw new ZipException("Invalid empty target path.");
            
            // Raised outside the try, so an exception from a handler here or in OnAfterExtract
            // reaches the caller unwrapped.
            OnBeforeExtract(targetPath);
            if (_extractOperationCanceled)
                return;

            try
            {
                // The target folder is created for directory entries and file entries alike.
                DirectoryInfo dir = new DirectoryInfo(targetPath);
                if (!dir.Exists)
                    dir.Create();

                if (IsDirectory)
                {
                    // A ZipException from GetPathInsideTarget is caught below and rewrapped, so it
                    // arrives as the inner exception.
                    dir = new DirectoryInfo(GetPathInsideTarget(targetPath, Name));
                    if (!dir.Exists)
                        dir.Create();
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(GetPathInsideTarget(targetPath, Name));
                    // Entry names with subfolders get those folders created under the target.
                    DirectoryInfo dirInfo = new DirectoryInfo(fileInfo.DirectoryName);
                    if (!dirInfo.Exists)
                        dirInfo.Create();

                    int read;
                    long sum = this.FileSize;
                    var buffer = new byte[1024];
                    long bytesExtractedSoFar = 0;

                    using (Stream file = new FileStream(fileInfo.FullName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Copies in chunks of up to 1024 bytes and stops at FileSize, at the end
                        // of the stream or at a cancel from a progress handler, whichever comes
                        // first. A stream shorter than FileSize leaves a shorter file without an
                        // error. E.g. 2500 bytes are copied as 1024, 1024 and 452.
                        while (sum > 0)
                        {
                            int recordLen = (int)Math.Min(sum, buffer.Length);
                            read = _zipFileStream.Read(buffer, 0, recordLen);
                            if (read == 0)
                                break;                                                        
                            
                            file.Write(buffer, 0, read);
                            // Running total for this item, so the progress events for 2500 bytes
                            // carry 1024, 2048 and 2500.
                            bytesExtractedSoFar += read;

                            // raise the ExtractProgress event
                            OnBytesExtracted(targetPath, bytesExtractedSoFar);
                            if (_extractOperationCanceled)
                                break;
                            
                            sum -= read;
                        }
                        file.Flush();
                        file.Close();
                    }
                    // A canceled extraction leaves no partial file behind.
                    if (_extractOperationCanceled)
                        fileInfo.Delete();

                    // Only file entries close the stream; directory entries leave it open.
                    _zipFileStream.Close();
                }
            }
            catch(Exception ex)
            {
                _zipFileStream.Close();
                throw new ZipException("Error when extracting file from Zip archive", ex);
            }

            // Skipped when extraction throws or is canceled, so no after-item event follows either.
            if (!_extractOperationCanceled)
                OnAfterExtract(targetPath);

        }
        /// <summary>
        /// Resolves the full path of an item within the target folder, ensuring it does not leave that folder
        /// </summary>
        /// <param name="targetPath">Folder path where the item is to be extracted to</param>
        /// <param name="itemName">Name of the item inside the zip archive</param>
        /// <returns>The full path of the item inside the target folder</returns>
        private static string GetPathInsideTarget(string targetPath, string itemName)
        {
            // Separators are trimmed so "C:\out" and "C:\out\" compare the same. GetFullPath
            // resolves ".." segments before the check.
            string baseFullPath = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string itemFullPath = Path.GetFullPath(targetPath + @"//" + itemName);
            // The appended separator stops sibling folders from passing as prefixes. For target
            // C:\out, "..\out2\a.txt" resolves to C:\out2\a.txt and is rejected, while "sub\a.txt"
            // gives C:\out\sub\a.txt. Paths are compared without case.
            if (!String.Equals(itemFullPath, baseFullPath, StringComparison.OrdinalIgnoreCase)
                && !itemFullPath.StartsWith(baseFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ZipException("Item path is outside of the target path.");

            return itemFullPath;
        }
        #endregion

    }
} 
