namespace WexInstallerUpdater.Zip
{
    /// <summary>
    /// Compression method of a zip item
    /// </summary>
    public enum CompressionMethod
    {
        None,
        Deflate,
        DeflateN,
        DeflateX
    }
}
