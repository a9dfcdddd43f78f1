/*
 * Exception raised by the zip code for bad arguments, missing items and wrapped extraction
 * failures.
 */
using System;

namespace WexInstallerUpdater.Zip
{
    public class ZipException : Exception
    {
        public ZipException()
            : base()
        {
        }
        public ZipException(string message)
            : base(message)
        {
        }
        public ZipException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
