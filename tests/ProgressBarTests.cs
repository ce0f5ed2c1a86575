/*
 * Checks that the bar's caption label follows NumberMode, showing a percentage, the raw value,
 * ProgressText or nothing, and is recomputed whenever the mode, value, text or maximum changes.
 */
using System.Windows.Forms;
using ProgressBar = dBadge2_Download_Utility.ProgressBarModel.ProgressBar;
using Xunit;

namespace dBadge2_Download_Utility.Tests
{
    public class ProgressBarTests
    {
        [Fact]
        public void CaptionFollowsNumberMode()
        {
            using (Form form = new Form())
            {
                ProgressBar bar = new ProgressBar();
                form.Controls.Add(bar);
                form.Show();
                // The caption is taken to be the bar's first child control; the cast fails if that
                // control is not a Label.
                Label label = (Label)bar.Controls[0];
                bar.Value = 42;
                bar.ProgressText = "Please wait...";

                bar.NumberMode = ProgressBar.ENumberMode.ENM_PERCENTAGE;
                Assert.Equal("42%", label.Text);
                bar.NumberMode = ProgressBar.ENumberMode.ENM_NUMBER;
                Assert.Equal("42", label.Text);
                bar.NumberMode = ProgressBar.ENumberMode.ENM_TEXT;
                Assert.Equal("Please wait...", label.Text);
                bar.NumberMode = ProgressBar.ENumberMode.ENM_NONE;
                Assert.Equal("", label.Text);

                // The percentage is of the range, as the bar shows it.
                bar.NumberMode = ProgressBar.ENumberMode.ENM_PERCENTAGE;
                bar.Maximum = 200;
                // A value of 50 against a maximum of 200 gives 50 / 200 = 25%, not the 50 the
                // value alone would show.
                bar.Value = 50;
                Assert.Equal("25%", label.Text);
            }
        }
    }
}
