using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WexInstallerUpdater.Zip
{
    /// <summary>
    /// Wraps an opened ZipArchive and exposes its entries as ZipFileItem objects keyed by name. It
    /// owns the archive: Dispose closes it, after which ZipFilePath and anything that reads it
    /// fail.
    /// </summary>
    public class ZipFile : IEnumerable<ZipFileItem>, IDisposable
    {
        /// <summary>
        /// Keyed by the entry name from the archive. An archive holding two entries with the same
        /// name makes the constructor throw on Dictionary.Add.
        /// </summary>
        private Dictionary<string, ZipFileItem> _zipItems = new Dictionary<string, ZipFileItem>();
        #region Fields...

        private bool _extractOperationCanceled = false;
        /// <summary>
        /// Running counts for the current group extraction. OnBeforeExtractGroup resets them, and
        /// ZipItemExtractProgress copies them into every forwarded event.
        /// </summary>
        private int _extractedItemsSoFar = 0;
        private int _extractingItemsInGroup = 0;
        private long _extractingBytesInGroup = 0;
        private long _extractedBytesSoFar = 0;

        private ZipArchive _zipArchive = null;
        #endregion
        #region Properties...
        public ICollection<ZipFileItem> ZipItems
        { get { return _zipItems.Values; }      }
        /// <summary>
        /// Builds a new list on each call, so changes to it do not reach the archive.
        /// </summary>
        public List<string> FileNames
        { get { return _zipItems.Values.Select(p=> p.Name).ToList(); } }
        public string ZipFilePath
        { get{ return _zipArchive.ZipFilePath; } }
        #endregion
        #region Constructor...
        public ZipFile(ZipArchive fromZipArchive)
        {
            // Must be set before the loop, because each ZipFileItem reads ZipFilePath from this
            // object while it is built.
            _zipArchive = fromZipArchive;

            // Each ZipFileItem opens its entry stream in its constructor. Building a ZipFile
            // therefore opens one stream per entry, directories included.
            foreach (ZipArchive.ZipArchiveItemInfo zipFileInfo in _zipArchive.Files)
            {
                ZipFileItem tempZipFile = new ZipFileItem(zipFileInfo, this);
                _zipItems.Add(tempZipFile.Name, tempZipFile);
            }
        }
        #endregion
        #region Static Methods...
        public static ZipFile Read(string fileName)
        {
            // Read-only access with read sharing, so other readers may open the same file at the
            // same time.
            ZipArchive archive = ZipArchive.OpenOnFile(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, false);

            return new ZipFile(archive);
        }
        /// <summary>
        /// DeflateN, DeflateX and any unlisted value fall back to Deflated; only None maps to
        /// Stored.
        /// </summary>
        private static ZipArchive.CompressionMethodEnum GetCompressionMethod(CompressionMethod compMethod)
        {
            ZipArchive.CompressionMethodEnum compMethodAux = ZipArchive.CompressionMethodEnum.Deflated;
            switch (compMethod)
            {
                case CompressionMethod.Deflate:
                    compMethodAux = ZipArchive.CompressionMethodEnum.Deflated;
                    break;
                case CompressionMethod.DeflateN:
                    break;
                case CompressionMethod.DeflateX:
                    break;
                case CompressionMethod.None:
                    compMethodAux = ZipArchive.CompressionMethodEnum.Stored;
                    break;
                default:
                    break;
            }

            return compMethodAux;
        }
        /// <summary>
        /// Normal and any unlisted level keep the Normal default.
        /// </summary>
        private static ZipArchive.DeflateOptionEnum GetDeflateOption(CompressionLevel compLevel)
        {
            ZipArchive.DeflateOptionEnum deflateOption = ZipArchive.DeflateOptionEnum.Normal;
            switch (compLevel)
            {
                case CompressionLevel.Fast:
                    deflateOption = ZipArchive.DeflateOptionEnum.Fast;
                    break;
                case CompressionLevel.Maximum:
                    deflateOption = ZipArchive.DeflateOptionEnum.Maximum;
                    break;
                case CompressionLevel.Normal:
                    break;
                case CompressionLevel.SuperFast:
                    deflateOption = ZipArchive.DeflateOptionEnum.SuperFast;
                    break;
                default:
                    break;
            }

            return deflateOption;
        }
        #endregion
        #region Events and Methods...
        /// <summary>
        /// EventHandler for the extraly 'ExtractProgress'
        /// </summary>
        public event EventHandler<ExtractProgressEventArgs> ExtractProgress;
        /// <summary>
        /// EventHandler that forwards the 'ExtractProgress' event from the ZipFileItem class
        /// </summary>
        /// <param name="sender">The object that is sening the event.</param>
        /// <param name="ea">The ExtractProgressEventArgs for the event</param>
        void ZipItemExtractProgress(object sender, ExtractProgressEventArgs ea)
        {
            // Forwards an item event after rewriting its counts with the group figures.
            // Subscribers see group totals inside item events, with the item itself as sender.
            switch (ea.EventType)
            {
                case ExtractProgressEventType.BeforeExtractItem:
                case ExtractProgressEventType.AfterExtractItem:
                    _extractedBytesSoFar += ea.ExtractedBytes;
                    break;
                default:
                    break;
            }

            // The same args object goes back to the raising item, which reads Cancel from it after
            // this handler returns. A during-write event adds its item's running total to the
            // bytes of the items finished before it.
            ea.ExtractedBytes = _extractedBytesSoFar + (ea.EventType == ExtractProgressEventType.DuringExtractBytesWritten ? ea.ExtractedBytes : 0);
            ea.ExtractedItemsQty = _extractedItemsSoFar;
            ea.TotalBytesToExtract = _extractingBytesInGroup;
            ea.TotalItemsQty = _extractingItemsInGroup;

            if (ExtractProgress != null)
                ExtractProgress(sender, ea);

            _extractOperationCanceled = ea.Cancel;
        }
        /// <summary>
        /// Method called before starting to extract a group of items.
        /// </summary>
        /// <param name="targetPath">The traget/destination folder for the items to extract</param>
        private void OnBeforeExtractGroup(string targetPath, int itemsInGroup, long totalBytesInGroup)
        {
            // Counters and the cancel flag restart for every group, so figures from an earlier
            // extraction do not carry into this one.
            _extractOperationCanceled = false;
            _extractedBytesSoFar = 0;
            _extractedItemsSoFar = 0;
            _extractingBytesInGroup = totalBytesInGroup;
            _extractingItemsInGroup = itemsInGroup;

            if (ExtractProgress != null)
            {
                ExtractProgressEventArgs ea = ExtractProgressEventArgs.BeforeExtractGroup(this.ZipFilePath, targetPath, _extractingItemsInGroup, _extractingBytesInGroup);
                this.ExtractProgress(this, ea);

                if (ea.Cancel)
                    _extractOperationCanceled = true;
            }
        }
        /// <summary>
        /// Method called after finishing extracting a group of items.
        /// </summary>
        /// <param name="targetPath">The traget/destination folder for the items that were extracted</param>
        private void OnAfterExtractGroup(string targetPath)
        {
            if (ExtractProgress != null)
            {
                ExtractProgressEventArgs ea = ExtractProgressEventArgs.AfterExtractGroup(this.ZipFilePath, targetPath, _extractingItemsInGroup, _extractedItemsSoFar, _extractedBytesSoFar, _extractingBytesInGroup);
                this.ExtractProgress(this, ea);

                if (ea.Cancel)
                    _extractOperationCanceled = true;
            }
        }
        #region IDisposable...
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases resources associated to this object.
        /// </summary>
        /// <param name="disposing">Boolean flag indicating if we are calling from Dispose() or the distructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second call finds the field null and does nothing.
            if (disposing && _zipArchive != null)
            {
                _zipArchive.Dispose();
                _zipArchive = null;
            }
        }
        #endregion
        #region IEnumerable<ZipFileItem> Members...
        /// <summary>
        /// Return enumerator for ZipFile Items
        /// </summary>
        /// <returns>IEnumerator with ZipFileItems</returns>
        public IEnumerator<ZipFileItem> GetEnumerator()
        {
            // Order follows the dictionary and is not guaranteed to match the archive. Adding an
            // item while enumerating throws InvalidOperationException.
            foreach (ZipFileItem item in _zipItems.Values)
            {
                yield return item;
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion

        #region Add Item Methods...
        /// <summary>
        /// Adds a file item to an existing zip archive (zip archive must've been opened in Updatable mode)
        /// </summary>
        /// <param name="fileName">File path and name to be added into the zip archive</param>
        /// <returns>The ZipFileItem object added into the zip archive, null otherwise</returns>
        public ZipFileItem AddFile(string fileName)
        {
            return AddFile(fileName, CompressionMethod.Deflate, CompressionLevel.Normal);
        }
        /// <summary>
        /// Addsa file item to an existing zip archive (zip archive must've been opened in Updatable mode)
        /// </summary>
        /// <param name="fileName">File path and name to be added into the zip archive</param>
        /// <param name="compMethod">Compression method to be used for the file item</param>
        /// <param name="compLevel">Compression level to be used for the file item</param>
        /// <returns>The ZipFileItem object added into the zip archive, null otherwise</returns>
        public ZipFileItem AddFile(string fileName, CompressionMethod compMethod, CompressionLevel compLevel)
        {
            ZipFileItem newZipFile = null;
            try
            {
                // Every failure here, not only a duplicate name, is rethrown with this message.
                // The inner exception carries the actual cause.
                newZipFile = new ZipFileItem(_zipArchive.AddFile(fileName, GetCompressionMethod(compMethod), GetDeflateOption(compLevel)), this);

                _zipItems.Add(newZipFile.Name, newZipFile);
            }
            catch (Exception ex)
            {
                throw new ZipException("File already exists in archive.", ex);
            }

            return newZipFile;
        }
        #endregion

        #region Remove Item Methods...
        /// <summary>
        /// Removes a file item from a zip archive (zip archive must've been opened in Updatable mode)
        /// </summary>
        /// <param name="name">File path and name to be removed from the zip archive</param>
        public void RemoveFile(string name)
        {
            _zipArchive.DeleteFile(name);
            _zipItems.Remove(name);
        }
        #endregion

        #region Extract Methods...
        /// <summary>
        /// Extracts all the items into a target (normally an existing folder)
        /// </summary>
        /// <param name="targetPath">The target path where the items will be extracted</param>
        public void ExtractAll(string targetPath)
        {
            // Checked before any event, so an empty path raises no group events.
            if (String.IsNullOrEmpty(targetPath))
                throw new ZipException("Invalid empty target path.");
            
            // The group total is the sum of item sizes, e.g. items of 100 and 250 bytes give 350.
            OnBeforeExtractGroup(targetPath, _zipItems.Count, this.ZipItems.Sum(i => i.FileSize));

            foreach (ZipFileItem zipFile in this.ZipItems)
            {
                // A cancel from any event stops the group before the next item.
                if (_extractOperationCanceled)
                    break;

                // The forwarder is attached only while this item extracts. A ZipException from
                // Extract leaves the loop, so the remaining items, the detach and the after-group
                // event are skipped.
                zipFile.ExtractProgress += ZipItemExtractProgress;
                zipFile.Extract(targetPath);
                zipFile.ExtractProgress -= ZipItemExtractProgress;

                // Counted after the item finishes, so the third item's events report 2 items
                // extracted. An item whose extraction was canceled is not counted.
                if (!_extractOperationCanceled)
                    _extractedItemsSoFar++;
            }

            OnAfterExtractGroup(targetPath);
        }
        /// <summary>
        /// Extract a single item back into a given target (normally a folder)
        /// </summary>
        /// <param name="itemName">The name of the item to extract</param>
        /// <param name="targetPath">The target path where the item will be extracted</param>
        public void ExtractItem(string itemName, string targetPath)
        {
            // Checked before the path, so an unknown name is reported even when the path is also
            // empty.
            if (!_zipItems.ContainsKey(itemName))
                throw new ZipException("Item not found in archive.");

            if (String.IsNullOrEmpty(targetPath))
                throw new ZipException("Invalid empty target path.");

            ZipFileItem zipItem = _zipItems[itemName];
            zipItem.ExtractProgress += ZipItemExtractProgress;
            zipItem.Extract(targetPath);
            zipItem.ExtractProgress -= ZipItemExtractProgress;
        }
        public void ExtractItems(string[] itemNames, string targetPath)
        {
            // itemNames must not be null. An empty array is rejected before any event is raised.
            if (itemNames.Length == 0)
                throw new ZipException("No item names were given for extraction.");

            if (String.IsNullOrEmpty(targetPath))
                throw new ZipException("Invalid empty target path.");
            
            List<string> namesNotFound = new List<string>();
            long totalBytesToExtract = 0;
            
            // The first pass sums the sizes of the names found and collects the rest. A name
            // listed twice is counted and extracted twice.
            foreach (string itemName in itemNames)
            {
                if (!_zipItems.ContainsKey(itemName))
                {
                    namesNotFound.Add(itemName);
                    continue;
                }

                totalBytesToExtract += _zipItems[itemName].FileSize;
            }

            // The item total includes names that were not found, matching the "of N" figure in the
            // error below.
            OnBeforeExtractGroup(targetPath, itemNames.Length, totalBytesToExtract);

            foreach (string itemName in itemNames)
            {
                if (_extractOperationCanceled)
                    break;
                if (namesNotFound.Contains(itemName))
                    continue;

                ZipFileItem zipItem = _zipItems[itemName];
                zipItem.ExtractProgress += ZipItemExtractProgress;
                zipItem.Extract(targetPath);
                zipItem.ExtractProgress -= ZipItemExtractProgress;

                if (!_extractOperationCanceled)
                    _extractedItemsSoFar++;
            }

            OnAfterExtractGroup(targetPath);
            
            // Missing names are reported only after the found items are extracted and the
            // after-group event is raised. E.g. for "a", "x", "b" with "x" missing: "Extracted 2
            // of 3 items, the following items were not found in archive: x".
            if (namesNotFound.Count > 0)
            {
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.AppendFormat("Extracted {0} of {1} items, the following items were not found in archive: ", _extractedItemsSoFar, itemNames.Length);

                // Empty before the first name, so the list reads "x, y" with no leading comma.
                string delimiter = String.Empty;
                foreach (string name in namesNotFound)
                {
                    strBuilder.Append(delimiter);
                    strBuilder.Append(name);

                    delimiter = ", ";
                }

                throw new ZipException(strBuilder.ToString());
            }
        }
        #endregion

        #endregion
    }
}
