/*
 * Checks three parts of ResultTemplate. The first test checks its static profile limits on sample
 * values. The second checks that a template path which does not exist gives an invalid template.
 * The third writes two cells into the default template, saves a copy and reads it back with
 * EPPlus.
 */
using System.IO;
using dBadge2_Download_Utility.ResultTemplateModel;
using OfficeOpenXml;
using Xunit;
using Limit = dBadge2_Download_Utility.ResultTemplateModel.ResultTemplate.EProfileLimit;

namespace dBadge2_Download_Utility.Tests
{
    public class ResultTemplateTests
    {
        [Fact]
        public void ProfileLimitsRaiseOrZeroValuesBelowTheirThreshold()
        {
            // These cases show a peak threshold of 90: PL_LIMIT raises 85 to 90, and PL_ZERO turns
            // 85 into 0 but keeps 95.
            Assert.Equal(85.0, ResultTemplate.LimitProfilePeakValue(Limit.PL_LEAVE_AS_IS, 85.0));
            Assert.Equal(90.0, ResultTemplate.LimitProfilePeakValue(Limit.PL_LIMIT, 85.0));
            Assert.Equal(0.0, ResultTemplate.LimitProfilePeakValue(Limit.PL_ZERO, 85.0));
            Assert.Equal(95.0, ResultTemplate.LimitProfilePeakValue(Limit.PL_ZERO, 95.0));

            // Other values use a threshold of 55: 40 becomes 55 under PL_LIMIT and 0 under
            // PL_ZERO, and 55 itself stays.
            Assert.Equal(40.0, ResultTemplate.LimitProfileOtherValue(Limit.PL_LEAVE_AS_IS, 40.0));
            Assert.Equal(55.0, ResultTemplate.LimitProfileOtherValue(Limit.PL_LIMIT, 40.0));
            Assert.Equal(0.0, ResultTemplate.LimitProfileOtherValue(Limit.PL_ZERO, 40.0));
            Assert.Equal(55.0, ResultTemplate.LimitProfileOtherValue(Limit.PL_ZERO, 55.0));
        }

        [Fact]
        public void MissingTemplateIsInvalid()
        {
            Assert.False(new ResultTemplate(Path.Combine(Path.GetTempPath(), "no such template.xlsx")).IsValid);
        }

        [Fact]
        public void UnsupportedCellTypeWritesTheErrorText()
        {
            // A GUID file name keeps each run's output apart from any other file in the temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".xlsx");
            ResultTemplate template = new ResultTemplate(MainForm.DefaultTemplatePath);
            Assert.True(template.IsValid);
            // An int is not an accepted value type, so A1 gets the error text, while the double in
            // B1 is written as a number.
            template.UpdateCell(42, 1, 1);
            template.UpdateCell(42.0, 1, 2);
            template.SaveAs(path);

            using (ExcelPackage package = new ExcelPackage(new FileInfo(path)))
            {
                ExcelWorksheet summary = package.Workbook.Worksheets["Summary"];
                Assert.Equal("#Unsupported data type", summary.Cells["A1"].Value);
                Assert.Equal(42.0, summary.Cells["B1"].Value);
                // The copy keeps all five worksheets of the default template.
                Assert.Equal(5, package.Workbook.Worksheets.Count);
            }
            File.Delete(path);
        }
    }
}
