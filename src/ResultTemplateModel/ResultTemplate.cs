/*
 * Turns a spreadsheet file into a five-tab result workbook and gives callers a small API to fill
 * it. The constructor opens the file and then runs three setup steps in a fixed order. First it
 * finds or adds each tab, clears it and sets its column widths. Then it finds or adds the named
 * cell styles, and last it finds or adds the named dynamic ranges over the profile columns.
 * Callers pick a tab through ActiveWorkSheetIndex, write values or formulas into it, and call
 * SaveAs to write a new file. Static helpers convert dates to day serials and clamp profile
 * levels.
 */
using System;
using System.Collections.Generic;
using System.IO;

using OfficeOpenXml;
using OfficeOpenXml.Style.XmlAccess;

using dBadge2_Download_Utility.ResourceModel.Strings;

namespace dBadge2_Download_Utility.ResultTemplateModel
{
	/// <summary>
	/// Holds one open package and one active worksheet. Every instance member except IsValid
	/// dereferences the package, so callers must check IsValid before using anything else.
	/// </summary>
	public class ResultTemplate
	{
		/// <summary>
		/// Apart from EWI_NONE, the numeric values 1 to 5 match the tab positions that CheckAddTabs
		/// enforces: Summary 1, one-second profile 2, one-minute profile 3, Events 4, Histogram 5.
		/// </summary>
		public enum EWorkSheetIndex { EWI_NONE, EWI_SUMMARY, EWI_PROFILE_1_SEC, EWI_PROFILE_1_MIN, EWI_EVENTS, EWI_HISTOGRAM };

		/// <summary>
		/// Entry i sets the width of column i+1, and each array's length is also the number of
		/// columns whose hidden flag CheckAddTabs keeps. The two profile arrays have 13 entries,
		/// covering columns A to M used by the named ranges below.
		/// </summary>
		public static readonly int[] SUMMARY_COLUMN_WIDTHS = { 5, 30, 20, 15, 15, 5, 25, 20, 15, 15 };
		public static readonly int[] PROFILE_1_SEC_COLUMN_WIDTHS = { 20, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15 };
		public static readonly int[] PROFILE_1_MIN_COLUMN_WIDTHS = { 20, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15 };
		public static readonly int[] EVENTS_COLUMN_WIDTHS = { 5, 10, 20, 15, 15 };
		public static readonly int[] HISTOGRAM_COLUMN_WIDTHS = { 5, 15, 15, 15 };

		public const string XLSX_EXT = ".xlsx";
		public const string WAV_EXT = ".wav";

		/// <summary>
		/// Used with string.Format. Years are padded to four digits, the other date and time parts
		/// to two, and the serial to seven. For example, serial 123 becomes 0000123 and month 5
		/// becomes 05, and {7} supplies the extension, such as XLSX_EXT.
		/// </summary>
		public const string XLSX_FILENAME_FORMAT = "{0:0000}-{1:00}-{2:00}-{3:00}-{4:00}-{5:00} - {6:0000000}{7}";	// date time - serial_number.xlsx
		public const string AUDIO_NOTE_FILENAME_FORMAT = "{0:0000}-{1:00}-{2:00}-{3:00}-{4:00}-{5:00} - {6:0000000} - Audio_Note.wav";
		/// <summary>
		/// Same prefix as the audio note name, with {7} holding an event number padded to two
		/// digits, so event 3 gives Audio_Event-03.wav.
		/// </summary>
		public const string AUDIO_EVENT_FILENAME_FORMAT = "{0:0000}-{1:00}-{2:00}-{3:00}-{4:00}-{5:00} - {6:0000000} - Audio_Event-{7:00}.wav";

		public const string SUMMARY_TAB_NAME = "Summary";
		public const string PROFILE_TABLE_ONE_SEC_TAB_NAME = "Profile_1_Second";
		public const string PROFILE_TABLE_ONE_MIN_TAB_NAME = "Profile_1_Minute";
		public const string EVENTS_TAB_NAME = "Events";
		public const string HISTOGRAM_TAB_NAME = "Histogram";

		/// <summary>
		/// CheckAddStyles and UpdateCell look these names up by exact, case-sensitive match, so
		/// renaming one here makes a fresh style on the next load and leaves the old one in the
		/// file.
		/// </summary>
		public const string HEADER_STYLE_NAME        = "lanrotia_header_style";
		public const string HEADER_CENTRE_STYLE_NAME = "lanrotia_header_centre_style";
		public const string LABEL_STYLE_NAME         = "lanrotia_label_style";
		public const string SERIAL_NUMBER_STYLE_NAME = "lanrotia_serial_number_style";
		public const string VALUE_STYLE_NAME         = "lanrotia_value_style";
		public const string ONE_DECIMAL_STYLE_NAME   = "lanrotia_one_decimal_style";
		public const string NO_DECIMAL_STYLE_NAME    = "lanrotia_no_decimal_style";
		public const string UNIT_STYLE_NAME          = "lanrotia_unit_style";
		public const string DATE_TIME_STYLE_NAME     = "lanrotia_date_time_style";
		public const string DURATION_STYLE_NAME      = "lanrotia_duration_style";

		/// <summary>
		/// In a spreadsheet number format, "mm" after "hh" means minutes and elsewhere means month,
		/// so the same letters give both parts here.
		/// </summary>
		public const string DATE_TIME_FORMAT = "yyyy-mm-dd hh:mm:ss";	// Excel built in format is "[$-F400]h:mm:ss\\ AM/PM"
		/// <summary>
		/// The square brackets let hours run past 24, so a cell holding 1.5 days shows 36:00:00
		/// rather than 12:00:00.
		/// </summary>
		public const string DURATION_FORMAT = "[hh]:mm:ss";

