namespace Box.GlobalLibrary
{
    /// <summary>
    /// Messages shown by ZippingProcess; {0} is the zip file name and {1} its folder.
    /// </summary>
    public static class ZippingProcessRuntime
    {
        public const string ZIP_SUCCESSFULLY_CREATED = "The log file {0} was created in {1}.";
        public const string ZIP_CREATION_FAILED = "The log file {0} could not be created in {1}.";
        public const string LOGS_NOT_FOUND = "No log files were found for today.";
    }
}
