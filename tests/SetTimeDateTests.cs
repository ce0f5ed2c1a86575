using System;
using System.Globalization;
using Xunit;

namespace dBadge2_Download_Utility.Tests
{
    public class SetTimeDateTests
    {
        private static MainForm FindThenSetTimeDate(StandIn standIn, bool stopStandInAfterFind)
        {
            MainForm form = StandIn.OpenMainFormAndFind();
            if (stopStandInAfterFind)
            {
                standIn.Dispose();
            }
            form.setTimeDateButton.PerformClick();
            // The Find button is enabled again only once the set-time job has finished, so pumping
            // until then waits for the job's result.
            StandIn.Pump(() => form.findButton.Enabled);
            return form;
        }

        [Fact]
        public void SetTimeDateSendsThePcClock()
        {
            using (StandIn standIn = new StandIn())
            using (MainForm form = FindThenSetTimeDate(standIn, false))
            {
                string line = standIn.ReadLine();
                Assert.StartsWith("Clock set to ", line);
                // The first 13 characters are "Clock set to ", and the rest is the clock value in
                // invariant format.
                DateTime clock = DateTime.ParseExact(line.Substring(13), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.InRange((DateTime.Now - clock).TotalSeconds, 0, 10);
                Assert.Equal("The instrument's time and date were set from this computer's clock.", form.statusLabel.Text);
                Assert.Equal(100, form.progressBar.Value);
            }
        }

        [Fact]
        public void SetTimeDateWithThePortGoneIsAnError()
        {
            using (MainForm form = FindThenSetTimeDate(new StandIn(), true))
            {
                Assert.Equal("The instrument's time and date could not be set.", form.statusLabel.Text);
            }
        }

        [Fact]
        public void SetTimeDateWithTheInstrumentUnpluggedIsAnErrorAndClosesThePort()
        {
            using (StandIn standIn = new StandIn("--unplug-on", "008"))
            using (MainForm form = FindThenSetTimeDate(standIn, false))
            {
                Assert.Equal("The instrument's time and date could not be set.", form.statusLabel.Text);
                // The port is read from Instrument's private field to check that the failed job
                // closed it.
                Assert.False(StandIn.PortOf(form.instrument).IsOpen);
            }
        }
    }
}
