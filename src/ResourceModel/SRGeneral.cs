namespace dBadge2_Download_Utility.ResourceModel
{
    /// <summary>
    /// General texts that callers format: {0} and {1} are filled in with string.Format.
    /// </summary>
    public static class SRGeneral
    {
        public const string BadTemplateText = "The result template \"{0}\" could not be used. Check that it is a valid .xlsx workbook.";
        public const string DeletingResults = "Deleting the results from the instrument...";
        public const string WriteResultFile = "Writing the file of result {0} of {1}...";
    }
}
