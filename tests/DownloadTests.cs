/*
 * Drives the whole download through MainForm. Each test writes the settings file beside the test
 * binary, opens StandIn with result files and options, and presses Find then Download as a user
 * would. It pumps messages until Find is enabled again, then checks the label and the files left
 * in a temporary folder. The cases are a full conversion with deletion, duplicate-file prompts, a
 * lost packet, a failing write and a missing template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using dBadge2_Download_Utility.IniFileModel;
using dBadge2_Download_Utility.MessageBoxModel;
using OfficeOpenXml;
using Xunit;

namespace dBadge2_Download_Utility.Tests
{
    public class DownloadTests : IDisposable
    {
        private static readonly DateTime START = new DateTime(2026, 1, 5, 10, 0, 0);
        /// <summary>
        /// Base name of every written file: the start time, then serial number 1234 padded to seven
        /// digits.
        /// </summary>
        private const string NAME = "2026-01-05-10-00-00 - 0001234";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string resultFile = Path.GetTempFileName();
        /// <summary>
        /// The two payloads differ, so each written wav can be matched byte for byte to its source.
        /// </summary>
        private readonly byte[] note = ResultBuilder.Wav(Encoding.ASCII.GetBytes("WAVEnote"));
        private readonly byte[] audioEvent = ResultBuilder.Wav(Encoding.ASCII.GetBytes("WAVEevent"));

        public DownloadTests()
        {
            File.WriteAllBytes(resultFile, ResultBuilder.Build(START, 61, note, audioEvent));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            File.Delete(resultFile);
        }

        /// <summary>
        /// Writes the settings, the keys of more first, so that they win over the folders.
        /// </summary>
        private void WriteSettings(string more)
        {
            // IniFile.ReadString returns the first matching line, so a binaryPath given in more
            // comes before the default one and is the value read.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IniFile.FILE_NAME),
                "[options]\n" + more + "downloadPath=" + folder + "\nbinaryPath=" + folder + "\n");
        }

        /// <summary>
        /// Find, then Download, as a user presses them.
        /// </summary>
        private static MainForm Download()
        {
            MainForm form = StandIn.OpenMainFormAndFind();
            form.downloadButton.PerformClick();
            // The Download click disables Find at once, and only a completion handler turns it
            // back on, so this waits for the whole run.
            StandIn.Pump(() => form.findButton.Enabled);
            return form;
        }

        [Fact]
        public void DownloadWritesWorkbookAndWavFilesThenClearsTheInstrument()
        {
            WriteSettings("deleteAfterDownload=true\n");
            using (StandIn standIn = new StandIn(resultFile))
            using (MainForm form = Download())
            {
                Assert.Equal("1 of 1 results were downloaded.", form.statusLabel.Text);
                Assert.Equal("Results deleted", standIn.ReadLine());
            }

            Assert.Equal(note, File.ReadAllBytes(Path.Combine(folder, NAME + " - Audio_Note.wav")));
            Assert.Equal(audioEvent, File.ReadAllBytes(Path.Combine(folder, NAME + " - Audio_Event-02.wav")));
            // binaryPath is this same folder, yet no .bin file is left after a successful run.
            Assert.Empty(Directory.GetFiles(folder, "*.bin"));

            using (ExcelPackage package = new ExcelPackage(new FileInfo(Path.Combine(folder, NAME + ".xlsx"))))
            {
                ExcelWorkbook book = package.Workbook;
                Assert.Equal(new[] { "Summary", "Profile_1_Second", "Profile_1_Minute", "Events" }, book.Worksheets.Select(sheet => sheet.Name));

                ExcelWorksheet summary = book.Worksheets["Summary"];
                // Finds the row whose column B holds the label and reads the value beside it in
                // column C.
                Func<string, object> valueOf = label => summary.Cells[summary.Cells["B:B"].First(cell => cell.Text == label).Start.Row, 3].Value;
                Assert.Equal(1234.0, valueOf("Unit Serial Number"));
                Assert.Equal("Line one", valueOf("User Text Line 1"));
                Assert.Equal(START, DateTime.FromOADate((double)valueOf("Start Date/Time")));
                Assert.Equal(ResultBuilder.LAEQ, valueOf("LAeq"));
                Assert.Equal(ResultBuilder.THRESHOLD, valueOf("Threshold"));

                ExcelWorksheet seconds = book.Worksheets["Profile_1_Second"];
                // One header row plus one row per record: 61 records end at row 62, whose time is
                // START + 60 s.
                Assert.Equal(62, seconds.Dimension.End.Row);
                Assert.Equal(START.AddSeconds(60), DateTime.FromOADate((double)seconds.Cells["A62"].Value));
                // Levels follow 70 + i % 10 for record i, so row 5 holds record 3, at 73.
                Assert.Equal(73.0, seconds.Cells["C5"].Value);
                Assert.Equal(new[] { null, "Paused", "Paused", "Paused", null }, Enumerable.Range(11, 5).Select(row => seconds.Cells[row, 12].Value));

                // 61 records close two minute rows: an energy mean of the first 60, then the last alone.
                ExcelWorksheet minutes = book.Worksheets["Profile_1_Minute"];
                Assert.Equal(3, minutes.Dimension.End.Row);
                // The first 60 records hold each level from 70 to 79 six times; their energy mean,
                // 10·log10 of the mean of 10^(L/10), comes to about 75.4 dB. Record 61 is 70
                // again, which gives row 3.
                double mean = 10 * Math.Log10(Enumerable.Range(0, 60).Average(i => Math.Pow(10, (70 + i % 10) / 10.0)));
                Assert.Equal(mean, (double)minutes.Cells["C2"].Value, 6);
                Assert.Equal(70.0, minutes.Cells["C3"].Value);
                Assert.Equal("Paused", minutes.Cells["L2"].Value);

                ExcelWorksheet events = book.Worksheets["Events"];
                Assert.Equal("Pause", events.Cells["E3"].Value);
                Assert.Equal("Audio", events.Cells["E4"].Value);
                Assert.Equal(START.AddSeconds(ResultBuilder.AUDIO_SECOND), DateTime.FromOADate((double)events.Cells["C4"].Value));
            }
        }

        [Fact]
        public void DuplicateAnswersActForEachFileUntilTickedForTheRest()
        {
            // Four copies of one result share a file name, and the workbook already exists. Result
            // 1 is declined and skipped, result 2 gets the ticked Yes and is overwritten, and
            // results 3 and 4 overwrite with no prompt, so three of four count as downloaded.
            WriteSettings("");
            string workbook = Path.Combine(folder, NAME + ".xlsx");
            File.WriteAllText(workbook, "an earlier download");

            // No skips the first; a ticked Yes overwrites this one and the remaining two without a prompt.
            // A prompt past these answers is cancelled.
            Queue<string> answers = new Queue<string>(new[] { "No", "Yes ticked" });
            int prompts = 0;
            // A Windows Forms timer ticks on the window's thread, also inside the modal loop of
            // ShowDialog, so it can answer each box while the test pumps messages.
            using (Timer answerer = new Timer { Interval = 100 })
            using (new StandIn(resultFile, resultFile, resultFile, resultFile))
            {
                answerer.Tick += (sender, e) =>
                {
                    Form box = Application.OpenForms.OfType<MessageBoxExtra>().FirstOrDefault();
                    if (box == null)
                    {
                        return;
                    }
                    prompts++;
                    string answer = answers.Count > 0 ? answers.Dequeue() : "Cancel";
                    box.Controls.OfType<CheckBox>().Single().Checked = answer.EndsWith(" ticked");
                    box.Controls.OfType<Button>().Single(b => answer.StartsWith(b.Text)).PerformClick();
                };
                answerer.Start();

                using (MainForm form = Download())
                {
                    Assert.Equal("3 of 4 results were downloaded.", form.statusLabel.Text);
                }
            }

            Assert.Equal(2, prompts);
            Assert.NotEqual("an earlier download", File.ReadAllText(workbook));
        }

        [Fact]
        public void LostLastPacketFailsTheDownloadAndWritesNothing()
        {
            WriteSettings("");
            // The last packet lies in a long audio event recording, which reads short without an error.
            File.WriteAllBytes(resultFile, ResultBuilder.Build(START, 61, note, ResultBuilder.Wav(new byte[2048])));
            // The file length in 512-byte packets, rounded up: a 5000-byte file gives (5000 + 511)
            // / 512 = 10.
            string lastPacket = ((new FileInfo(resultFile).Length + 511) / 512).ToString();
            using (new StandIn(resultFile, "--lose-packet", lastPacket))
            using (MainForm form = Download())
            {
                Assert.Equal("The download failed: 0 of 1 results were downloaded.", form.statusLabel.Text);
            }

            // The failed result leaves nothing behind: no workbook, wav or binary file.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void DownloadThatThrowsIsAFailureAndClosesThePort()
        {
            // Points binaryPath at a folder that does not exist, which makes the run throw.
            WriteSettings("binaryPath=" + Path.Combine(folder, "missing") + "\n");
            using (new StandIn(resultFile))
            using (MainForm form = Download())
            {
                Assert.Equal("The download failed: 0 of 1 results were downloaded.", form.statusLabel.Text);
                Assert.False(StandIn.PortOf(form.instrument).IsOpen);
            }
        }

        [Fact]
        public void MissingTemplateStopsTheRun()
        {
            WriteSettings("deleteAfterDownload=true\ntemplatePath=" + Path.Combine(folder, "missing.xlsx") + "\n");
            using (new StandIn(resultFile, resultFile))
            using (MainForm form = Download())
            {
                Assert.Equal("0 of 2 results were downloaded.", form.statusLabel.Text);
            }

            Assert.Empty(Directory.GetFiles(folder, "*.xlsx"));
        }
    }
}
