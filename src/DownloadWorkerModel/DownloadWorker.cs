/*
 * Downloads every stored result from an instrument on a background thread and turns each one into
 * a spreadsheet workbook, plus WAV files when the result holds audio. OnDoWork opens the
 * instrument and pulls each result's bytes, packet by packet, into a temporary GUID-named .bin
 * file. It then hands that file to ConvertToFiles, which reads it in one fixed order (cumulative
 * record, per-second profiles, events, audio) and fills the template's summary, profile, event and
 * histogram sheets before saving. Progress reports and written file names reach the main form as
 * DownloadStatus objects through ReportProgress. The completionStatus field is reset at the start
 * of each run and carries the counts and error flag to OnRunWorkerCompleted. Results on the
 * instrument are deleted only when every one of them converted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using dBadge2_Download_Utility.InstrumentModel;
using dBadge2_Download_Utility.IniFileModel;
using dBadge2_Download_Utility.ResultTemplateModel;
using dBadge2_Download_Utility.SnapProtocolModel;
using dBadge2_Download_Utility.MessageBoxModel;
using dBadge2_Download_Utility.ResourceModel;
using dBadge2_Download_Utility.ResourceModel.Strings;
using dBadge2_Download_Utility.CommandLineModel;

namespace dBadge2_Download_Utility.DownloadWorkerModel
{
	/// <summary>
	/// This worker class is used to asynchronously download results from the instrument.
	/// </summary>
	public class DownloadWorker : BackgroundWorker {

		#region public type definitions

		/// <summary>
		/// Carries one progress update from the worker thread to the form. Each property setter
		/// stores its value and ORs the matching flag into statusType, so the receiver can tell
		/// which fields were set. For example, setting Text and then Percentage leaves E_ST_TEXT |
		/// E_ST_PROGRESS, which is 0x0003. Strings that were never set stay empty, and Percentage
		/// stays 0.
		/// </summary>
		public class DownloadStatus
		{
			// Enumerated bit-flags - allows any combination of the above types
			[Flags]
			public enum E_STATUS_TYPE
			{
				E_ST_NONE = 0,				// Invalid type
				E_ST_TEXT = 0x0001,			// Message text
				E_ST_PROGRESS = 0x0002,		// Progress in percent
				E_ST_XLSX_FILENAME = 0x0004, // An XLSX file was written
				E_ST_WAV_FILENAME = 0x0008,	// A WAV file was written
				E_ST_PROGRESS_MESSAGE = 0x0010, // Progress message
				E_ST_MIN = E_ST_NONE,
				E_ST_MAX = E_ST_PROGRESS_MESSAGE,
			};

			private int percentage = 0;
			private string text = String.Empty;
			private string progress_message = String.Empty;
			private string xlsx_filename = String.Empty;
			private string wav_filename = String.Empty;
			/// <summary>
			/// Starts with no flags set. Only the setters below and the StatusType setter change
			/// it.
			/// </summary>
			private E_STATUS_TYPE statusType = E_STATUS_TYPE.E_ST_NONE;

			public DownloadStatus()
			{
			}

			public string Text
			{
			  get { return text; }
			  set
			  {
				text = value;
				statusType |= E_STATUS_TYPE.E_ST_TEXT;
			  }
			}

			public string ProgressMessage
			{
			  get { return progress_message; }
			  set
			  {
				progress_message = value;
				statusType |= E_STATUS_TYPE.E_ST_PROGRESS_MESSAGE;
			  }
			}

			/// <summary>
			/// The form receives this value and also the percent argument given to ReportProgress.
			/// The two differ in the "please wait" reports, which pass 100 to ReportProgress while
			/// Percentage is set to 0.
			/// </summary>
			public int Percentage
			{
			  get { return percentage; }
			  set
			  {
				percentage = value;
				statusType |= E_STATUS_TYPE.E_ST_PROGRESS;
			  }
			}

			public string XlsxFilename
			{
			  get { return xlsx_filename; }
			  set
			  {
				xlsx_filename = value;
				statusType |= E_STATUS_TYPE.E_ST_XLSX_FILENAME;
			  }
			}

			public string WavFilename
			{
			  get { return wav_filename; }
			  set
			  {
				wav_filename = value;
				statusType |= E_STATUS_TYPE.E_ST_WAV_FILENAME;
			  }
			}

			/// <summary>
			/// The setter replaces the whole flag set instead of ORing into it, so assigning it
			/// after setting the other properties discards the flags they added.
			/// </summary>
			public E_STATUS_TYPE StatusType
			{
			  get { return statusType; }
			  set { statusType = value; }
			}
		}

		/// <summary>
		/// Summary handed to the main form when the run ends. OnDoWork fills in the counts and sets
		/// error when a download stops short, and OnRunWorkerCompleted also sets error when the
		/// work threw. numberDownloaded counts only results whose conversion returned CTFR_OK. It
		/// can therefore stay below numberOfResults even when error is false, for example when
		/// duplicates were skipped.
		/// </summary>
		public class DownloadCompletion {
			public bool error = false;		// true on error
			public bool cancelled = false;	// true if cancelled
			public int numberOfResults = 0;	// number of results total
			public int numberDownloaded = 0;	// number of results downloaded and saved
		}

		#endregion

		// private type definitions

		private enum EConvertToFilesResult {
			/// <summary>
			/// Outcome of ConvertToFiles. OnDoWork ends the whole result loop on CTFR_NO_TEMPLATE
			/// and counts a result as downloaded only on CTFR_OK. It treats the other two values as
			/// a result that was not downloaded and moves on to the next one.
			/// </summary>
			CTFR_OK,		// Converted okay
			CTFR_NO_TEMPLATE,	// No template
			CTFR_BAD_TEMPLATE,	// Bad template
			CTFR_FAIL,		// Conversion failed
		};

		private const bool DEFAULT_SHOW_HISTOGRAM = false;	// Show histogram on worksheets

		/// <summary>
		/// A row of the one-minute sheet is closed once the running total's sample_count reaches
		/// this value.
		/// </summary>
		private const int PROFILES_PER_MINUTE = 60;	// 1-second profiles per 1-minute profile

		// Stores details of download completion
		private DownloadCompletion completionStatus = new DownloadCompletion();

		/// <summary>
		/// Both flags must be set before the worker is used. BackgroundWorker throws
		/// InvalidOperationException from CancelAsync when cancellation is unsupported, and from
		/// ReportProgress when progress reporting is off, and this class calls both.
		/// </summary>
		public DownloadWorker()
			: base()
		{
			// This class supports cancellation
			this.WorkerSupportsCancellation = true;

			// This class is able to report progress
			this.WorkerReportsProgress = true;
		}

		/// <summary>
		/// Runs on a thread-pool thread and expects the Instrument in e.Argument. Each result goes
		/// through four steps in order: download to a temp file, conversion, then saving or
		/// deleting the binary, then counting. Once the try block is entered, the finally block
		/// closes the instrument on every path out.
		/// </summary>
		protected override void OnDoWork(DoWorkEventArgs e)
		{
			// The base call raises any DoWork handlers attached from outside, on this same thread,
			// before the download begins.
			base.OnDoWork(e);

			// Reset before the null check, so a run with no instrument still completes with all
			// counts at zero and no error. It also means a worker that is started again reports
			// only its newest run.
			completionStatus = new DownloadCompletion();    // reset status

			// Set thread name if not done already.
			// This allows easier identification of this thread because its name appears in the call stack window in the debugger.
			if (Thread.CurrentThread.Name == null)
			{
				// A thread's name can be set only once, and pool threads are reused by later runs.
				// The null check avoids the InvalidOperationException that a second assignment
				// would throw.
				Thread.CurrentThread.Name = "DownloadWorkerThread";
			}

			// The as cast yields null for a missing argument or one of another type. In either
			// case the method returns without downloading anything, and the completion handler
			// still runs with the freshly reset status.
			Instrument instrument = e.Argument as Instrument;
			// Declared outside the result loop, so its value carries over from one result to the
			// next. A progress report is sent only when the new percent differs from the last one
			// seen, whichever result that came from.
			int lastPercent = -1;	// last percent completion reported

			if (instrument == null)
			{
				return;
			}

			// Options are read once per run, so any change made while the worker runs applies only
			// to the next run.
			bool deleteResults = IniFile.ReadBool("options", "deleteAfterDownload", false);
			String binaryPath = IniFile.ReadString("options", "binaryPath", MainForm.CatchAllDownloadPath);
			bool saveBinary = IniFile.ReadBool("options", "binarySave", false);

			// Taken from the status read before Open. The loop bound re-reads
			// instrument.Status.numberOfResults on every pass, and the delete check at the end
			// compares against it too.
			completionStatus.numberOfResults = instrument.Status.numberOfResults; // Get results count

			try
			{
            // When Open returns false, nothing is downloaded, numberDownloaded stays 0, no delete
            // is attempted, and the finally block still closes the instrument.
            if (instrument.Open())
			{
				// These two flags are passed by reference to ConvertToFiles, so an answer given
				// with the checkbox ticked holds for every later result in this run. For example,
				// answering No with the checkbox ticked sets skipDuplicates and clears
				// promptOnDuplicate. Every later duplicate is then skipped without a prompt.
				bool promptOnDuplicate = true; // User will be prompted on duplicates unless checkbox selected

				// XLSX files with same name as existing files may be skipped rather than overwriting the existing file
				bool skipDuplicates = false; // true to skip duplicates
    
				// Iterate over results and download each
				for (int result = 0; result < instrument.Status.numberOfResults; result++)
				{
					#region Cancel check

					// Cancel?
					if (this.CancellationPending)
					{
						// Stop the loop
						e.Cancel = true;
						// Cancellation is checked only between results, so a result that is
						// already downloading or converting runs to its end first. This field is
						// what carries the cancellation to the form. The result at this index is
						// never converted, so numberDownloaded stays below the total and the
						// instrument's results are kept.
						completionStatus.cancelled = true;
						break;
					}
					#endregion

					#region Progress reporting

					// Numbering is 1-based for the message, so the first of three results reads as
					// 1 of 3.
					string progressMessage = SRGeneral_Strings.DownloadProgress(result + 1, instrument.Status.numberOfResults);

					#endregion

					// Guid for every file
					string binFilename = Path.Combine(binaryPath, Guid.NewGuid().ToString() + ".bin");
					// Set once the whole result was received and written.
					bool downloadComplete = false;

					// FileMode.Create opens a new GUID-named file for writing. Because the name is
					// new for each result, an earlier result's binary in binaryPath is not reused
					// before it is renamed or deleted.
					using (FileStream fs = new FileStream(binFilename, FileMode.Create))
					{
						#region Downloading bin file
						
						//-----------------------------------------
						// Request result download
						//
						using (BinaryWriter bw = new BinaryWriter(fs))
						{
							// Returns the result's size in bytes. All the packet counting and
							// progress below is based on this value.
							UInt32 binaryLength = instrument.RequestResultDownload(result);	// request the result via COM port

							// Counts down as packets are written. Reaching 0 is what marks the
							// download as complete.
							UInt32 bytesRemaining = binaryLength;

							// Round up to nearest 512
							UInt32 packetCount = binaryLength / Snap.DATA_DATA_SIZE;
							// Rounds the packet count up. For example, if DATA_DATA_SIZE were 512,
							// a length of 1200 gives 1200 / 512 = 2 with 176 left over, so
							// packetCount becomes 3. A length of 0 gives 0 packets: the loop never
							// runs, bytesRemaining is already 0, and the empty result counts as
							// complete.
							if (binaryLength % Snap.DATA_DATA_SIZE > 0) packetCount++;

							// The NAK is sent once, before the loop. After that, the ACK sent at
							// the end of each iteration releases the next packet.
							instrument.SendSnapNakPacket(); // Send NAK to trigger response

							// Iterate until all data received or timeout occurs
							UInt32 packetIndex = 0;
							Snap.SnapPacket packet = null;

							// Receive all packets
							while (packetIndex < packetCount)
							{
								// Read packet
								packet = instrument.ReadNextSnapPacket();

								// If packet received then write to disk
								if ((packet != null) && (bw != null))
								{
									// A full packet is written whole while more than one packet's
									// worth remains. Once bytesRemaining is at most
									// DATA_DATA_SIZE, this is the last packet, and only
									// bytesRemaining bytes are written, so the padding at its end
									// is dropped. In the 1200-byte example, remaining counts of
									// 1200 and 688 take this branch, and 176 takes the other.
									if (bytesRemaining > Snap.DATA_DATA_SIZE)
									{
										try
										{
											// The packet's DataBytes are written whole, and
											// bytesRemaining is reduced by DATA_DATA_SIZE rather
											// than by the array's length. Each full packet is
											// therefore taken to carry exactly that many bytes.
											bw.Write(packet.DataBytes);
										}
										catch (Exception)
										{
											// A failed write ends this result's download short
											// of its length.
											break;
										}
										bytesRemaining -= Snap.DATA_DATA_SIZE;
									}
									else
									{
										// This write is not inside a try. An exception here leaves
										// OnDoWork, the finally block closes the instrument, and
										// OnRunWorkerCompleted records the error from e.Error.
										bw.Write(packet.DataBytes, 0, (int)bytesRemaining);
										bytesRemaining = 0;
									}
								}
								else
								{
									// A read timeout ends this result's download short of its
									// length.
									break;
								}

								// The index advances past each packet written, so the loop ends
								// after packetCount packets.
								packetIndex++;

								// The ACK is sent after every packet written and releases the
								// next packet.
								instrument.SendSnapAckPacket(); // Send ACK to move on

								// Percent of the result received so far, in integer arithmetic.
								// After the first packet of the 1200-byte example this is (1200 -
								// 688) * 100 / 1200 = 42. The division by binaryLength is reached
								// only inside the loop, which does not run for a zero length.
								int percent = (int)(((binaryLength - bytesRemaining) * 100) / binaryLength);
								if (percent != lastPercent)
								{
									// Update the download progress
									DownloadStatus state = new DownloadStatus();
									state.Text = progressMessage;
									state.Percentage = percent;
									// ReportProgress hands the state over to the thread that
									// started the worker. There, OnProgressChanged forwards it to
									// the form.
									this.ReportProgress(percent, state);
								}
								lastPercent = percent;
							}
							// A download that stopped short of its length is an error, and the
							// result is not converted.
							downloadComplete = (bytesRemaining == 0);
							// The |= keeps an error from an earlier result, so one short download
							// marks the whole run as failed even if later results succeed.
							completionStatus.error |= !downloadComplete;

							// Both are closed here, before ConvertToFiles reopens the file by
							// path. This write handle shares only read access, so leaving it open
							// would make that FileMode.Open, which asks for read and write access,
							// fail. File.Move and File.Delete below also need the file closed. The
							// enclosing using blocks dispose them again with no further effect.
							bw.Close();
							fs.Close();
						}
						#endregion

						#region Converting bin to worksheet(s) and wav(s)

						// Custom spreadsheet
						string xlsxFilePath = null;
						// When the download stopped short, conversion is skipped and xlsxFilePath
						// stays null. Otherwise the duplicate flags go in by reference and may
						// come back changed for the next result.
						EConvertToFilesResult convertResult = !downloadComplete ? EConvertToFilesResult.CTFR_FAIL : ConvertToFiles(instrument.Status, binFilename, result,
							ref promptOnDuplicate, ref skipDuplicates, out xlsxFilePath);

						// Result template missing?
						if (convertResult == EConvertToFilesResult.CTFR_NO_TEMPLATE)
						{
							// The break leaves the result loop, so no later result is tried. The
							// save-or-delete step below is skipped for this result, which leaves
							// its GUID-named binary in binaryPath. Since numberDownloaded is now
							// below the total, nothing is deleted on the instrument. A bad
							// template, in contrast, does not stop the loop.
							break;
						}

						// With saveBinary on, the binary takes the workbook's base name.
						// xlsxFilePath is set as soon as the cumulative record is valid, so it is
						// also non-null for a skipped duplicate or a later conversion failure. The
						// binary is renamed in those cases too.
						if (saveBinary)
						{
							// A null path means the download stopped short or the cumulative
							// record was never read. The binary then keeps its GUID name.
							if (xlsxFilePath != null)
							{
								try
								{
									// Only the workbook's file name is reused. The folder stays
									// binaryPath, which is read from a separate option than the
									// workbook's downloadPath.
									string binSavePath = Path.Combine(binaryPath, Path.GetFileNameWithoutExtension(xlsxFilePath) + ".bin");

									// Delete current if file already exists
									if (File.Exists(binSavePath))
									{
										// This will backup the original file in case this method fails
										FileInfo fi = new FileInfo(binFilename);
										// File.Move throws when the destination already exists, so
										// an existing binary with the same name is replaced
										// through FileInfo.Replace instead.
										fi.Replace(binSavePath, null);
									}
									else
									{
										File.Move(binFilename, binSavePath);
									}
								}
								catch (Exception)
								{
									// A failed rename turns even a good conversion into CTFR_FAIL.
									// The result is then not counted, and the instrument's results
									// are not deleted at the end.
									convertResult = EConvertToFilesResult.CTFR_FAIL;
								}
							}
						}
						else // remove bin file, its no longer required
						{
							try
							{
								// Deletion errors are ignored. A binary that cannot be deleted
								// stays in binaryPath, and the result still counts if it
								// converted.
								File.Delete(binFilename);
							}
							catch (Exception)
							{
							}
						}

						// If conversion worked okay then increment successful download count
						if (convertResult == EConvertToFilesResult.CTFR_OK)
						{
							// This counter alone decides whether the delete-all step below runs.
							completionStatus.numberDownloaded++;
						}

						#endregion

					} // End using binFileName
				} // Next result
				// Results on the instrument are deleted only when every one converted with
				// CTFR_OK. With zero results both counts are 0, so the check passes, and if
				// deleting is enabled, DeleteAllResults is still sent.
				if (completionStatus.numberDownloaded == instrument.Status.numberOfResults)
				{
					//-----------------------------------------
					// Clear results
					//
					if (deleteResults == true)
					{
						// The state carries Percentage 0 while ReportProgress is given 100, and
						// the form receives both values.
						DownloadStatus state = new DownloadStatus();
						state.Text = SRGeneral.DeletingResults;
						state.Percentage = 0;
						state.ProgressMessage = SRGeneral_Strings.PleaseWait;
						this.ReportProgress(100, state);

						// Sent while the instrument is still open. The finally block closes it
						// afterwards.
						instrument.DeleteAllResults();				// Send clear request to instrument
					}
					//
					//-----------------------------------------

				}
			}

			}
			finally
			{
				// Close runs whether or not Open succeeded, and when the work throws.
				if (instrument != null)
				{
					instrument.Close();
				}
			}
		}

		/// <summary>
		/// Does not call the base method, so handlers attached to ProgressChanged are not raised,
		/// and every update goes to the form's DownloadProgressChanged instead. Every
		/// ReportProgress call in this class passes a DownloadStatus, so state is not null for
		/// those reports.
		/// </summary>
		protected override void OnProgressChanged(ProgressChangedEventArgs e)
		{
            DownloadStatus state = e.UserState as DownloadStatus;
			MainForm.Instance.DownloadProgressChanged(e.ProgressPercentage, state);
		}

		/// <summary>
		/// Runs after DoWork ends, whether it returned normally, was cancelled or threw. There is
		/// no base call, so handlers attached to RunWorkerCompleted are not raised.
		/// </summary>
		protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
		{
			// Reports the stored completion status. An exception that ended the work counts as
			// an error; e.Cancelled is not read.
			completionStatus.error |= (e.Error != null);
			// Passes the same object that OnDoWork filled in. A new object replaces it only when
			// the next run starts.
			MainForm.Instance.DownloadCompleted(completionStatus);

		}

		/// <summary>
		/// Reads the downloaded binary at tempFilePath from start to end and builds one workbook
		/// from the template, plus WAV files for any audio. The sections come in this order: the
		/// cumulative record, profileRecordCount per-second profiles, pauseEventCount +
		/// audioEventCount events, an optional audio note, then audioWavCount audio blocks. Each
		/// section starts where the previous one ended, so the reads must keep this order.
		/// xlsxFilePath stays null until the cumulative record is valid.
		/// </summary>
		private EConvertToFilesResult ConvertToFiles(Instrument.InstrumentStatus instrumentStatus, String tempFilePath, int resultIndex, 
			ref bool promptOnDuplicate, ref bool skipDuplicates, out String xlsxFilePath)
		{
			string wavNoteFilePath;
			string wavFilePath;
			// Local to one conversion. Starting at -1 makes the first computed percent, even 0,
			// produce a report.
			int lastPercent = -1;	// last percent completion reported

			// Message shown with every conversion progress report, numbered 1-based as in
			// OnDoWork.
			string progressMessage = SRGeneral_Strings.ConvertProgress(resultIndex + 1, instrumentStatus.numberOfResults);

			// Colour code limits?
			ResultTemplate.EProfileLimit limitPeakOption = (ResultTemplate.EProfileLimit)IniFile.ReadInt("options", "profilePeakLimitOption", 0);
			ResultTemplate.EProfileLimit limitOtherOption = (ResultTemplate.EProfileLimit)IniFile.ReadInt("options", "profileOtherLimitOption", 0);

			// Include histogram?
			bool showHistogram = IniFile.ReadBool("options", "showHistogram", DEFAULT_SHOW_HISTOGRAM);

			// Output file
			xlsxFilePath = null;

			// Read on every call, so the template is checked again for each result.
			string templatePath = IniFile.ReadString("options", "templatePath", MainForm.DefaultTemplatePath);

			if (!File.Exists(templatePath))
			{
				// Returned without showing a message. OnDoWork ends the whole result loop on this
				// value.
				return EConvertToFilesResult.CTFR_NO_TEMPLATE;
			}

			//-----------------------------------------
			// Create result
			//
			ResultTemplate result = new ResultTemplate(templatePath);

			// An unusable template is reported to the user once per result, because OnDoWork keeps
			// going after CTFR_BAD_TEMPLATE.
			if (!result.IsValid)
			{
				MainForm.Instance.ShowMessageBoxExtra(string.Format(SRGeneral.BadTemplateText, Path.GetFileName(templatePath)),
					SRGeneral_Strings.BadTemplateCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return EConvertToFilesResult.CTFR_BAD_TEMPLATE;
			}

			//
			//-----------------------------------------

			// Input/Read file
			try
			{
				// Input temp file
				using (FileStream fs = new FileStream(tempFilePath, FileMode.Open))
				{
					// The reader advances through the file as each record is constructed from it.
					// Every later section relies on the earlier ones having consumed exactly their
					// own bytes.
					using (BinaryReader br = new BinaryReader(fs))
					{
						// Cumulative section
						Instrument.CumulativeRecord cumulativeRecord = new Instrument.CumulativeRecord(br);
						// An invalid cumulative record ends the conversion before any file name is
						// known, so xlsxFilePath stays null.
						if (!cumulativeRecord.valid)
						{
							return EConvertToFilesResult.CTFR_FAIL;
						}

						#region Filenames...

						// Built from the start time's year-to-second fields, the serial number and
						// the extension. Two results that give the same values produce the same
						// name, and the second one meets the duplicate check below.
						String filename = string.Format(ResultTemplate.XLSX_FILENAME_FORMAT, 
							cumulativeRecord.startTime.Year, cumulativeRecord.startTime.Month, cumulativeRecord.startTime.Day,
							cumulativeRecord.startTime.Hour, cumulativeRecord.startTime.Minute, cumulativeRecord.startTime.Second,
							instrumentStatus.serialNumber, ResultTemplate.XLSX_EXT);

						// XLSX file
						xlsxFilePath = Path.Combine(IniFile.ReadString("options", "downloadPath", MainForm.CatchAllDownloadPath), filename);

						#endregion

						#region Check for duplicate xlsx file
						// Duplicate?
						if (File.Exists(xlsxFilePath))
						{
							// Prompt to overwrite?
							if (promptOnDuplicate)
							{
								String message = SRGeneral_Strings.DuplicateFileText(Path.GetFileName(xlsxFilePath));
								// The box offers Yes, No and Cancel plus a checkbox. The button
								// answer and the checkbox state are read separately below.
								DialogResultExtra duplicateAnswer = MainForm.Instance.ShowMessageBoxExtra(message, 
									SRGeneral_Strings.DuplicateFileCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
									true, SRGeneral_Strings.DuplicateFileCheckboxText, false);
								// Cancel asks the worker to stop; the loop sees it before the next
								// result, and this file is skipped. Yes overwrites. Any other
								// answer, such as No, skips this file. The answer holds for later
								// duplicates only when the checkbox is ticked.
								switch (duplicateAnswer.DialogResult)
								{
									case DialogResult.Cancel:
										this.CancelAsync();
										skipDuplicates = true;
										break;

									// Leaves skipDuplicates as it was, so an OK answer repeats
									// whatever decision an earlier answer made.
									case DialogResult.OK:
										break;

									case DialogResult.Yes:
										skipDuplicates = false;
										break;

									default:
										skipDuplicates = true;
										break;
								}
								// Skip duplicates of remaining
								if (duplicateAnswer.CheckBoxOptionChecked == true)
								{
									// The flag is only ever cleared here. OnDoWork sets it to true
									// once, before its loop, so it is not turned back on during a
									// run.
									promptOnDuplicate = false;
								}
							}
							// Skip writing duplicate
							if (skipDuplicates)
							{
								// When skipDuplicates is left true and prompting is off, every
								// later duplicate comes straight here without a dialog. A
								// duplicate with skipDuplicates false falls through and is
								// overwritten.
								return EConvertToFilesResult.CTFR_FAIL;
							}
						}
						#endregion // Duplicate?

						// Create and output the result
						try
						{
							// A fresh object is created for each report in this block, so no flags
							// carry over from one report to the next.
							DownloadStatus state;

							// FileMode.Create creates or empties the workbook file at once and
							// holds it open while the sheets are filled, but nothing is written
							// through wfs. The workbook itself is written by SaveAs after this
							// stream is disposed.
							using (FileStream wfs = new FileStream(xlsxFilePath, FileMode.Create))
							{
								// UpdateCell writes to the active worksheet, so each sheet is
								// selected before its rows are written. The same switch is used
								// later to return to the profile sheets and add pause marks.
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_SUMMARY;

								#region Summary

								//-----------------------------------------
								// Summary sheet...
								//

								int row = 1;

								//-----------------------------------------
								// Column 1 etc...
								//
								result.UpdateCell(SRSpreadsheet_Strings.InstrumentDetails, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);
								row++;


								// The summary uses column 1 for section headings, column 2 for
								// labels, 3 for values and 4 for units, and calibration figures
								// use columns 7 to 9. Rows are counted as they are written, so a
								// section that is left out moves every row after it up.
								result.UpdateCell(SRSpreadsheet_Strings.UnitSerialNumber, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								// The serial number is written as a double with its own cell
								// style, not as text.
								result.UpdateCell(instrumentStatus.SerialNumberAsDouble, row, 3, ResultTemplate.ECellStyle.ECS_SERIAL_NUMBER);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.FirmwareVersion, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(instrumentStatus.firmwareVersion, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.Model, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(instrumentStatus.deviceType, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.ISVariant, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								// E_IS_IS prints Yes, and any other variant prints No.
								result.UpdateCell(instrumentStatus.isVariant == Instrument.E_IS_VARIANT.E_IS_IS ? SRGeneral_Strings.Yes : SRGeneral_Strings.No, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.UserTextLine1, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.userTextLine1, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.UserTextLine2, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.userTextLine2, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;
								// Two increments leave one blank row before the next section.
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.RunInformation, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

								// The calibration heading shares the run information row. The
								// following rows carry run values in columns 2 and 3 and
								// calibration values in columns 7 to 9, side by side.
								result.UpdateCell(SRSpreadsheet_Strings.CalibrationData, row, 6, ResultTemplate.ECellStyle.ECS_HEADING);


								row++;


								result.UpdateCell(SRSpreadsheet_Strings.StartDateTime, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.startTime, row, 3, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								result.UpdateCell(SRSpreadsheet_Strings.BeforeCalDate, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.calBeforeRun.BlankedTime, row, 8, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.EndTime, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.endTime, row, 3, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								result.UpdateCell(SRSpreadsheet_Strings.BeforeCalSPL, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);

								// A calibration time equal to DateTime.MinValue is treated as no
								// calibration, and the text placeholder is written in place of a
								// number. The same test guards each calibration value below.
								if (cumulativeRecord.calBeforeRun.time == DateTime.MinValue)
								{
									result.UpdateCell("---.-", row, 8, ResultTemplate.ECellStyle.ECS_VALUE);
								}
								else
								{
									result.UpdateCell(cumulativeRecord.calBeforeRun.spl, row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								}

								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 9, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.RunDuration, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.runDuration.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

								result.UpdateCell(SRSpreadsheet_Strings.BeforeCalPotPosition, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);

								if (cumulativeRecord.calBeforeRun.time == DateTime.MinValue)
								{
									result.UpdateCell("---.-", row, 8, ResultTemplate.ECellStyle.ECS_VALUE);
								}
								else
								{
									result.UpdateCell(cumulativeRecord.calBeforeRun.potPosition, row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								}

								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 9, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.MeasurementDuration, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.measurementDuration.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

								result.UpdateCell(SRSpreadsheet_Strings.CalAfterDate, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.calAfterRun.BlankedTime, row, 8, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.PauseDuration, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.pauseDuration.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

								result.UpdateCell(SRSpreadsheet_Strings.AfterCalSPL, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);

								if (cumulativeRecord.calAfterRun.time == DateTime.MinValue)
								{
									result.UpdateCell("---.-", row, 8, ResultTemplate.ECellStyle.ECS_VALUE);
								}
								else
								{
									result.UpdateCell(cumulativeRecord.calAfterRun.spl, row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								}

								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 9, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.NumberOfProfilePoints, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								// Cast to double so the count is written as a number.
								result.UpdateCell((double)cumulativeRecord.profileRecordCount, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

								result.UpdateCell(SRSpreadsheet_Strings.AfterCalPotPosition, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);

								if (cumulativeRecord.calAfterRun.time == DateTime.MinValue)
								{
									result.UpdateCell("---.-", row, 8, ResultTemplate.ECellStyle.ECS_VALUE);
								}
								else
								{
									result.UpdateCell(cumulativeRecord.calAfterRun.potPosition, row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								}

								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 9, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.BatteryLowOccurred, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.batteryLow ? SRGeneral_Strings.Yes : SRGeneral_Strings.No, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								result.UpdateCell(SRSpreadsheet_Strings.CalChange, row, 7, ResultTemplate.ECellStyle.ECS_LABEL);

								// The change needs both calibrations. For example, pot positions
								// of 10.0 before and 10.4 after give 0.4. If either time is
								// DateTime.MinValue, the placeholder is written instead.
								if ((cumulativeRecord.calBeforeRun.time != DateTime.MinValue) && (cumulativeRecord.calAfterRun.time != DateTime.MinValue))
								{
									result.UpdateCell(cumulativeRecord.calAfterRun.potPosition - cumulativeRecord.calBeforeRun.potPosition, row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								}
								else
								{
									result.UpdateCell("---.-", row, 8, ResultTemplate.ECellStyle.ECS_VALUE);
								}

								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 9, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.OverloadOccurred, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.overload ? SRGeneral_Strings.Yes : SRGeneral_Strings.No, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.TimeOver140Db, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.over140Duration.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.TimeInUnderRange, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.underRangeDuration.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.ProjectedWorkDuration, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.projectedWorkDuration.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.MotionIndex, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.motionIndexPercentage, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.Dosimeter1, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.Setup, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;


								result.UpdateCell(SRSpreadsheet.Description, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.d1CustomName, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

								row++;


								// The American settings and the European setting each add their
								// rows only when enabled, so the row numbers of everything below
								// depend on these flags.
								if (cumulativeRecord.d1AmericanEnabled)
								{
									result.UpdateCell(SRSpreadsheet_Strings.Threshold, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Threshold, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Criterion, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Criterion, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ExchangeRate, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									// Converted to int and then to double, so the cell receives
									// the exchange rate's integer value as a number.
									result.UpdateCell((double)(int)cumulativeRecord.d1ExchangeRate, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ExceedanceLevel, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ExceedanceLevel, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;
								}

								if (cumulativeRecord.d1EuropeanEnabled)
								{
									result.UpdateCell(SRSpreadsheet_Strings.ISOCriterion, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1IsoCriterion, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;
								}

								// Leaves a blank row before the dosimeter data heading.
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.D1Data, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;


								// Data rows follow the same American and European split as the
								// setup rows above. Each block ends with an extra increment that
								// leaves a blank row.
								if (cumulativeRecord.d1AmericanEnabled)
								{
									result.UpdateCell(SRSpreadsheet_Strings.LAVG, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Lavg, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.TWA8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Twa8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedTWA8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ProjTwa8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.DosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Dose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedDosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ProjDose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.LASExceedanceTime, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1LasExceedance.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

									row++;
									row++;
								}

								if (cumulativeRecord.d1EuropeanEnabled)
								{
									result.UpdateCell(SRSpreadsheet_Strings.LEX8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Lex8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedLEX8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ProjLex8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.LEPd, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Lepd, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedLEPd, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ProjLepd, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Pa2Hrs, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Pa2Hrs, row, 3, ResultTemplate.ECellStyle.ECS_THREE_DECIMAL);
									// The unit cell reuses the label's text.
									result.UpdateCell(SRSpreadsheet_Strings.Pa2Hrs, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Pa2Sec, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1Pa2Sec, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Pa2Sec, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ISODosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1IsoDose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedISODosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ProjIsoDose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ISOExposurePoints, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									// This row and the projected one below have no unit column.
									result.UpdateCell(cumulativeRecord.d1IsoExposurePoints, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedISOExposurePoints, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d1ProjIsoExposurePoints, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

									row++;
									row++;
								}

								result.UpdateCell(SRSpreadsheet_Strings.GeneralNoiseData, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LAEQ, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.laeq, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LCEQ, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lceq, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LAIEQ, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.laieq, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

								row++;
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LAPK, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lapk, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								// Each peak and extreme row puts the value in column 3, its unit
								// in 4, the "occurred at" text in 5 and the time in 7.
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lapkTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.LCPK, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lcpk, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lcpkTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LZPK, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lzpk, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lzpkTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LAFmax, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lafmax, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lafmaxTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.LAImax, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.laimax, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.laimaxTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.LASmax, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lasmax, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lasmaxTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LAFmin, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lafmin, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lafminTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LAImin, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.laimin, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.laiminTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LASmin, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell(cumulativeRecord.lasmin, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(SRSpreadsheet_Strings.OccurredAt, row, 5, ResultTemplate.ECellStyle.ECS_UNIT);
								result.UpdateCell(cumulativeRecord.lasminTime, row, 7, ResultTemplate.ECellStyle.ECS_DATE_TIME);

								row++;
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.LCpkDurationOver135dB, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								// The three LCpk durations are cast to double and written without
								// decimals. Only the first row carries the note in column 4.
								result.UpdateCell((double)cumulativeRecord.lcpkOver135Duration, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
								result.UpdateCell(SRSpreadsheet_Strings.LcpeakCountNote, row, 4, ResultTemplate.ECellStyle.ECS_LABEL);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.LCpkDurationOver137dB, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell((double)cumulativeRecord.lcpkOver137Duration, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.LCpkDurationOver140dB, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
								result.UpdateCell((double)cumulativeRecord.lcpkOver140Duration, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

								row++;
								row++;


								// Dosimeters 2 and 3 print only when enabled, each with a setup
								// block and a data block. Unlike dosimeter 1, they have no
								// American or European split.
								if (cumulativeRecord.d2Enabled)
								{
									result.UpdateCell(SRSpreadsheet_Strings.Dosimeter2, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Setup, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet.Description, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2CustomName, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Threshold, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2Threshold, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Criterion, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2Criterion, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ExchangeRate, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell((double)(int)cumulativeRecord.d2ExchangeRate, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ExceedanceLevel, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2ExceedanceLevel, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;
									row++;


									result.UpdateCell(SRSpreadsheet_Strings.D2Data, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.LAVG, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2Lavg, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.TWA8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2Twa8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedTWA8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2ProjTwa8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.DosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2Dose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedDosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2ProjDose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.LASExceedanceTime, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d2LasExceedance.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

									row++;
									row++;
								}

								if (cumulativeRecord.d3Enabled)
								{
									result.UpdateCell(SRSpreadsheet_Strings.Dosimeter3, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Setup, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet.Description, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3CustomName, row, 3, ResultTemplate.ECellStyle.ECS_VALUE);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Threshold, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3Threshold, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Criterion, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3Criterion, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ExchangeRate, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell((double)(int)cumulativeRecord.d3ExchangeRate, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ExceedanceLevel, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3ExceedanceLevel, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;
									row++;


									result.UpdateCell(SRSpreadsheet_Strings.D3Data, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.LAVG, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3Lavg, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.TWA8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3Twa8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedTWA8HRS, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3ProjTwa8Hrs, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.DB, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.DosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3Dose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.ProjectedDosePercent, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3ProjDose, row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(SRSpreadsheet_Strings.Percent, row, 4, ResultTemplate.ECellStyle.ECS_UNIT);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.LASExceedanceTime, row, 2, ResultTemplate.ECellStyle.ECS_LABEL);
									result.UpdateCell(cumulativeRecord.d3LasExceedance.ToDateTime(), row, 3, ResultTemplate.ECellStyle.ECS_DURATION);

									row++;
									row++;
								}

								#region OCTAVE

								if (cumulativeRecord.octavesEnabled)
								{
									//-----------------------------------------
									// Octave results...
									//


									//-----------------------------------------
									// Z-weighted...
									//
									result.UpdateCell(SRSpreadsheet_Strings.OctaveResultsZWeighted, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Band, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

									result.UpdateCell(SRSpreadsheet_Strings.LZeqdB, row, 3, ResultTemplate.ECellStyle.ECS_HEADING);

									result.UpdateCell(SRSpreadsheet_Strings.LZFmaxdB, row, 4, ResultTemplate.ECellStyle.ECS_HEADING);

									result.UpdateCell(SRSpreadsheet_Strings.LZSmaxdB, row, 5, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;

									// One row per band: the band name goes in column 2, followed
									// by the three levels at that band's index. The arrays are
									// read at indices 0 to OCTAVE_COUNT - 1.
									for (int i = 0; i < Instrument.CumulativeRecord.OctaveRecord.OCTAVE_COUNT; i++)
									{
										result.UpdateCell(Instrument.CumulativeRecord.OctaveRecord.OCTAVE_BANDS[i], row, 2, ResultTemplate.ECellStyle.ECS_HEADING);
										result.UpdateCell(cumulativeRecord.lzeqOctave.octaves[i], row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
										result.UpdateCell(cumulativeRecord.lzfmaxOctave.octaves[i], row, 4, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
										result.UpdateCell(cumulativeRecord.lzsmaxOctave.octaves[i], row, 5, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);

										row++;
									}


									//-----------------------------------------
									// A-weighted...
									//
									row++;


									// One blank row separates the Z-weighted table from this
									// A-weighted one, which uses the same layout.
									result.UpdateCell(SRSpreadsheet_Strings.OctaveResultsAWeighted, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;


									result.UpdateCell(SRSpreadsheet_Strings.Band, row, 2, ResultTemplate.ECellStyle.ECS_HEADING);

									result.UpdateCell(SRSpreadsheet_Strings.LAeqdB, row, 3, ResultTemplate.ECellStyle.ECS_HEADING);

									result.UpdateCell(SRSpreadsheet_Strings.LAFmaxdB, row, 4, ResultTemplate.ECellStyle.ECS_HEADING);

									result.UpdateCell(SRSpreadsheet_Strings.LASmaxdB, row, 5, ResultTemplate.ECellStyle.ECS_HEADING);

									row++;

									for (int i = 0; i < Instrument.CumulativeRecord.OctaveRecord.OCTAVE_COUNT; i++)
									{
										result.UpdateCell(Instrument.CumulativeRecord.OctaveRecord.OCTAVE_BANDS[i], row, 2, ResultTemplate.ECellStyle.ECS_HEADING);
										result.UpdateCell(cumulativeRecord.laeqOctave.octaves[i], row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
										result.UpdateCell(cumulativeRecord.lafmaxOctave.octaves[i], row, 4, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
										result.UpdateCell(cumulativeRecord.lasmaxOctave.octaves[i], row, 5, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
										row++;
									}
								}
								#endregion OCTAVE

								#endregion // Worksheet Summary

								#region Worksheet Profiles/Events

								//----------------------------------------------------
								// Create first-level profiles worksheet
								//
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_PROFILE_1_SEC;

								// Row 1 holds the headings, so the profile at index i lands on row
								// i + 2. The pause marks added later rely on this.
								row = 1;

								result.UpdateCell(SRSpreadsheet_Strings.Time, row, 1, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LCPK, row, 2, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LAEQ, row, 3, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LZPK, row, 4, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LavgQ5, row, 5, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LCEQ, row, 6, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LAFmax, row, 7, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LASmax, row, 8, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LavgQ3, row, 9, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								// Column 10 is spreadsheet column J and column 12 is L. The
								// formulas below name those letters directly, so moving either
								// column means changing the letters too.
								result.UpdateCell(SRSpreadsheet_Strings.MotionSensor, row, 10, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.MotionSeries, row, 11, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Paused, row, 12, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.PausedSeries, row, 13, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);

								row++;

								//--------------------------
								// Iterate over records
								//
								List<Instrument.ProfileRecord> minProfileList = new List<Instrument.ProfileRecord>();
								// Running total for the minute being built. It is null between
								// minutes.
								Instrument.ProfileRecord minProfile = null;

								for (UInt32 profileIndex = 0; profileIndex < cumulativeRecord.profileRecordCount; profileIndex++)
								{
									// Each per-second record is timed as the start time plus its
									// index in seconds, so record 90 is stamped 90 seconds after
									// the start.
									DateTime sampleTime = cumulativeRecord.startTime.AddSeconds(profileIndex);
									// An invalid record stops the whole conversion. The partly
									// built workbook is not saved, and its empty file is removed.
									Instrument.ProfileRecord profile = new Instrument.ProfileRecord(br, sampleTime, cumulativeRecord.rangeOffset);
									if (!profile.valid)
									{
										wfs.Close();
										File.Delete(xlsxFilePath);
										return EConvertToFilesResult.CTFR_FAIL;
									}

									// Add to campaign total
									if (minProfile == null)
									{
										// The first sample of a minute starts a new total built
										// from that profile.
										minProfile = new Instrument.ProfileRecord(profile);
									}
									else
									{
										// Update existing profile
										minProfile.AddToTotal(profile);
									}

									// A minute row is closed after 60 samples, or at the last
									// record, even one that starts a new row. The last row may
									// therefore cover fewer than 60 seconds.
									if ((minProfile.sample_count >= PROFILES_PER_MINUTE) || 
										(profileIndex + 1 == cumulativeRecord.profileRecordCount))
									{
										// Recalculate is called once, when the minute closes,
										// after all its samples were added. For example, 150
										// records close minutes at indices 59 and 119 with 60
										// samples each, and the last one at index 149 with 30.
										minProfile.Recalculate();
										minProfileList.Add(minProfile);
										minProfile = null;
									}

									#region Formulae

									//------------------------
									// Output profile
									//
									string cellMotionSensorID = "J" + row.ToString();
									// The motion formula refers to this row's column J cell. The
									// paused formula below refers to column L, which stays empty
									// until the pause marks are written.
									string motionSeriesFunction = string.Format(ResultTemplate.MOTION_EQUATION, cellMotionSensorID, "1", ResultTemplate.MOTION_MAX_VALUE, ResultTemplate.MOTION_MIN_VALUE);

									string cellPausedID = "L" + row.ToString();
									string pausedSeriesFunction = string.Format(ResultTemplate.PAUSE_EQUATION, cellPausedID, SRSpreadsheet_Strings.Paused, ResultTemplate.PAUSE_MAX_VALUE, ResultTemplate.PAUSE_MIN_VALUE);

									#endregion

									result.UpdateCell(profile.sampleTime, row, 1, ResultTemplate.ECellStyle.ECS_DATE_TIME);

									// Peak levels go through the peak limit function and the other
									// levels through the other one, using the options read at the
									// start of the method.
									result.UpdateCell(ResultTemplate.LimitProfilePeakValue(limitPeakOption, profile.lcpk), row, 2, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.laeq), row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfilePeakValue(limitPeakOption, profile.lzpk), row, 4, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lavgQ5), row, 5, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lceq), row, 6, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lafmax), row, 7, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lasmax), row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lavgQ3), row, 9, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									// The motion sensor value is written as its integer value in
									// double form.
									result.UpdateCell((double)(int)profile.motionSensor, row, 10, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCellFormula(motionSeriesFunction, row, 11);
									result.UpdateCellFormula(pausedSeriesFunction, row, 13);

									row++;

									// Report progress
									int percent = (int)(((profileIndex + 1) * 100) / cumulativeRecord.profileRecordCount);
									if (percent != lastPercent)
									{
										// Update the overall progress
										DownloadStatus progressState = new DownloadStatus();
										progressState.Text = progressMessage;
										progressState.Percentage = percent;
										this.ReportProgress(percent, progressState);
									}
									lastPercent = percent;

								}


								//----------------------------------------------------
								// Create second-level profiles worksheet
								//
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_PROFILE_1_MIN;

								// The minute sheet uses the same columns as the per-second sheet,
								// with one row per closed minute starting at row 2.
								row = 1;

								result.UpdateCell(SRSpreadsheet_Strings.Time, row, 1, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LCPK, row, 2, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LAEQ, row, 3, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LZPK, row, 4, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LavgQ5, row, 5, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LCEQ, row, 6, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LAFmax, row, 7, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LASmax, row, 8, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.LavgQ3, row, 9, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.MotionSensor, row, 10, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.MotionSeries, row, 11, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Paused, row, 12, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.PausedSeries, row, 13, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);

								row++;

								// Iterate over 1-minute profile sheet
								for (int profileIndex = 0; profileIndex < minProfileList.Count; profileIndex++)
								{
									// Reads the list built during the per-second loop. No bytes
									// are read from the binary for this sheet.
									Instrument.ProfileRecord profile = minProfileList[profileIndex];

									#region Formulae

									//------------------------
									// Output profile
									//
									string cellMotionSensorID = "J" + row.ToString();
									string motionSeriesFunction = string.Format(ResultTemplate.MOTION_EQUATION, cellMotionSensorID, "1", ResultTemplate.MOTION_MAX_VALUE, ResultTemplate.MOTION_MIN_VALUE);

									string cellPausedID = "L" + row.ToString();
									string pausedSeriesFunction = string.Format(ResultTemplate.PAUSE_EQUATION, cellPausedID, SRSpreadsheet_Strings.Paused, ResultTemplate.PAUSE_MAX_VALUE, ResultTemplate.PAUSE_MIN_VALUE);

									#endregion

									// The minute row's time comes from the profile that opened the
									// total for that minute.
									result.UpdateCell(profile.sampleTime, row, 1, ResultTemplate.ECellStyle.ECS_DATE_TIME);

									result.UpdateCell(ResultTemplate.LimitProfilePeakValue(limitPeakOption, profile.lcpk), row, 2, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.laeq), row, 3, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfilePeakValue(limitPeakOption, profile.lzpk), row, 4, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lavgQ5), row, 5, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lceq), row, 6, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lafmax), row, 7, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lasmax), row, 8, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell(ResultTemplate.LimitProfileOtherValue(limitOtherOption, profile.lavgQ3), row, 9, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCell((double)(int)profile.motionSensor, row, 10, ResultTemplate.ECellStyle.ECS_ONE_DECIMAL);
									result.UpdateCellFormula(motionSeriesFunction, row, 11);
									result.UpdateCellFormula(pausedSeriesFunction, row, 13);

									row++;
								}

								// Create events worksheet
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_EVENTS;

								row = 1;

								result.UpdateCell(SRSpreadsheet_Strings.Events, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;

								result.UpdateCell(SRSpreadsheet_Strings.Event, row, 2, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Time, row, 3, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Duration, row, 4, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Type, row, 5, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);

								row++;

								// Iterate over event sheet
								List<int> wavIndex = new List<int>();	// stores index of audio events
								List<Instrument.EventRecord> pauseList = new List<Instrument.EventRecord>();
								// Pause and audio events come in one mixed sequence. Their index
								// runs across both kinds, and eventIndex + 1 is the number shown
								// in column 2.
								for (int eventIndex = 0; eventIndex < cumulativeRecord.pauseEventCount + cumulativeRecord.audioEventCount; eventIndex++)
								{
									Instrument.EventRecord record = new Instrument.EventRecord(br);
									if (!record.valid)
									{
										// As for a profile record, the empty file is removed.
										wfs.Close();
										File.Delete(xlsxFilePath);
										return EConvertToFilesResult.CTFR_FAIL;
									}

									// Store index
									if (record.eventType == Instrument.EventRecord.EEventType.EET_AUDIO)
									{
										// Records where each audio event sits in the mixed
										// sequence, so the WAV files written later can be numbered
										// to match the Event column.
										wavIndex.Add(eventIndex);
									}
									if (record.eventType == Instrument.EventRecord.EEventType.EET_PAUSE)
									{
										pauseList.Add(record);
									}


									result.UpdateCell((double)(eventIndex + 1), row, 2, ResultTemplate.ECellStyle.ECS_HEADING_NO_DECIMAL);
									result.UpdateCell(record.time, row, 3, ResultTemplate.ECellStyle.ECS_DATE_TIME);
									result.UpdateCell(record.duration.ToDateTime(), row, 4, ResultTemplate.ECellStyle.ECS_DURATION);
									// Every event that is not a pause is labelled as audio.
									string type = record.eventType == Instrument.EventRecord.EEventType.EET_PAUSE ? SRSpreadsheet_Strings.PauseEvent : SRSpreadsheet_Strings.AudioEvent;
									result.UpdateCell(type, row, 5, ResultTemplate.ECellStyle.ECS_VALUE);

									row++;
								}


								//----------------------------------------------------
								// Go back to first-level profiles worksheet
								//
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_PROFILE_1_SEC;

								// Check for pause events...
								row = 1; // reset to profile row

								// Pause marks go into column 12, which the paused formulas in
								// column 13 read. On the per-second sheet, a pause starting 30
								// seconds after the start and lasting 5 seconds gives row 30 + 2 =
								// 32 and marks rows 32 to 36, matching the rule that profile i is
								// on row i + 2.
								if (pauseList.Count > 0)
								{
									foreach (Instrument.EventRecord eventRecord in pauseList)
									{
										row = (int)(eventRecord.time - cumulativeRecord.startTime).TotalSeconds + 2; // +2 -1
										// The duration is cast to int, so only whole seconds
										// count: 4.9 seconds marks 4 rows, and under one second
										// marks none.
										for (int duration = (int)eventRecord.duration.TotalSeconds; duration > 0; duration--)
										{
											result.UpdateCell(SRSpreadsheet_Strings.Paused, row, 12, ResultTemplate.ECellStyle.ECS_VALUE);
											row++;
										}
									}
								}

								//----------------------------------------------------
								// Go back to second-level profiles worksheet
								//
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_PROFILE_1_MIN;

								row = 1;
								// Last data row on the minute sheet, computed from the run's span.
								// An end 150 seconds after the start gives 150 / 60 + 1 = 3, and
								// marks beyond that row are not written.
								int lastMinuteRow = (int)(cumulativeRecord.endTime - cumulativeRecord.startTime).TotalSeconds / 60 + 2 - 1;

								// Check for pause events...
								if (pauseList.Count > 0)
								{
									foreach (Instrument.EventRecord eventRecord in pauseList)
									{
										// Minute rows are found by integer division, so a pause
										// starting 90 seconds in lands on row 90 / 60 + 2 = 3. The
										// count spans from that minute to the minute of its end.
										// If it lasts 100 seconds it ends 190 seconds in, in
										// minute 3, giving 3 + 2 - 3 + 1 = 3 rows: rows 3, 4 and 5
										// are marked unless the last-row limit cuts them short.
										row = (int)(eventRecord.time - cumulativeRecord.startTime).TotalSeconds / 60 + 2;
										for (int duration = (int)((eventRecord.time - cumulativeRecord.startTime).TotalSeconds + eventRecord.duration.TotalSeconds) / 60 + 2 - row + 1; duration > 0; duration--)
										{
											if (row > lastMinuteRow)
												break;
											result.UpdateCell(SRSpreadsheet_Strings.Paused, row, 12, ResultTemplate.ECellStyle.ECS_VALUE);
											row++;
										}
									}
								}
								#endregion  // Worksheet Profiles/Events

								#region Worksheet Histogram

								//-----------------------------------------
								// Histogram data...
								//
								result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_HISTOGRAM;

								row = 1;


								// The histogram sheet has two heading rows, then a column header
								// row, then one row per bin, with Q3 in column 3 and Q5 in column
								// 4.
								result.UpdateCell(SRSpreadsheet_Strings.DoseHistograms, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;
								result.UpdateCell(SRSpreadsheet_Strings.HistogramsReport, row, 1, ResultTemplate.ECellStyle.ECS_HEADING);

								row++;


								result.UpdateCell(SRSpreadsheet_Strings.HistogramBin, row, 2, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Q3, row, 3, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);
								result.UpdateCell(SRSpreadsheet_Strings.Q5, row, 4, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);

								row++;


								//--------------------------
								// Iterate over bins...
								//
								for (int bin = 0; bin < Instrument.CumulativeRecord.HistogramRecord.BIN_COUNT; bin++)
								{
									// Each bin's label is 70 plus its index, so bin 0 is labelled
									// 70 and bin 1 is labelled 71.
									result.UpdateCell((double)(70 + bin), row, 2, ResultTemplate.ECellStyle.ECS_HEADING_NO_DECIMAL);
									result.UpdateCell(cumulativeRecord.q3LavgHistogram.bins[bin], row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

									result.UpdateCell(cumulativeRecord.q5LavgHistogram.bins[bin], row, 4, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

									row++;
								}

								//-----------------------------
								// 90+ bin data...
								//
								result.UpdateCell(SRSpreadsheet_Strings.NinetyAndOver, row, 2, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);

								// The row after the bins holds the ninetyAndOver counts. After one
								// blank row, the totalDose values follow.
								result.UpdateCell(cumulativeRecord.q3LavgHistogram.ninetyAndOver, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

								result.UpdateCell(cumulativeRecord.q5LavgHistogram.ninetyAndOver, row, 4, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);
								row++;


								//-----------------------------
								// Total dose...
								//
								row++;


								result.UpdateCell(SRSpreadsheet_Strings.TotalDose, row, 2, ResultTemplate.ECellStyle.ECS_HEADING_CENTRE);

								result.UpdateCell(cumulativeRecord.q3LavgHistogram.totalDose, row, 3, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

								result.UpdateCell(cumulativeRecord.q5LavgHistogram.totalDose, row, 4, ResultTemplate.ECellStyle.ECS_NO_DECIMAL);

								row++;
								#endregion // Worksheet Histogram

								#region Generate audio wav file

								CommandLine.ParameterExists("engineeringMode");

								// Output record
								state = new DownloadStatus();
								state.XlsxFilename = xlsxFilePath;
								// The workbook's file name is reported here, before SaveAs has
								// written the workbook and before any WAV file is written.
								this.ReportProgress(100, state);

								// Output wav audio note
								if (cumulativeRecord.audioNoteRecorded == true)
								{
									// The note's name uses its own format with the start time and
									// serial number. A second note with the same values gets the
									// same name, and FileMode.Create below overwrites that file
									// without any duplicate prompt.
									filename = string.Format(ResultTemplate.AUDIO_NOTE_FILENAME_FORMAT, 
										cumulativeRecord.startTime.Year, cumulativeRecord.startTime.Month, cumulativeRecord.startTime.Day,
										cumulativeRecord.startTime.Hour, cumulativeRecord.startTime.Minute, cumulativeRecord.startTime.Second,
										instrumentStatus.serialNumber);

									// WAV audio note file
									wavNoteFilePath = Path.Combine(IniFile.ReadString("options", "downloadPath", MainForm.CatchAllDownloadPath), filename);

									using (FileStream nfs = new FileStream(wavNoteFilePath, FileMode.Create))
									{
										using (BinaryWriter wbr = new BinaryWriter(nfs))
										{
											// Each audio block in the binary is a 4-byte header, a
											// 4-byte length, then that many bytes, and it is
											// copied out unchanged: a length of 1000 consumes and
											// writes 1008 bytes. The note is read before the event
											// WAVs because it comes first in the file.
											byte[] data = br.ReadBytes(4); // RIFF header
											wbr.Write(data);

											// BinaryReader reads the length little-endian and
											// BinaryWriter writes it back the same way, so the
											// written header matches the source.
											UInt32 wavLength = br.ReadUInt32();
											wbr.Write(wavLength);

											// The length is cast to int for ReadBytes. ReadBytes
											// returns fewer bytes if the stream ends early, and
											// only those bytes are written.
											data = br.ReadBytes((int)wavLength); // WAV data
											wbr.Write(data);
										}
									}

									// Report file saved
									state = new DownloadStatus();
									state.WavFilename = wavNoteFilePath;
									this.ReportProgress(100, state);
								}


								// Output any wav audio event recordings
								for (int wavAudioIndex = 0; wavAudioIndex < cumulativeRecord.audioWavCount; wavAudioIndex++)
								{
									// Event WAV files are numbered by the audio event's position
									// in the Event column: if the events run pause, audio, audio,
									// the two files get numbers 2 and 3. wavIndex must hold at
									// least audioWavCount entries. A shorter list throws, and the
									// catch below then returns CTFR_FAIL.
									filename = string.Format(ResultTemplate.AUDIO_EVENT_FILENAME_FORMAT,
										cumulativeRecord.startTime.Year, cumulativeRecord.startTime.Month, cumulativeRecord.startTime.Day,
										cumulativeRecord.startTime.Hour, cumulativeRecord.startTime.Minute, cumulativeRecord.startTime.Second,
										instrumentStatus.serialNumber, wavIndex[wavAudioIndex] + 1);

									// WAV event file
									wavFilePath = Path.Combine(IniFile.ReadString("options", "downloadPath", MainForm.CatchAllDownloadPath), filename);

									using (FileStream efs = new FileStream(wavFilePath, FileMode.Create))
									{
										using (BinaryWriter wbr = new BinaryWriter(efs))
										{
											byte[] data = br.ReadBytes(4); // RIFF header
											wbr.Write(data);

											UInt32 wavLength = br.ReadUInt32();
											wbr.Write(wavLength);

											data = br.ReadBytes((int)wavLength); // WAV data
											wbr.Write(data);
										}
									}

									// Report file saved
									state = new DownloadStatus();
									state.WavFilename = wavFilePath;
									this.ReportProgress(100, state);
								}

								#endregion // Audio wav file
							} // FileStream wfs

							//-----------------------------------------
							// HISTOGRAM WORKSHEET REMOVAL
							//
							if (!showHistogram)
							{
								// The histogram sheet is filled in every case and removed
								// afterwards, by its tab name, when the option is off.
								result.RemoveWorksheet(ResultTemplate.HISTOGRAM_TAB_NAME);
							}
							//
							//-----------------------------------------

							//----------------------------------------------------
							// Return to summary worksheet
							//
							result.ActiveWorkSheetIndex = ResultTemplate.EWorkSheetIndex.EWI_SUMMARY;

							// Report before save
							state = new DownloadStatus();
							// Reported just before SaveAs, with Percentage 0 and the please-wait
							// text as the progress message.
							state.Text = string.Format(SRGeneral.WriteResultFile, resultIndex + 1, instrumentStatus.numberOfResults);
							state.Percentage = 0;
							state.ProgressMessage = SRGeneral_Strings.PleaseWait;
							this.ReportProgress(100, state);

							// Writes the workbook to the path that wfs created and emptied
							// earlier. A failure here comes after the file name was already
							// reported, and ends in the catch below.
							result.SaveAs(xlsxFilePath);
						} // try...
						catch (Exception)
						{
							// Covers building the sheets, writing the WAV files and saving. A
							// failure returns CTFR_FAIL, and any WAV files already written stay on
							// disk.
							MainForm.Instance.ShowMessageBoxExtra(SRGeneral_Strings.OutputXlsxFailText, SRGeneral_Strings.OutputXlsxFailCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return EConvertToFilesResult.CTFR_FAIL;
						}
					} // BinaryReader br
				} // FileStream fs
			}
			catch (Exception)
			{
				// Covers failures outside the workbook block, such as opening the temp file,
				// reading the cumulative record or showing the duplicate prompt. The message shown
				// here differs from the one above.
				MainForm.Instance.ShowMessageBoxExtra(SRGeneral_Strings.ConversionFailText,
					SRGeneral_Strings.ConversionFailCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return EConvertToFilesResult.CTFR_FAIL;
			}

			// Reached only when every section was written and the workbook was saved.
			return EConvertToFilesResult.CTFR_OK;
		}
	}
}
