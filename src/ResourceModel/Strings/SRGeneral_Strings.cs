/*
 * Fixed message texts, plus three helpers that use string.Format to fill in result numbers or a
 * file name.
 */
namespace dBadge2_Download_Utility.ResourceModel.Strings
{
    public static class SRGeneral_Strings
    {
        /// <summary>
        /// DownloadProgress(2, 5) gives "Downloading result 2 of 5..."; neither number is checked,
        /// so any pair prints as given, zero or a result past the count included.
        /// </summary>
        public static string DownloadProgress(int result, int count)
        {
            return string.Format("Downloading result {0} of {1}...", result, count);
        }

        public static string ConvertProgress(int result, int count)
        {
            return string.Format("Converting result {0} of {1}...", result, count);
        }

        public static string DuplicateFileText(string fileName)
        {
            // The \n puts the question on its own line below the file name.
            return string.Format("The file \"{0}\" already exists.\nDo you want to overwrite it?", fileName);
        }

        public const string PleaseWait = "Please wait...";
        public const string BadTemplateCaption = "Bad Result Template";
        public const string DuplicateFileCaption = "Duplicate File";
        public const string DuplicateFileCheckboxText = "Do this for the remaining results";
        /// <summary>
        /// MainForm uses these two words to show the IS variant flag.
        /// </summary>
        public const string Yes = "Yes";
        public const string No = "No";
        public const string OutputXlsxFailText = "The result could not be written to its .xlsx or .wav files.";
        public const string OutputXlsxFailCaption = "Write Failed";
        public const string ConversionFailText = "The downloaded result could not be converted.";
        public const string ConversionFailCaption = "Conversion Failed";
    }
}