		/// <summary>
		/// Workbook-level names that CheckAddNamedRanges creates or rewrites, each paired with the
		/// formula constant of the same stem below.
		/// </summary>
		public const string LABELS_1_SEC_RANGE_NAME     = "LABELS_1_SEC";
		public const string LAEQ_1_SEC_RANGE_NAME       = "LAEQ_1_SEC";
		public const string LAF_MAX_1_SEC_RANGE_NAME    = "LAF_MAX_1_SEC";
		public const string LAS_MAX_1_SEC_RANGE_NAME    = "LAS_MAX_1_SEC";
		public const string LAVG_Q3_1_SEC_RANGE_NAME    = "LAVG_Q3_1_SEC";
		public const string LAVG_Q5_1_SEC_RANGE_NAME    = "LAVG_Q5_1_SEC";
		public const string LCEQ_1_SEC_RANGE_NAME       = "LCEQ_1_SEC";
		public const string LCPK_1_SEC_RANGE_NAME       = "LCPK_1_SEC";
		public const string LZPK_1_SEC_RANGE_NAME       = "LZPK_1_SEC";
		public const string MOTION_1_SEC_RANGE_NAME     = "MOTION_1_SEC";
		public const string PAUSE_DATA_1_SEC_RANGE_NAME = "PAUSE_DATA_1_SEC";

		public const string LABELS_1_MIN_RANGE_NAME     = "LABELS_1_MIN";
		public const string LAEQ_1_MIN_RANGE_NAME       = "LAEQ_1_MIN";
		public const string LAF_MAX_1_MIN_RANGE_NAME    = "LAF_MAX_1_MIN";
		public const string LAS_MAX_1_MIN_RANGE_NAME    = "LAS_MAX_1_MIN";
		public const string LAVG_Q3_1_MIN_RANGE_NAME    = "LAVG_Q3_1_MIN";
		public const string LAVG_Q5_1_MIN_RANGE_NAME    = "LAVG_Q5_1_MIN";
		public const string LCEQ_1_MIN_RANGE_NAME       = "LCEQ_1_MIN";
		public const string LCPK_1_MIN_RANGE_NAME       = "LCPK_1_MIN";
		public const string LZPK_1_MIN_RANGE_NAME       = "LZPK_1_MIN";
		public const string MOTION_1_MIN_RANGE_NAME     = "MOTION_1_MIN";
		public const string PAUSE_DATA_1_MIN_RANGE_NAME = "PAUSE_DATA_1_MIN";

