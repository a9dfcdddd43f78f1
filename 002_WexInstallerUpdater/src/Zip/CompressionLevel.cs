namespace WexInstallerUpdater.Zip
{
    /// <summary>
    /// Compression level of a deflated zip item
    /// </summary>
    public enum CompressionLevel
    {
        SuperFast,
        Fast,
        Normal,
        Maximum
    }
}
