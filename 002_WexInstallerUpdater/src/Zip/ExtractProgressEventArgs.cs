/*
 * Carries the figures of one extraction progress event, from before or after a group or an item to
 * each chunk of bytes written. Static factories fill the fields that fit each event type. The
 * raiser hands the object to its handlers and then reads Cancel back from it, so a handler stops
 * the extraction by setting Cancel to true. When ZipFile forwards an item's event, it overwrites
 * the byte and item counts with figures for the whole group.
 */
using System;

namespace WexInstallerUpdater.Zip
{
    public class ExtractProgressEventArgs : EventArgs
    {
        #region Properties...

        public int TotalItemsQty
        {
            get;
            set;
        }
        public int ExtractedItemsQty
        {
            get;
            set;
        }
        public bool Cancel
        {
            get;
            set;
        }
        public ZipFileItem CurrentZipFileItem
        {
            get;
            set;
        }
        public ExtractProgressEventType EventType
        {
            get;
            set;
        }
        public string ZipFileName
        {
            get;
            set;
        }
        public string TargetPath
        {
            get;
            set;
        }
        public long ExtractedBytes
        {
            get;
            set;
        }
        public long TotalBytesToExtract
        {
            get;
            set;
        }
        #endregion
        #region Constructor...
        /// <summary>
        /// Default constructor, initializes all properties to default/empty values
        /// </summary>
        public ExtractProgressEventArgs()
        {
            this.Cancel = false;
            this.CurrentZipFileItem = null;
            this.ExtractedBytes = 0;
            this.ExtractedItemsQty = 0;
            this.TargetPath = String.Empty;
            this.TotalBytesToExtract = 0;
            this.TotalItemsQty = 0;
            this.ZipFileName = String.Empty;
        }
        /// <summary>
        /// Constructor that initializes some of the properties to a given value.
        /// </summary>
        /// <param name="zipFileName">File name of a containing Zip file</param>
        /// <param name="targetPath">Target path for the extraction of a file/group</param>
        /// <param name="eventType">Extraction event being reported</param>
        public ExtractProgressEventArgs(string zipFileName, string targetPath, ExtractProgressEventType eventType)
        {
            // Only these three are set here; the counters start at 0, Cancel at false and
            // CurrentZipFileItem at null as defaults, and the factories fill in the rest.
            this.ZipFileName = zipFileName;
            this.TargetPath = targetPath;
            this.EventType = eventType;
        }
        public static ExtractProgressEventArgs BeforeExtractItem(ZipFileItem zipFileItem, string targetPath)
        {
            // An item counts as one of one with nothing written yet, so ExtractedBytes stays 0.
            return new ExtractProgressEventArgs(zipFileItem.ParentZipFileName, targetPath, ExtractProgressEventType.BeforeExtractItem)
            {
                CurrentZipFileItem = zipFileItem,
                TotalBytesToExtract = zipFileItem.FileSize,
                TotalItemsQty = 1
            };
        }
        public static ExtractProgressEventArgs AfterExtractItem(ZipFileItem zipFileItem, string targetPath)
        {
            ExtractProgressEventArgs ea = new ExtractProgressEventArgs(zipFileItem.ParentZipFileName, targetPath, ExtractProgressEventType.AfterExtractItem)
            {
                CurrentZipFileItem = zipFileItem,                
                TotalBytesToExtract = zipFileItem.FileSize,
                TotalItemsQty = 1,
                ExtractedItemsQty = 1
            };
            // Set after the initializer because it copies TotalBytesToExtract; a 2500-byte item
            // reports 2500 of 2500 bytes, which ZipFile adds to its running total.
            ea.ExtractedBytes = ea.TotalBytesToExtract;

            return ea;
        }
        public static ExtractProgressEventArgs BytesExtracted(ZipFileItem zipFileItem, string targetPath, long extractedBytes, long totalBytes)
        {
            // Item counts stay 0 here; totalBytes is the item's own size, e.g. 1024 of 2500 after
            // the first chunk.
            return new ExtractProgressEventArgs(zipFileItem.ParentZipFileName, targetPath, ExtractProgressEventType.DuringExtractBytesWritten)
            {
                CurrentZipFileItem = zipFileItem,
                ExtractedBytes = extractedBytes,
                TotalBytesToExtract = totalBytes
            };
        }
        public static ExtractProgressEventArgs BeforeExtractGroup(string zipFileName, string targetPath, int itemsQuantity, long totalBytes)
        {
            // No current item, and the extracted counts stay 0 because nothing has been written
            // yet.
            return new ExtractProgressEventArgs(zipFileName, targetPath, ExtractProgressEventType.BeforeExtractGroup)
            {
                TotalItemsQty = itemsQuantity,
                TotalBytesToExtract = totalBytes
            };
        }
        public static ExtractProgressEventArgs AfterExtractGroup(string zipFileName, string targetPath, int itemsQuantity, int extractedItems, long extractedBytes, long totalBytes)
        {
            // extractedItems can be lower than itemsQuantity when a cancel stopped the group or
            // some names were not found.
            return new ExtractProgressEventArgs(zipFileName, targetPath, ExtractProgressEventType.AfterExtractGroup)
            {
                ExtractedItemsQty = extractedItems,
                TotalItemsQty = itemsQuantity,
                ExtractedBytes = extractedBytes,
                TotalBytesToExtract = totalBytes
            };
        }
        #endregion
    }
}
