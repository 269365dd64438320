namespace ATI.ACE.PCKGHLP.Foundation.Implementation
{
    /// <summary>
    /// Selects what the progress dialog's worker does with its source and destination.
    /// </summary>
    public enum PackageProcessingType
    {
        /// <summary>The content of the directory we provide will be stored in a package as a set of files</summary>
        Create,
        /// <summary>We have a package given and we will expand it into the directory provided</summary>
        Open
    }
}