		/// <summary>
		/// Dynamic range that starts at row 2 and is one row shorter than the count of non-empty
		/// cells in the whole column, which leaves out the header row. With a header and 3600
		/// values, COUNTA gives 3601 and the range is A2:A3601. A blank cell inside the data makes
		/// the range stop short. The start address is text inside INDIRECT, so it is not shifted
		/// when rows are inserted or deleted.
		/// </summary>
		public const string LABELS_1_SEC_RANGE     = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$A$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$A:$A)-1)";
		public const string LAEQ_1_SEC_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$C$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$C:$C)-1)";
		public const string LAF_MAX_1_SEC_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$G$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$G:$G)-1)";
		public const string LAS_MAX_1_SEC_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$H$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$H:$H)-1)";
		public const string LAVG_Q3_1_SEC_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$I$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$I:$I)-1)";
		public const string LAVG_Q5_1_SEC_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$E$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$E:$E)-1)";
		public const string LCEQ_1_SEC_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$F$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$F:$F)-1)";
		public const string LCPK_1_SEC_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$B$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$B:$B)-1)";
		public const string LZPK_1_SEC_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$D$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$D:$D)-1)";
		public const string MOTION_1_SEC_RANGE     = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$K$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$K:$K)-1)";
		public const string PAUSE_DATA_1_SEC_RANGE = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$M$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_SEC_TAB_NAME + @"!$M:$M)-1)";

		/// <summary>
		/// Same column layout and row-2 start as the one-second ranges, but pointed at the
		/// one-minute tab.
		/// </summary>
		public const string LABELS_1_MIN_RANGE     = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$A$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$A:$A)-1)";
		public const string LAEQ_1_MIN_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$C$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$C:$C)-1)";
		public const string LAF_MAX_1_MIN_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$G$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$G:$G)-1)";
		public const string LAS_MAX_1_MIN_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$H$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$H:$H)-1)";
		public const string LAVG_Q3_1_MIN_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$I$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$I:$I)-1)";
		public const string LAVG_Q5_1_MIN_RANGE    = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$E$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$E:$E)-1)";
		public const string LCEQ_1_MIN_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$F$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$F:$F)-1)";
		public const string LCPK_1_MIN_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$B$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$B:$B)-1)";
		public const string LZPK_1_MIN_RANGE       = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$D$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$D:$D)-1)";
		public const string MOTION_1_MIN_RANGE     = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$K$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$K:$K)-1)";
		public const string PAUSE_DATA_1_MIN_RANGE = @"OFFSET(INDIRECT(""" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$M$2""),0,0,COUNTA(" + PROFILE_TABLE_ONE_MIN_TAB_NAME + @"!$M:$M)-1)";

		/// <summary>
		/// Format template for string.Format. With arguments ("B5", "1", "K2", "NA()"), for
		/// example, it yields =IF(B5=1,K2,NA()), comparing without quotes.
		/// </summary>
		public const string MOTION_EQUATION = @"=IF({0}={1},{2},{3})";          // Motion setting, "1", LMotion, NA
		/// <summary>
		/// Unlike MOTION_EQUATION, {1} is wrapped in double quotes so the test is a text compare.
		/// Arguments ("B5", "yes", "C2", "NA()") give =IF(B5="yes",C2,NA()).
		/// </summary>
		public const string PAUSE_EQUATION  = @"=IF({0}=""{1}"",{2},{3})";         // LogPause, "yes", LCPK,:: LogPause, "no", NA

		public const double MOTION_MIN_VALUE =   0.0;
		public const double MOTION_MAX_VALUE = +35.0;
		public const double PAUSE_MIN_VALUE  =   0.0;
		public const double PAUSE_MAX_VALUE  = +140.0;

		/// <summary>
		/// Thresholds used by LimitProfilePeakValue and LimitProfileOtherValue. Values at or above
		/// them always pass through unchanged.
		/// </summary>
		public const double PROFILE_PEAK_LIMIT_VALUE  = 90.0;
		public const double PROFILE_OTHER_LIMIT_VALUE = 55.0;

		/// <summary>
		/// PL_MIN and PL_MAX alias the first and last options (0 and 2), which gives a range for
		/// validating or looping over the choices.
		/// </summary>
		public enum EProfileLimit		{ PL_MIN, PL_LEAVE_AS_IS = PL_MIN, PL_LIMIT, PL_ZERO, PL_MAX = PL_ZERO };

		/// <summary>
		/// Only some members have a case in UpdateCell's style switch. The rest leave the cell's
		/// existing style name in place.
		/// </summary>
		public enum ECellStyle { ECS_HEADING, ECS_HEADING_CENTRE, ECS_HEADING_NO_DECIMAL, ECS_LABEL, ECS_VALUE, ECS_UNIT, ECS_SERIAL_NUMBER, ECS_NO_DECIMAL, ECS_ONE_DECIMAL, ECS_TWO_DECIMAL, ECS_THREE_DECIMAL, ECS_DATE_TIME, ECS_DURATION, ECS_ERROR };
		/// <summary>
		/// UpdateCell picks one of these from the runtime type of its data and only ever assigns
		/// the bool, date-time, double and string members.
		/// </summary>
		public enum EPermittedDataType { EPDT_INVALID, EPDT_BOOL, EPDT_DATETIME, EPDT_DOUBLE, EPDT_IRICH_TEXT_STRING, EPDT_STRING };

		/// <summary>
		/// Null means loading or setup failed, and IsValid reports exactly that.
		/// </summary>
		ExcelPackage template = null;
		String template_path = String.Empty;

		/// <summary>
		/// The two fields always change together through the ActiveWorkSheetIndex setter. The index
		/// defaults to the summary tab, but the worksheet stays null until the constructor reaches
		/// its last step.
		/// </summary>
		EWorkSheetIndex active_worksheet_index = EWorkSheetIndex.EWI_SUMMARY;
		ExcelWorksheet active_worksheet = null;

		//--------------------------------------------------------------------------

		public ResultTemplate(String path)
		{
			// Stored before the open is tried, so it holds the caller's path even when loading
			// fails.
			template_path = path;

			FileInfo template_fi = new FileInfo(path);
			try
			{
				// Any exception from opening, such as a missing or unreadable file, is swallowed.
				// It leaves the package null, so the instance reports invalid instead of throwing.
				template = new ExcelPackage(template_fi, true);                  // use our existing template
			}
			catch
			{
				template = null;
				return;
			}

			// check/add template tabs

			if (CheckAddTabs() == false)
			{
				// The three setup steps run in this order, and a failure in any one discards the
				// whole package. The partly changed workbook is dropped and is never saved.
				template = null;
				return;
			}

			// check/add template styles
			if (CheckAddStyles() == false)
			{
				template = null;
				return;
			}

			// check/add template named ranges
			if (CheckAddNamedRanges() == false)
			{
				template = null;
				return;
			}

			// Runs only after all setup steps succeed, because the setter looks tabs up by name
			// and needs the summary tab to exist.
			ActiveWorkSheetIndex = EWorkSheetIndex.EWI_SUMMARY;

		}

		/// <summary>
		/// False after any constructor failure. Callers must test it first, since the other
		/// instance members would dereference the null package.
		/// </summary>
		public bool IsValid
		{
			get { return (template != null); }
		}

		/// <summary>
		/// Repeats the same routine for all five tabs: find by name or add, then clear all cells,
		/// then set widths, then move into position. The only false return is when a tab still
		/// cannot be found right after adding it. It is public, and calling it again on a filled
		/// workbook wipes every tab's data.
		/// </summary>
		public bool CheckAddTabs()
		{
			ExcelWorksheet ws_summary = null;
			ExcelWorksheet ws_profile_1_sec = null;
			ExcelWorksheet ws_profile_1_min = null;
			ExcelWorksheet ws_events = null;
			ExcelWorksheet ws_histogram = null;

			// Reused for each tab and cleared before each use. It holds zero-based column indexes,
			// matching the width arrays rather than the one-based column numbers.
			List<Int32> hidden_column_index_list = new List<Int32>();

			// Lookup by name returns null when the tab is absent, which is the signal to add it.
			ws_summary = template.Workbook.Worksheets[SUMMARY_TAB_NAME];
			if (ws_summary == null)
			{
				template.Workbook.Worksheets.Add(SUMMARY_TAB_NAME);             //  add new worksheet summary to template
				ws_summary = template.Workbook.Worksheets[SUMMARY_TAB_NAME];    //  summary worksheet always tab 1
			}

			// Guards the case where adding did not produce a tab under the expected name.
			if (ws_summary == null) return (false);

			hidden_column_index_list.Clear();
			for (int column_index = 0; column_index < SUMMARY_COLUMN_WIDTHS.Length; column_index++)
			{
				// Hidden flags are read before the cells are cleared and widths are set. A column
				// that the template hides stays hidden, and only visible columns get the fixed
				// width.
				if (ws_summary.Column(column_index + 1).Hidden) hidden_column_index_list.Add(column_index);
			}

			// wipe contents, add data
			ws_summary.Cells.Clear();

			// set column widths
			for (int column_index = 0; column_index < SUMMARY_COLUMN_WIDTHS.Length; column_index++)
			{
				// The library's column numbers are one-based, hence the +1. Index 0 is column A.
				ExcelColumn column = ws_summary.Column(column_index + 1);
				// A hidden column keeps its hidden flag and its width is not touched.
				if (hidden_column_index_list.Contains(column_index)) column.Hidden = true;
				else column.Width = SUMMARY_COLUMN_WIDTHS[column_index];
			}

			// Moves the tab to position 1. Each later tab is moved to the next position, so after
			// all five moves the order is fixed no matter where the template had them. Extra tabs
			// end up after position 5.
			template.Workbook.Worksheets.MoveBefore(ws_summary.Index, 1);

			// Profile_1_Second tab
			ws_profile_1_sec = template.Workbook.Worksheets[PROFILE_TABLE_ONE_SEC_TAB_NAME];
			if (ws_profile_1_sec == null)
			{
				template.Workbook.Worksheets.Add(PROFILE_TABLE_ONE_SEC_TAB_NAME);             //  add new worksheet 1_second to template
				ws_profile_1_sec = template.Workbook.Worksheets[PROFILE_TABLE_ONE_SEC_TAB_NAME];    //  Profile_1_Second table worksheet always tab 2
			}

			if (ws_profile_1_sec == null) return (false);

			hidden_column_index_list.Clear();
			for (int column_index = 0; column_index < PROFILE_1_SEC_COLUMN_WIDTHS.Length; column_index++)
			{
				if (ws_profile_1_sec.Column(column_index + 1).Hidden) hidden_column_index_list.Add(column_index);
			}

			// wipe contents, add data
			ws_profile_1_sec.Cells.Clear();

			// set column widths
			for (int column_index = 0; column_index < PROFILE_1_SEC_COLUMN_WIDTHS.Length; column_index++)
			{
				ExcelColumn column = ws_profile_1_sec.Column(column_index + 1);
				if (hidden_column_index_list.Contains(column_index)) column.Hidden = true;
				else column.Width = PROFILE_1_SEC_COLUMN_WIDTHS[column_index];
			}

			// Position 2, right after the summary tab.
			template.Workbook.Worksheets.MoveBefore(ws_profile_1_sec.Index, 2);

			// Profile_1_Minute tab
			ws_profile_1_min = template.Workbook.Worksheets[PROFILE_TABLE_ONE_MIN_TAB_NAME];
			if (ws_profile_1_min == null)
			{
				template.Workbook.Worksheets.Add(PROFILE_TABLE_ONE_MIN_TAB_NAME);             //  add new worksheet profile 1 minute to template
				ws_profile_1_min = template.Workbook.Worksheets[PROFILE_TABLE_ONE_MIN_TAB_NAME];    //  Profile_1_Minute worksheet always tab 3
			}

			if (ws_profile_1_min == null) return (false);

			hidden_column_index_list.Clear();
			for (int column_index = 0; column_index < PROFILE_1_MIN_COLUMN_WIDTHS.Length; column_index++)
			{
				if (ws_profile_1_min.Column(column_index + 1).Hidden) hidden_column_index_list.Add(column_index);
			}

			// wipe contents, add data
			ws_profile_1_min.Cells.Clear();

			// set column widths
			for (int column_index = 0; column_index < PROFILE_1_MIN_COLUMN_WIDTHS.Length; column_index++)
			{
				ExcelColumn column = ws_profile_1_min.Column(column_index + 1);
				if (hidden_column_index_list.Contains(column_index)) column.Hidden = true;
				else column.Width = PROFILE_1_MIN_COLUMN_WIDTHS[column_index];
			}

			template.Workbook.Worksheets.MoveBefore(ws_profile_1_min.Index, 3);

			// Events tab
			ws_events = template.Workbook.Worksheets[EVENTS_TAB_NAME];
			if (ws_events == null)
			{
				template.Workbook.Worksheets.Add(EVENTS_TAB_NAME);				// add new worksheet events to template
				ws_events = template.Workbook.Worksheets[EVENTS_TAB_NAME];		// Events worksheet always tab 4
			}

			if (ws_events == null) return (false);

			hidden_column_index_list.Clear();

			for (int column_index = 0; column_index < EVENTS_COLUMN_WIDTHS.Length; column_index++)
			{
				if (ws_events.Column(column_index + 1).Hidden) hidden_column_index_list.Add(column_index);
			}

			// wipe contents, add data
			ws_events.Cells.Clear();

			// set column widths
			for (int column_index = 0; column_index < EVENTS_COLUMN_WIDTHS.Length; column_index++)
			{
				ExcelColumn column = ws_events.Column(column_index + 1);
				if (hidden_column_index_list.Contains(column_index)) column.Hidden = true;
				else column.Width = EVENTS_COLUMN_WIDTHS[column_index];
			}

			template.Workbook.Worksheets.MoveBefore(ws_events.Index, 4);

			// Histogram tab
			ws_histogram = template.Workbook.Worksheets[HISTOGRAM_TAB_NAME];
			if (ws_histogram == null)
			{
				template.Workbook.Worksheets.Add(HISTOGRAM_TAB_NAME);				// add new worksheet histogram to template
				ws_histogram = template.Workbook.Worksheets[HISTOGRAM_TAB_NAME];		// Histogram worksheet always tab 5
			}

			if (ws_histogram == null) return (false);

			hidden_column_index_list.Clear();

			for (int column_index = 0; column_index < HISTOGRAM_COLUMN_WIDTHS.Length; column_index++)
			{
				if (ws_histogram.Column(column_index + 1).Hidden) hidden_column_index_list.Add(column_index);
			}

			// wipe contents, add data
			ws_histogram.Cells.Clear();

			// set column widths
			for (int column_index = 0; column_index < HISTOGRAM_COLUMN_WIDTHS.Length; column_index++)
			{
				ExcelColumn column = ws_histogram.Column(column_index + 1);
				if (hidden_column_index_list.Contains(column_index)) column.Hidden = true;
				else column.Width = HISTOGRAM_COLUMN_WIDTHS[column_index];
			}

			// Last tab moved, at position 5. Any other tabs in the template stay after it.
			template.Workbook.Worksheets.MoveBefore(ws_histogram.Index, 5);

			// Reaching here means all five tabs exist, are cleared, and sit at positions 1 to 5.
			return (true);
		}

		/// <summary>
		/// Finds each named style by exact name, creates any that are missing, and then, whether
		/// found or created, sets alignment, bold and number format. Those three properties always
		/// come from this code, while anything else the template set on a style, such as font size
		/// or colour, is kept. Always returns true.
		/// </summary>
		private bool CheckAddStyles()
		{
			ExcelNamedStyleXml header_style = null;
			ExcelNamedStyleXml header_centre_style = null;
			ExcelNamedStyleXml label_style = null;
			ExcelNamedStyleXml serial_number_style = null;
			ExcelNamedStyleXml value_style = null;
			ExcelNamedStyleXml one_decimal_style = null;
			ExcelNamedStyleXml no_decimal_style = null;
			ExcelNamedStyleXml unit_style = null;
			ExcelNamedStyleXml date_time_style = null;
			ExcelNamedStyleXml duration_style = null;

			// One pass over all named styles. A duplicate name would leave the last match in the
			// variable.
			foreach (ExcelNamedStyleXml s in template.Workbook.Styles.NamedStyles)
			{
				if (s.Name == HEADER_STYLE_NAME) header_style = s;
				if (s.Name == HEADER_CENTRE_STYLE_NAME) header_centre_style = s;
				if (s.Name == LABEL_STYLE_NAME) label_style = s;
				if (s.Name == SERIAL_NUMBER_STYLE_NAME) serial_number_style = s;
				if (s.Name == VALUE_STYLE_NAME) value_style = s;
				if (s.Name == ONE_DECIMAL_STYLE_NAME) one_decimal_style = s;
				if (s.Name == NO_DECIMAL_STYLE_NAME) no_decimal_style = s;
				if (s.Name == UNIT_STYLE_NAME) unit_style = s;
				if (s.Name == DATE_TIME_STYLE_NAME) date_time_style = s;
				if (s.Name == DURATION_STYLE_NAME) duration_style = s;
			}

			// The property writes below are unconditional, so edits to these three properties in
			// the template file are replaced on every load.
			if (header_style == null) header_style = template.Workbook.Styles.CreateNamedStyle(HEADER_STYLE_NAME);		// create header style
			header_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
			header_style.Style.Font.Bold = true;
			// "@" is the text number format, so headers are shown as typed and not read as
			// numbers.
			header_style.Style.Numberformat.Format = "@";

			if (header_centre_style == null) header_centre_style = template.Workbook.Styles.CreateNamedStyle(HEADER_CENTRE_STYLE_NAME);		// create header style
			header_centre_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			header_centre_style.Style.Font.Bold = true;
			header_centre_style.Style.Numberformat.Format = "@";

			if (label_style == null) label_style = template.Workbook.Styles.CreateNamedStyle(LABEL_STYLE_NAME);		// create label style
			label_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
			label_style.Style.Font.Bold = false;
			label_style.Style.Numberformat.Format = "@";

			if (serial_number_style == null) serial_number_style = template.Workbook.Styles.CreateNamedStyle(SERIAL_NUMBER_STYLE_NAME);		// create serial number style
			serial_number_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			serial_number_style.Style.Font.Bold = false;
			// Pads to seven digits, so 12345 is shown as 0012345. This matches the seven-digit
			// serial in the file-name formats.
			serial_number_style.Style.Numberformat.Format = "0000000";

			if (value_style == null) value_style = template.Workbook.Styles.CreateNamedStyle(VALUE_STYLE_NAME);	// value style
			value_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			value_style.Style.Font.Bold = false;
			// "General" leaves the display to the value itself, so no fixed number of decimals is
			// applied.
			value_style.Style.Numberformat.Format = "General";

			if (one_decimal_style == null) one_decimal_style = template.Workbook.Styles.CreateNamedStyle(ONE_DECIMAL_STYLE_NAME);		// one decimal
			one_decimal_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			one_decimal_style.Style.Font.Bold = false;
			one_decimal_style.Style.Numberformat.Format = "0.0";

			if (no_decimal_style == null) no_decimal_style = template.Workbook.Styles.CreateNamedStyle(NO_DECIMAL_STYLE_NAME);		// no decimal
			no_decimal_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			no_decimal_style.Style.Font.Bold = false;
			no_decimal_style.Style.Numberformat.Format = "0";

			if (unit_style == null) unit_style = template.Workbook.Styles.CreateNamedStyle(UNIT_STYLE_NAME);		// create units style
			unit_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			unit_style.Style.Font.Bold = false;
			unit_style.Style.Numberformat.Format = "@";

			if (date_time_style == null) date_time_style = template.Workbook.Styles.CreateNamedStyle(DATE_TIME_STYLE_NAME);		// create date time style
			date_time_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			date_time_style.Style.Font.Bold = false;
			date_time_style.Style.Numberformat.Format = DATE_TIME_FORMAT;

			if (duration_style == null) duration_style = template.Workbook.Styles.CreateNamedStyle(DURATION_STYLE_NAME);		// create duration style
			duration_style.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
			duration_style.Style.Font.Bold = false;
			duration_style.Style.Numberformat.Format = DURATION_FORMAT;

			// No step above reports failure, so the constructor's check of this result always
			// passes.
			return (true);
		}

		/// <summary>
		/// Finds or adds 22 workbook-level names, 11 per profile tab. An existing name always has
		/// its formula rewritten, so a template with stale or edited formulas is brought back to
		/// the constants above. Always returns true.
		/// </summary>
		private bool CheckAddNamedRanges()
		{
			ExcelNamedRange labels_range_1_sec = null;
			ExcelNamedRange LAeq_range_1_sec = null;
			ExcelNamedRange LAF_MAX_range_1_sec = null;
			ExcelNamedRange LAS_MAX_range_1_sec = null;
			ExcelNamedRange LAVG_Q3_range_1_sec = null;
			ExcelNamedRange LAVG_Q5_range_1_sec = null;
			ExcelNamedRange LCEQ_range_1_sec = null;
			ExcelNamedRange LCPK_range_1_sec = null;
			ExcelNamedRange LZPK_range_1_sec = null;
			ExcelNamedRange motion_range_1_sec = null;
			ExcelNamedRange pause_data_range_1_sec = null;

			ExcelNamedRange labels_range_1_min = null;
			ExcelNamedRange LAeq_range_1_min = null;
			ExcelNamedRange LAF_MAX_range_1_min = null;
			ExcelNamedRange LAS_MAX_range_1_min = null;
			ExcelNamedRange LAVG_Q3_range_1_min = null;
			ExcelNamedRange LAVG_Q5_range_1_min = null;
			ExcelNamedRange LCEQ_range_1_min = null;
			ExcelNamedRange LCPK_range_1_min = null;
			ExcelNamedRange LZPK_range_1_min = null;
			ExcelNamedRange motion_range_1_min = null;
			ExcelNamedRange pause_data_range_1_min = null;

			// find the existing values if in template
			foreach (ExcelNamedRange er in template.Workbook.Names)
			{
				// Names are matched exactly, case-sensitive. A name that differs only in case is
				// not found, and a second one is added.
				if (er.Name == LABELS_1_SEC_RANGE_NAME) labels_range_1_sec = er;
				if (er.Name == LAEQ_1_SEC_RANGE_NAME) LAeq_range_1_sec = er;
				if (er.Name == LAF_MAX_1_SEC_RANGE_NAME) LAF_MAX_range_1_sec = er;
				if (er.Name == LAS_MAX_1_SEC_RANGE_NAME) LAS_MAX_range_1_sec = er;
				if (er.Name == LAVG_Q3_1_SEC_RANGE_NAME) LAVG_Q3_range_1_sec = er;
				if (er.Name == LAVG_Q5_1_SEC_RANGE_NAME) LAVG_Q5_range_1_sec = er;
				if (er.Name == LCEQ_1_SEC_RANGE_NAME) LCEQ_range_1_sec = er;
				if (er.Name == LCPK_1_SEC_RANGE_NAME) LCPK_range_1_sec = er;
				if (er.Name == LZPK_1_SEC_RANGE_NAME) LZPK_range_1_sec = er;
				if (er.Name == MOTION_1_SEC_RANGE_NAME) motion_range_1_sec = er;
				if (er.Name == PAUSE_DATA_1_SEC_RANGE_NAME) pause_data_range_1_sec = er;

				if (er.Name == LABELS_1_MIN_RANGE_NAME) labels_range_1_min = er;
				if (er.Name == LAEQ_1_MIN_RANGE_NAME) LAeq_range_1_min = er;
				if (er.Name == LAF_MAX_1_MIN_RANGE_NAME) LAF_MAX_range_1_min = er;
				if (er.Name == LAS_MAX_1_MIN_RANGE_NAME) LAS_MAX_range_1_min = er;
				if (er.Name == LAVG_Q3_1_MIN_RANGE_NAME) LAVG_Q3_range_1_min = er;
				if (er.Name == LAVG_Q5_1_MIN_RANGE_NAME) LAVG_Q5_range_1_min = er;
				if (er.Name == LCEQ_1_MIN_RANGE_NAME) LCEQ_range_1_min = er;
				if (er.Name == LCPK_1_MIN_RANGE_NAME) LCPK_range_1_min = er;
				if (er.Name == LZPK_1_MIN_RANGE_NAME) LZPK_range_1_min = er;
				if (er.Name == MOTION_1_MIN_RANGE_NAME) motion_range_1_min = er;
				if (er.Name == PAUSE_DATA_1_MIN_RANGE_NAME) pause_data_range_1_min = er;
			}

			// labels 1 sec
			if (labels_range_1_sec == null) labels_range_1_sec = template.Workbook.Names.AddFormula(LABELS_1_SEC_RANGE_NAME, LABELS_1_SEC_RANGE);
			else labels_range_1_sec.Formula = LABELS_1_SEC_RANGE;

			// Leq 1 sec
			if (LAeq_range_1_sec == null) LAeq_range_1_sec = template.Workbook.Names.AddFormula(LAEQ_1_SEC_RANGE_NAME, LAEQ_1_SEC_RANGE);
			else LAeq_range_1_sec.Formula = LAEQ_1_SEC_RANGE;

			// LAF Max 1 sec
			if (LAF_MAX_range_1_sec == null) LAF_MAX_range_1_sec = template.Workbook.Names.AddFormula(LAF_MAX_1_SEC_RANGE_NAME, LAF_MAX_1_SEC_RANGE);
			else LAF_MAX_range_1_sec.Formula = LAF_MAX_1_SEC_RANGE;

			// LAS Max 1 sec
			if (LAS_MAX_range_1_sec == null) LAS_MAX_range_1_sec = template.Workbook.Names.AddFormula(LAS_MAX_1_SEC_RANGE_NAME, LAS_MAX_1_SEC_RANGE);
			else LAS_MAX_range_1_sec.Formula = LAS_MAX_1_SEC_RANGE;

			// LAVG Q3 1 sec
			if (LAVG_Q3_range_1_sec == null) LAVG_Q3_range_1_sec = template.Workbook.Names.AddFormula(LAVG_Q3_1_SEC_RANGE_NAME, LAVG_Q3_1_SEC_RANGE);
			else LAVG_Q3_range_1_sec.Formula = LAVG_Q3_1_SEC_RANGE;

			// LAVG Q5 1 sec
			if (LAVG_Q5_range_1_sec == null) LAVG_Q5_range_1_sec = template.Workbook.Names.AddFormula(LAVG_Q5_1_SEC_RANGE_NAME, LAVG_Q5_1_SEC_RANGE);
			else LAVG_Q5_range_1_sec.Formula = LAVG_Q5_1_SEC_RANGE;

			// LCeq 1 sec
			if (LCEQ_range_1_sec == null) LCEQ_range_1_sec = template.Workbook.Names.AddFormula(LCEQ_1_SEC_RANGE_NAME, LCEQ_1_SEC_RANGE);
			else LCEQ_range_1_sec.Formula = LCEQ_1_SEC_RANGE;

			// LCPK 1 sec
			if (LCPK_range_1_sec == null) LCPK_range_1_sec = template.Workbook.Names.AddFormula(LCPK_1_SEC_RANGE_NAME, LCPK_1_SEC_RANGE);
			else LCPK_range_1_sec.Formula = LCPK_1_SEC_RANGE;

			// LZPK 1 sec
			if (LZPK_range_1_sec == null) LZPK_range_1_sec = template.Workbook.Names.AddFormula(LZPK_1_SEC_RANGE_NAME, LZPK_1_SEC_RANGE);
			else LZPK_range_1_sec.Formula = LZPK_1_SEC_RANGE;

			// Motion 1 sec
			if (motion_range_1_sec == null) motion_range_1_sec = template.Workbook.Names.AddFormula(MOTION_1_SEC_RANGE_NAME, MOTION_1_SEC_RANGE);
			else motion_range_1_sec.Formula = MOTION_1_SEC_RANGE;

			// Pause Data 1 sec
			if (pause_data_range_1_sec == null) pause_data_range_1_sec = template.Workbook.Names.AddFormula(PAUSE_DATA_1_SEC_RANGE_NAME, PAUSE_DATA_1_SEC_RANGE);
			else pause_data_range_1_sec.Formula = PAUSE_DATA_1_SEC_RANGE;

			// labels 1 min
			if (labels_range_1_min == null) labels_range_1_min = template.Workbook.Names.AddFormula(LABELS_1_MIN_RANGE_NAME, LABELS_1_MIN_RANGE);
			else labels_range_1_min.Formula = LABELS_1_MIN_RANGE;

			// Leq 1 min
			if (LAeq_range_1_min == null) LAeq_range_1_min = template.Workbook.Names.AddFormula(LAEQ_1_MIN_RANGE_NAME, LAEQ_1_MIN_RANGE);
			else LAeq_range_1_min.Formula = LAEQ_1_MIN_RANGE;

			// LAF Max 1 min
			if (LAF_MAX_range_1_min == null) LAF_MAX_range_1_min = template.Workbook.Names.AddFormula(LAF_MAX_1_MIN_RANGE_NAME, LAF_MAX_1_MIN_RANGE);
			else LAF_MAX_range_1_min.Formula = LAF_MAX_1_MIN_RANGE;

			// LAS Max 1 min
			if (LAS_MAX_range_1_min == null) LAS_MAX_range_1_min = template.Workbook.Names.AddFormula(LAS_MAX_1_MIN_RANGE_NAME, LAS_MAX_1_MIN_RANGE);
			else LAS_MAX_range_1_min.Formula = LAS_MAX_1_MIN_RANGE;

			// LAVG Q3 1 min
			if (LAVG_Q3_range_1_min == null) LAVG_Q3_range_1_min = template.Workbook.Names.AddFormula(LAVG_Q3_1_MIN_RANGE_NAME, LAVG_Q3_1_MIN_RANGE);
			else LAVG_Q3_range_1_min.Formula = LAVG_Q3_1_MIN_RANGE;

			// LAVG Q5 1 min
			if (LAVG_Q5_range_1_min == null) LAVG_Q5_range_1_min = template.Workbook.Names.AddFormula(LAVG_Q5_1_MIN_RANGE_NAME, LAVG_Q5_1_MIN_RANGE);
			else LAVG_Q5_range_1_min.Formula = LAVG_Q5_1_MIN_RANGE;

			// LCeq 1 min
			if (LCEQ_range_1_min == null) LCEQ_range_1_min = template.Workbook.Names.AddFormula(LCEQ_1_MIN_RANGE_NAME, LCEQ_1_MIN_RANGE);
			else LCEQ_range_1_min.Formula = LCEQ_1_MIN_RANGE;

			// LCPK 1 min
			if (LCPK_range_1_min == null) LCPK_range_1_min = template.Workbook.Names.AddFormula(LCPK_1_MIN_RANGE_NAME, LCPK_1_MIN_RANGE);
			else LCPK_range_1_min.Formula = LCPK_1_MIN_RANGE;

			// LZPK 1 min
			if (LZPK_range_1_min == null) LZPK_range_1_min = template.Workbook.Names.AddFormula(LZPK_1_MIN_RANGE_NAME, LZPK_1_MIN_RANGE);
			else LZPK_range_1_min.Formula = LZPK_1_MIN_RANGE;

			// Motion 1 min
			if (motion_range_1_min == null) motion_range_1_min = template.Workbook.Names.AddFormula(MOTION_1_MIN_RANGE_NAME, MOTION_1_MIN_RANGE);
			else motion_range_1_min.Formula = MOTION_1_MIN_RANGE;

			// Pause Data 1 min
			if (pause_data_range_1_min == null) pause_data_range_1_min = template.Workbook.Names.AddFormula(PAUSE_DATA_1_MIN_RANGE_NAME, PAUSE_DATA_1_MIN_RANGE);
			else pause_data_range_1_min.Formula = PAUSE_DATA_1_MIN_RANGE;

			// Only formulas are set here. The ranges they describe resolve once data is written to
			// the profile tabs and the workbook is calculated.
			return (true);
		}

		//--------------------------------------------------------------------------

		public EWorkSheetIndex ActiveWorkSheetIndex
		{
			// Returns the last value set, even if the lookup for it produced no worksheet.
			get
			{
				return (active_worksheet_index);
			}

			// Sets the index first and then resolves the worksheet by tab name rather than by
			// position.
			set
			{
				active_worksheet_index = value;

				switch (active_worksheet_index)
				{
					// Found through the tab names that CheckAddTabs guaranteed. A tab later
					// deleted through RemoveWorksheet makes this lookup give null.
					case EWorkSheetIndex.EWI_SUMMARY: active_worksheet = template.Workbook.Worksheets[SUMMARY_TAB_NAME]; break;
					case EWorkSheetIndex.EWI_PROFILE_1_SEC: active_worksheet = template.Workbook.Worksheets[PROFILE_TABLE_ONE_SEC_TAB_NAME]; break;
					case EWorkSheetIndex.EWI_PROFILE_1_MIN: active_worksheet = template.Workbook.Worksheets[PROFILE_TABLE_ONE_MIN_TAB_NAME]; break;
					case EWorkSheetIndex.EWI_HISTOGRAM: active_worksheet = template.Workbook.Worksheets[HISTOGRAM_TAB_NAME]; break;
					case EWorkSheetIndex.EWI_EVENTS: active_worksheet = template.Workbook.Worksheets[EVENTS_TAB_NAME]; break;

					// EWI_NONE and any value outside the enum give a null worksheet. UpdateCell
					// and UpdateCellFormula then dereference null, so set a real tab before
					// writing.
					default: active_worksheet = null; break;
				}
			}
		}

		//--------------------------------------------------------------------------

		public void Recalculate()
		{
			// Evaluates formulas inside the library, including those set through UpdateCellFormula
			// and the named-range formulas, so computed results are stored in the package.
			template.Workbook.Calculate();
		}

		//--------------------------------------------------------------------------

		public void RemoveWorksheet(String work_sheet_name)
		{
			// The name is matched as in the indexer lookups, and a name that is not present is
			// silently ignored.
			ExcelWorksheet ws = template.Workbook.Worksheets[work_sheet_name];
			if (ws != null) template.Workbook.Worksheets.Delete(ws);
		}

		//--------------------------------------------------------------------------

		public void UpdateCellFormula(String formula, int rowIndex, int columnIndex)
		{
			// Row and column are one-based, as in the library. Writes go to whichever tab
			// ActiveWorkSheetIndex last selected.
			active_worksheet.Cells[rowIndex, columnIndex].Formula = formula;
		}

		//--------------------------------------------------------------------------

		public void UpdateCell(object data, int rowIndex, int columnIndex, ECellStyle style = ECellStyle.ECS_LABEL)
		{
			// Stays invalid unless one of the type tests below matches. A null value matches none
			// of them.
			EPermittedDataType data_type = EPermittedDataType.EPDT_INVALID;

			if (data is bool) data_type = EPermittedDataType.EPDT_BOOL;
			if (data is DateTime) data_type = EPermittedDataType.EPDT_DATETIME;
			// Only a boxed double matches. A boxed int, float or decimal does not, and it takes
			// the default branch.
			if (data is double) data_type = EPermittedDataType.EPDT_DOUBLE;
			if (data is String) data_type = EPermittedDataType.EPDT_STRING;

			// Row and column are one-based and refer to the active worksheet.
			ExcelRange cell = active_worksheet.Cells[rowIndex, columnIndex];

			switch (data_type)
			{
				case EPermittedDataType.EPDT_BOOL: cell.Value = (bool)data; break;
				case EPermittedDataType.EPDT_DATETIME: cell.Value = (DateTime)data; break;
				case EPermittedDataType.EPDT_DOUBLE: cell.Value = (double)data; break;
				case EPermittedDataType.EPDT_STRING: cell.Value = (String)data; break;

				// Null and any type other than bool, DateTime, double or string land here. The
				// cell gets the resource text in place of the value, and the requested style is
				// replaced.
				default:
					cell.Value = SRSpreadsheet_Strings.XlsxUnsupportedDataType;
					style = ECellStyle.ECS_ERROR;	// override supplied style
					break;
			}

			// Maps each enum value to a named style that CheckAddStyles made. A style value with
			// no case here leaves the cell's current style name unchanged.
			switch (style)
			{
				case ECellStyle.ECS_HEADING: cell.StyleName = HEADER_STYLE_NAME; break;
				case ECellStyle.ECS_HEADING_CENTRE: cell.StyleName = HEADER_CENTRE_STYLE_NAME; break;
				case ECellStyle.ECS_LABEL: cell.StyleName = LABEL_STYLE_NAME; break;
				case ECellStyle.ECS_VALUE: cell.StyleName = VALUE_STYLE_NAME; break;
				case ECellStyle.ECS_UNIT: cell.StyleName = UNIT_STYLE_NAME; break;
				case ECellStyle.ECS_SERIAL_NUMBER: cell.StyleName = SERIAL_NUMBER_STYLE_NAME; break;
				case ECellStyle.ECS_NO_DECIMAL: cell.StyleName = NO_DECIMAL_STYLE_NAME; break;
				case ECellStyle.ECS_ONE_DECIMAL: cell.StyleName = ONE_DECIMAL_STYLE_NAME; break;
				case ECellStyle.ECS_DATE_TIME: cell.StyleName = DATE_TIME_STYLE_NAME; break;
				case ECellStyle.ECS_DURATION: cell.StyleName = DURATION_STYLE_NAME; break;
			}
		}

		public bool SaveAs(String path)
		{
			// Writes the whole package to the new path, and the template file opened by the
			// constructor is left as it is. Exceptions from the write propagate to the caller.
			FileInfo fi = new FileInfo(path);
			// The return value is always true when this line does not throw.
			template.SaveAs(fi);
			return (true);
		}

		//--------------------------------------------------------------------------

		public static decimal DateTimeToExcelDateValue(DateTime dateTime)
		{
			// Base date for the day count. The result counts whole days from it.
			DateTime baseDate = new DateTime(1900, 1, 1);
			// Days drops the time of day. A value 10 days after the base gives 12, and 10.75 days
			// after still gives 12. The +2 lines the count up with the spreadsheet's day serials
			// for dates after the first two months of 1900.
			return ((dateTime - baseDate).Days + 2);
		}

		/// <summary>
		/// Clamps a peak level against PROFILE_PEAK_LIMIT_VALUE (90). PL_LIMIT raises anything
		/// below 90 to 90, so 85 becomes 90. PL_ZERO replaces it with 0, so 85 becomes 0. The value
		/// 90 itself and anything above pass unchanged.
		/// </summary>
		public static double LimitProfilePeakValue(EProfileLimit limit_option, double value_in)
		{
			switch (limit_option)
			{
			case EProfileLimit.PL_LEAVE_AS_IS: return (value_in);
			case EProfileLimit.PL_LIMIT: return (value_in < PROFILE_PEAK_LIMIT_VALUE ? PROFILE_PEAK_LIMIT_VALUE : value_in);
			case EProfileLimit.PL_ZERO: return (value_in < PROFILE_PEAK_LIMIT_VALUE ? 0.0 : value_in);
			// Reached only by values cast from outside the enum, and it returns the input
			// unchanged.
			default: return (value_in);
			}
		}

		/// <summary>
		/// Same rules as LimitProfilePeakValue with a threshold of 55. PL_LIMIT turns 40 into 55,
		/// PL_ZERO turns 40 into 0, and 55 or above stays as given.
		/// </summary>
		public static double LimitProfileOtherValue(EProfileLimit limit_option, double value_in)
		{
			switch (limit_option)
			{
			case EProfileLimit.PL_LEAVE_AS_IS: return (value_in);
			case EProfileLimit.PL_LIMIT: return (value_in < PROFILE_OTHER_LIMIT_VALUE ? PROFILE_OTHER_LIMIT_VALUE : value_in);
			case EProfileLimit.PL_ZERO: return (value_in < PROFILE_OTHER_LIMIT_VALUE ? 0.0 : value_in);
			default: return (value_in);
			}
		}
	}
}
