/*
 * Checks Find end to end through MainForm. When StandIn gives serial 4321, the IS variant flag and
 * one result file, the form keeps the instrument, pads the serial to seven digits, reports one
 * result and enables both actions. With no StandIn open, nothing is found and both actions stay
 * disabled.
 */
using System.IO;
using Xunit;

namespace dBadge2_Download_Utility.Tests
{
    public class FindInstrumentTests
    {
        [Fact]
        public void FindKeepsTheInstrumentThatAnswers()
        {
            using (new StandIn("--serial", "4321", "--is-variant", "1", Path.Combine(StandIn.StubsFolder, "sample_result.bin")))
            using (MainForm form = StandIn.OpenMainFormAndFind())
            {

                Assert.Equal("0004321", form.instrument.Status.serialNumber);
                Assert.Equal(1, form.instrument.Status.numberOfResults);
                Assert.Contains("Serial number: 0004321", form.statusLabel.Text);
                Assert.Contains("IS variant: Yes", form.statusLabel.Text);
                Assert.True(form.downloadButton.Enabled && form.setTimeDateButton.Enabled);
            }
        }

        [Fact]
        public void FindWithoutInstrumentSaysNoneWasFound()
        {
            // No StandIn is opened here, so no port answers.
            using (MainForm form = StandIn.OpenMainFormAndFind())
            {

                Assert.Null(form.instrument);
                Assert.StartsWith("No instrument was found", form.statusLabel.Text);
                Assert.False(form.downloadButton.Enabled || form.setTimeDateButton.Enabled);
            }
        }
    }
}
