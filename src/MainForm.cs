/*
 * Builds a fixed-size window with three buttons, a status label and a progress bar, and runs one
 * operation at a time. Find probes the serial ports on a thread-pool task and keeps the first
 * instrument that returns a status. Download and Set time/date pass that instrument to their
 * BackgroundWorker. Each operation first disables all three buttons, and the completion handlers
 * turn them back on. ShowMessageBoxExtra may be called from any thread and always shows the box on
 * the window's thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using dBadge2_Download_Utility.DownloadWorkerModel;
using dBadge2_Download_Utility.InstrumentModel;
using dBadge2_Download_Utility.MessageBoxModel;
using dBadge2_Download_Utility.ResourceModel.Strings;
using dBadge2_Download_Utility.SetTimeDateWorkerModel;

namespace dBadge2_Download_Utility
{
    /// <summary>
    /// The main window: finds the instrument, then downloads its results or sets its clock. The
    /// workers report back through the static Instance.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently built form; building a second
        /// form sends every call made through Instance to that one.
        /// </summary>
        public static MainForm Instance { get; private set; }

        /// <summary>
        /// The default folder of the downloaded files and of the kept binaries.
        /// </summary>
        public static readonly string CatchAllDownloadPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "dBadge2 Downloads");

        public static readonly string DefaultTemplatePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ResultTemplate.xlsx");

        /// <summary>
        /// These fields are internal, so the tests in this document can press the buttons and read
        /// the label and the instrument field directly.
        /// </summary>
        internal readonly Button findButton = new Button { Text = "Find instrument", Location = new Point(12, 12), Size = new Size(150, 30) };
        internal readonly Button downloadButton = new Button { Text = "Download", Location = new Point(180, 12), Size = new Size(150, 30), Enabled = false };
        internal readonly Button setTimeDateButton = new Button { Text = "Set time/date", Location = new Point(348, 12), Size = new Size(149, 30), Enabled = false };
        internal readonly Label statusLabel = new Label { Text = "Connect the instrument, then press Find instrument.", Location = new Point(12, 54), Size = new Size(485, 150) };
        internal readonly ProgressBarModel.ProgressBar progressBar = new ProgressBarModel.ProgressBar { Location = new Point(12, 212), Size = new Size(485, 36) };

        /// <summary>
        /// Null until a Find succeeds, and set back to null by a later Find that finds nothing; it
        /// is the argument each worker run receives.
        /// </summary>
        internal Instrument instrument;
        /// <summary>
        /// One worker of each kind is reused for every run; RunWorkerAsync throws if that worker is
        /// still busy, and the disabled buttons keep that from happening.
        /// </summary>
        private readonly DownloadWorker downloadWorker = new DownloadWorker();
        private readonly SetTimeDateWorker setTimeDateWorker = new SetTimeDateWorker();

        public MainForm()
        {
            Instance = this;
            Directory.CreateDirectory(CatchAllDownloadPath);

            this.Text = "dBadge2 Download Utility";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.ClientSize = new Size(509, 260);
            this.Controls.AddRange(new Control[] { findButton, downloadButton, setTimeDateButton, statusLabel, progressBar });

            findButton.Click += async (sender, e) => await FindInstrumentAsync();
            downloadButton.Click += (sender, e) => StartWorker(downloadWorker);
            setTimeDateButton.Click += (sender, e) => StartWorker(setTimeDateWorker);
        }

        /// <summary>
        /// Asks each serial port in turn for the instrument's status; the first that answers is
        /// kept for Download and Set time/date.
        /// </summary>
        public async Task FindInstrumentAsync()
        {
            EnableButtons(false, false);
            statusLabel.Text = "Searching for an instrument...";

            // Opening and querying each port blocks, so the loop runs off the window's thread;
            // when started from the Find button, the assignment after the await happens back on
            // the window's thread.
            instrument = await Task.Run(() =>
            {
                // Ports are tried in the order GetPortNames returns them and the first that
                // answers wins, so with two instruments attached, that order decides which one is
                // kept.
                foreach (string portName in SerialPort.GetPortNames())
                {
                    Instrument candidate = new Instrument(portName);
                    if (candidate.Open())
                    {
                        Instrument.InstrumentStatus status = candidate.ReadDeviceStatus();
                        // Close is called on every candidate that opened, including the one
                        // returned, before its status is checked.
                        candidate.Close();
                        if (status != null)
                        {
                            return candidate;
                        }
                    }
                }
                return null;
            });

            if (instrument == null)
            {
                statusLabel.Text = "No instrument was found. Check that it is connected, then press Find instrument.";
            }
            else
            {
                // The label is built from the kept instrument's Status property, not from the
                // local read in the loop; serial "0004321" with the IS variant gives "Serial
                // number: 0004321" and "IS variant: Yes".
                Instrument.InstrumentStatus status = instrument.Status;
                statusLabel.Text = string.Format(
                    "Instrument found on {0}\nSerial number: {1}\nModel: {2}\nFirmware version: {3}\nIS variant: {4}\nNumber of results: {5}",
                    status.portName, status.serialNumber, status.deviceType, status.firmwareVersion,
                    status.isVariant == Instrument.E_IS_VARIANT.E_IS_IS ? SRGeneral_Strings.Yes : SRGeneral_Strings.No, status.numberOfResults);
            }

            // Find is always re-enabled; the instrument actions only when an instrument was kept.
            EnableButtons(true, instrument != null);
        }

        private void StartWorker(System.ComponentModel.BackgroundWorker worker)
        {
            EnableButtons(false, false);
            // Reset to percentage mode because an earlier download may have left the bar in text
            // mode, showing a message.
            progressBar.NumberMode = ProgressBarModel.ProgressBar.ENumberMode.ENM_PERCENTAGE;
            progressBar.Value = 0;
            worker.RunWorkerAsync(instrument);
        }

        private void EnableButtons(bool find, bool instrumentActions)
        {
            findButton.Enabled = find;
            downloadButton.Enabled = instrumentActions;
            setTimeDateButton.Enabled = instrumentActions;
        }

        public DialogResultExtra ShowMessageBoxExtra(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowMessageBoxExtra(text, caption, buttons, icon, false, string.Empty, false);
        }

        /// <summary>
        /// Shows the box on the window's thread, so the workers may call it from theirs and wait
        /// for the answer.
        /// </summary>
        public DialogResultExtra ShowMessageBoxExtra(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            bool showCheckBox, string checkBoxText, bool checkBoxChecked)
        {
            // On a worker thread, Invoke runs this same method on the window's thread and blocks
            // the caller until the box closes, then returns its answer.
            if (this.InvokeRequired)
            {
                return (DialogResultExtra)this.Invoke(new Func<DialogResultExtra>(() =>
                    ShowMessageBoxExtra(text, caption, buttons, icon, showCheckBox, checkBoxText, checkBoxChecked)));
            }

            // ShowExtra reads the check box before the using block disposes the box.
            using (MessageBoxExtra box = new MessageBoxExtra(text, caption, buttons, icon, showCheckBox, checkBoxText, checkBoxChecked))
            {
                return box.ShowExtra(this);
            }
        }

        /// <summary>
        /// Each flag bit in StatusType is applied on its own, in this fixed order. A status
        /// carrying both the xlsx and wav bits leaves "Written: a.xlsx", a newline, then "Written:
        /// b.wav", and the xlsx bit replaces any text the text bit has just set.
        /// </summary>
        public void DownloadProgressChanged(int percentage, DownloadWorker.DownloadStatus status)
        {
            DownloadWorker.DownloadStatus.E_STATUS_TYPE type = status.StatusType;

            if ((type & DownloadWorker.DownloadStatus.E_STATUS_TYPE.E_ST_TEXT) != 0)
            {
                statusLabel.Text = status.Text;
            }

            if ((type & DownloadWorker.DownloadStatus.E_STATUS_TYPE.E_ST_PROGRESS) != 0)
            {
                progressBar.Value = status.Percentage;
                progressBar.NumberMode = ProgressBarModel.ProgressBar.ENumberMode.ENM_PERCENTAGE;
            }

            // Checked after the progress bit, so a status with both bits ends in text mode, with
            // the message as the caption.
            if ((type & DownloadWorker.DownloadStatus.E_STATUS_TYPE.E_ST_PROGRESS_MESSAGE) != 0)
            {
                progressBar.ProgressText = status.ProgressMessage;
                progressBar.NumberMode = ProgressBarModel.ProgressBar.ENumberMode.ENM_TEXT;
            }

            if ((type & DownloadWorker.DownloadStatus.E_STATUS_TYPE.E_ST_XLSX_FILENAME) != 0)
            {
                statusLabel.Text = "Written: " + status.XlsxFilename;
            }

            if ((type & DownloadWorker.DownloadStatus.E_STATUS_TYPE.E_ST_WAV_FILENAME) != 0)
            {
                statusLabel.Text += "\nWritten: " + status.WavFilename;
            }
        }

        public void DownloadCompleted(DownloadWorker.DownloadCompletion completion)
        {
            progressBar.NumberMode = ProgressBarModel.ProgressBar.ENumberMode.ENM_PERCENTAGE;
            // Cancellation is tested before error, so a completion with both set reports a cancel;
            // only success moves the bar to 100, and otherwise it stays where the download
            // stopped.
            if (completion.cancelled)
            {
                statusLabel.Text = string.Format("The download was cancelled: {0} of {1} results were downloaded.", completion.numberDownloaded, completion.numberOfResults);
            }
            else if (completion.error)
            {
                statusLabel.Text = string.Format("The download failed: {0} of {1} results were downloaded.", completion.numberDownloaded, completion.numberOfResults);
            }
            else
            {
                progressBar.Value = 100;
                statusLabel.Text = string.Format("{0} of {1} results were downloaded.", completion.numberDownloaded, completion.numberOfResults);
            }
            EnableButtons(true, true);
        }

        public void SetTimeDateProgressChanged(int percentage)
        {
            progressBar.Value = percentage;
        }

        public void SetTimeDateCompleted(SetTimeDateWorker.SetTimeDateCompletion completion)
        {
            // Error and cancellation share one message, so the label does not tell them apart.
            statusLabel.Text = completion.error || completion.cancelled
                ? "The instrument's time and date could not be set."
                : "The instrument's time and date were set from this computer's clock.";
            EnableButtons(true, true);
        }
    }
}
