namespace WexInstallerUpdater.Zip
{
    /// <summary>
    /// The extraction step that an ExtractProgressEventArgs reports
    /// </summary>
    public enum ExtractProgressEventType
    {
        BeforeExtractItem,
        AfterExtractItem,
        DuringExtractBytesWritten,
        BeforeExtractGroup,
        AfterExtractGroup
    }
}
