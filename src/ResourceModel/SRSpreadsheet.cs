/*
 * Holds one fixed label text for the spreadsheet, with no placeholders.
 */
namespace dBadge2_Download_Utility.ResourceModel
{
    public static class SRSpreadsheet
    {
        public const string Description = "Description";
    }
}
