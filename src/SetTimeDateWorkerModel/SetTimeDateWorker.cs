/*
 * Sets an instrument's clock on a background thread and hands the outcome to the main form. The
 * caller passes an InstrumentModel.Instrument as the worker argument. OnDoWork opens it, asks it
 * to set its time and date, and closes it. It then reports 100% progress, which OnProgressChanged
 * forwards to the form. The shared completionStatus flags are filled in during the work and read
 * in OnRunWorkerCompleted.
 */
using System.ComponentModel;
using System.Threading;

namespace dBadge2_Download_Utility.SetTimeDateWorkerModel
{
    public class SetTimeDateWorker : BackgroundWorker
    {
        public class SetTimeDateCompletion
        {
            public bool error;
            public bool cancelled;
        } //end class SetTimeDateCompletion

        #region Private Member Variables
        /// <summary>
        /// Replaced at the start of every run so that flags from an earlier run never carry into
        /// the next report.
        /// </summary>
        SetTimeDateCompletion completionStatus = new SetTimeDateCompletion();
        #endregion Private Member Variables

        #region Constructor
        public SetTimeDateWorker()
        {
            this.WorkerSupportsCancellation = true;
            this.WorkerReportsProgress = true;
        }
        #endregion Constructor

        #region BackgroundWorker Overrides
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);

            completionStatus = new SetTimeDateCompletion();

            // A thread's Name can be assigned only once, and pool threads are reused, so it is set
            // only when still unnamed.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "SetTimeDateWorker";
            }

            InstrumentModel.Instrument instrument = e.Argument as InstrumentModel.Instrument;

            // A missing or wrong-typed argument ends the work with both flags false and no
            // progress reported.
            if (instrument == null)
            {
                return;
            }
            else if (this.CancellationPending)
            {
                e.Cancel = true;
                this.completionStatus.cancelled = true;
                return;
            }

            if (instrument.Open())
            {
                // Error is set when the instrument did not accept the time, below when the port
                // did not open, and at completion when the work threw.
                try
                {
                    completionStatus.error = !instrument.SetTimeDate();
                }
                finally
                {
                    // Close runs even if SetTimeDate throws, so the port is released before the
                    // exception reaches the completion handler.
                    instrument.Close();
                }
            }
            else
            {
                completionStatus.error = true;
            }

            this.ReportProgress(100);
            Thread.Sleep(250);

        }

        protected override void OnProgressChanged(ProgressChangedEventArgs e)
        {
            MainForm.Instance.SetTimeDateProgressChanged(e.ProgressPercentage);
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            // OR keeps an error already recorded during the work and adds one when the work threw.
            this.completionStatus.error |= (e.Error != null);
            MainForm.Instance.SetTimeDateCompleted(this.completionStatus);
        }
        #endregion BackgroundWorker Overrides
    }

}
