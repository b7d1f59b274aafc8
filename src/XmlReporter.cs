/*
 * Builds an XML report of a two- or three-file text comparison and writes it to disk. Report
 * creates the output file, and ReportHelper builds the whole document in one StringBuilder. The
 * metadata comes first: options, file details, change counts and per-file style classes. Row data
 * follows, grouped by the spans that BuildSpans aligns across the first and second buffer pairs.
 * In three-way mode the middle file sits in both pairs, so BlendSegments merges its two
 * inline-change lists into ranges that carry two states each. Those states become two-letter class
 * names matching the classes AppendClasses emits for file 2.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// Keeps the comparison results and report options for the instance's lifetime; the instance
	/// methods read them from here instead of taking them as arguments.
	/// </summary>
	internal class XmlReporter : IReporter 
	{
		/// <summary>
		/// Supplies the buffers, line tables, buffer pairs and associations; an empty third buffer
		/// is what makes the report two-way.
		/// </summary>
		TextComparisonResults	m_tc;
		/// <summary>
		/// Supplies per-state font, size and colour arrays, each indexed by the integer value of a
		/// ChangeState.
		/// </summary>
		ReportOptions	m_reportOptions;

		public XmlReporter(TextComparisonResults tc, ReportOptions reportOptions) 
		{
			m_tc = tc;
			m_reportOptions = reportOptions;
		}

		/// <summary>
		/// Opening the writer with append set to false truncates any existing file before the
		/// report is built, so an exception inside ReportHelper leaves the file empty. The finally
		/// block still closes it.
		/// </summary>
		public virtual void Report(string filePath, Encoding encoding) 
		{
			StreamWriter st = new StreamWriter(filePath, false, encoding);
			
			try 
			{
				// The full document is built in memory first and then written in a single call.
				st.Write(ReportHelper(encoding).ToString());
			}
			finally 
			{
				st.Close();
			}
		}

		protected StringBuilder ReportHelper(Encoding encoding) 
		{
			// Three-way mode is inferred from the third buffer's text length, so a third file
			// whose text is empty is reported as two-way.
			bool bThreeWay = m_tc.Buffer(2).Length > 0;
			StringBuilder sb = new StringBuilder();

			// The declaration names encoding.WebName so that the declared encoding matches the one
			// Report writes with; a caller using ReportHelper directly must write with the same
			// encoding.
			sb.AppendFormat(@"<?xml version=""1.0"" encoding=""{0}"" ?>", encoding.WebName);
			
			sb.Append(@"<mg:report version=""1.0"" xmlns:mg=""http://www.ixmetia.com/2002/Merge/Reporting"" type=""FileComparison"">");

			// Metadata must be appended before row data; both go inside the root element opened
			// above and closed below.
			AppendMetaData(m_reportOptions, sb, bThreeWay, m_tc.Options, m_tc);
			AppendRowData(sb, bThreeWay, m_tc.Options);

			sb.Append("</mg:report>");
			
			return sb;
		}
		
		/// <summary>
		/// The state's integer value indexes the array, so each array needs an entry for every
		/// ChangeState used here, or the lookup throws IndexOutOfRangeException.
		/// </summary>
		private static string getDisplayFont(ReportOptions reportOptions, ChangeState state) 
		{
			return reportOptions.Fonts[(int)state];
		}

		private static int getDisplayFontSize(ReportOptions reportOptions, ChangeState state) 
		{
			return reportOptions.FontSizes[(int)state];
		}
		
		private static int getDisplayFgnd(ReportOptions reportOptions, ChangeState state) 
		{
			return reportOptions.ForegroundColors[(int)state];
		}

		private static int getDisplayBgnd(ReportOptions reportOptions, ChangeState state) 
		{
			return reportOptions.BackgroundColors[(int)state];
		}

		private static void appendStyleClass(StringBuilder sb, string ufont, int ufontsize, int ufgnd, int ubgnd, string rfont, int rfontsize, int rfgnd, int rbgnd, string ifont, int ifontsize, int ifgnd, int ibgnd, string cfont, int cfontsize, int cfgnd, int cbgnd) 
		{
			appendStyleClass(sb, "U", ufont, ufontsize, ufgnd, ubgnd);
			appendStyleClass(sb, "R", rfont, rfontsize, rfgnd, rbgnd);
			appendStyleClass(sb, "I", ifont, ifontsize, ifgnd, ibgnd);
			appendStyleClass(sb, "C", cfont, cfontsize, cfgnd, cbgnd);
		}
		
		/// <summary>
		/// Keeps only the low 24 bits and prints them as six hex digits, so 0x12345678 becomes
		/// "#345678" and 0xFF8000 becomes "#FF8000".
		/// </summary>
		private static string toHtmlColor(int color) 
		{
			return String.Format(CultureInfo.CurrentCulture, "#{0:X6}", (color & 0xFFFFFF));
		}

		/// <summary>
		/// The font string passes through unchanged here; appendStyleClass escapes it before it
		/// enters the XML.
		/// </summary>
		private static string toHtmlFamily(string strFont) 
		{
			return strFont;
		}

		/// <summary>
		/// The font string is not inspected: weight, style and decoration come out as the same
		/// constant for every font.
		/// </summary>
		private static string toHtmlWeight(string strFont) 
		{
			return "normal";
		}

		private static string toHtmlStyle(string strFont) 
		{
			return "normal";
		}

		/// <summary>
		/// Formats the size as points, for example 10 becomes "10pt".
		/// </summary>
		private static string toHtmlSize(int fontSize) 
		{
			return String.Format(CultureInfo.CurrentCulture, "{0}pt", fontSize);
		}

		private static string toHtmlDecoration(string strFont) 
		{
			return "none";
		}

		/// <summary>
		/// Writes one class element, with placeholder {7} carrying the class name. Only the font
		/// family is escaped, because the other values are hex colours, point sizes or fixed
		/// keywords.
		/// </summary>
		private static void appendStyleClass(StringBuilder sb, string strClass, string strFont, int fontSize, int clrFgnd, int clrBgnd) 
		{
			sb.AppendFormat(CultureInfo.CurrentCulture, 
				"<mg:class name=\"{7}\">"+
				"<mg:cssAttribute name=\"color\">{0}</mg:cssAttribute>"+
				"<mg:cssAttribute name=\"background-color\">{1}</mg:cssAttribute>"+
				"<mg:cssAttribute name=\"font-family\">{2}</mg:cssAttribute>"+
				"<mg:cssAttribute name=\"font-weight\">{3}</mg:cssAttribute>"+
				"<mg:cssAttribute name=\"font-style\">{4}</mg:cssAttribute>"+
				"<mg:cssAttribute name=\"font-size\">{5}</mg:cssAttribute>"+
				"<mg:cssAttribute name=\"text-decoration\">{6}</mg:cssAttribute>"+
				"</mg:class>\n", 
				toHtmlColor(clrFgnd),
				toHtmlColor(clrBgnd),
				escapeString(toHtmlFamily(strFont)),
				toHtmlWeight(strFont),
				toHtmlStyle(strFont),
				toHtmlSize(fontSize),
				toHtmlDecoration(strFont),
				strClass
			);
		}

		/// <summary>
		/// A blended class takes the font of the first state in its name.
		/// </summary>
		private static string blend(string font1, string font2) 
		{
			return font1;
		}

		/// <summary>
		/// Integer mean that truncates, so sizes 10 and 13 give 11.
		/// </summary>
		private static int blendSize(int size1, int size2) 
		{
			return((size1 + size2) / 2);
		}

		/// <summary>
		/// Averages each 8-bit channel separately and drops any bits above 24. For example 0xFF0000
		/// and 0x0000FF give red (255+0)&gt;&gt;1 = 0x7F and blue 0x7F, which is 0x7F007F.
		/// </summary>
		private static int blend(int color1, int color2) 
		{
			int nRed1 = (color1 & 0xFF0000) >> 16;
			int nGreen1 = (color1 & 0x00FF00) >> 8;
			int nBlue1 = (color1 & 0x0000FF);

			int nRed2 = (color2 & 0xFF0000) >> 16;
			int nGreen2 = (color2 & 0x00FF00) >> 8;
			int nBlue2 = (color2 & 0x0000FF);

			int nRedOut = (nRed1 + nRed2) >> 1;
			int nGreenOut = (nGreen1 + nGreen2) >> 1;
			int nBlueOut = (nBlue1 + nBlue2) >> 1;

			return nRedOut << 16 | nGreenOut << 8 | nBlueOut;
		}

		/// <summary>
		/// Emits one classes element per file, numbered from 1. Files 1 and 3, and file 2 in
		/// two-way mode, get the four single-letter classes. In three-way mode file 2 gets sixteen
		/// two-letter classes: the first letter is its state in the first pair, the second its
		/// state in the second pair. The diagonal classes (UU, RR, II, CC) use unblended styles;
		/// the others average colours and sizes.
		/// </summary>
		private static void AppendClasses(ReportOptions reportOptions, StringBuilder sb, bool bThreeWay) 
		{
			for (int i = 0; i < (bThreeWay ? 3 : 2); i++) 
			{
				sb.AppendFormat(@"<mg:classes file=""{0}"">", i + 1);

				switch (i) 
				{
					case 0 :
					// Index 2 only occurs in three-way mode, where file 3 is compared with a
					// single partner and needs just the four plain classes.
					case 2 :
						appendStyleClass(sb, 
							getDisplayFont(reportOptions, ChangeState.Unchanged), getDisplayFontSize(reportOptions, ChangeState.Unchanged), getDisplayFgnd(reportOptions, ChangeState.Unchanged), getDisplayBgnd(reportOptions, ChangeState.Unchanged), 
							getDisplayFont(reportOptions, ChangeState.Removed), getDisplayFontSize(reportOptions, ChangeState.Removed), getDisplayFgnd(reportOptions, ChangeState.Removed), getDisplayBgnd(reportOptions, ChangeState.Removed), 
							getDisplayFont(reportOptions, ChangeState.Inserted), getDisplayFontSize(reportOptions, ChangeState.Inserted), getDisplayFgnd(reportOptions, ChangeState.Inserted), getDisplayBgnd(reportOptions, ChangeState.Inserted), 
							getDisplayFont(reportOptions, ChangeState.Changed), getDisplayFontSize(reportOptions, ChangeState.Changed), getDisplayFgnd(reportOptions, ChangeState.Changed), getDisplayBgnd(reportOptions, ChangeState.Changed));
						break;
					case 1 :
						// In two-way mode file 2 is the right side of the only pair, so it gets
						// the same four plain classes as file 1.
						if (!bThreeWay) 
						{
							appendStyleClass(sb, 
								getDisplayFont(reportOptions, ChangeState.Unchanged), getDisplayFontSize(reportOptions, ChangeState.Unchanged), getDisplayFgnd(reportOptions, ChangeState.Unchanged), getDisplayBgnd(reportOptions, ChangeState.Unchanged), 
								getDisplayFont(reportOptions, ChangeState.Removed), getDisplayFontSize(reportOptions, ChangeState.Removed), getDisplayFgnd(reportOptions, ChangeState.Removed), getDisplayBgnd(reportOptions, ChangeState.Removed), 
								getDisplayFont(reportOptions, ChangeState.Inserted), getDisplayFontSize(reportOptions, ChangeState.Inserted), getDisplayFgnd(reportOptions, ChangeState.Inserted), getDisplayBgnd(reportOptions, ChangeState.Inserted), 
								getDisplayFont(reportOptions, ChangeState.Changed), getDisplayFontSize(reportOptions, ChangeState.Changed), getDisplayFgnd(reportOptions, ChangeState.Changed), getDisplayBgnd(reportOptions, ChangeState.Changed));
						}
						else 
						{
							// The class names here must match typeClass(state1, state2), which
							// AppendRowData uses for file 2's segments.
							appendStyleClass(sb, 
								"UU", 
								getDisplayFont(reportOptions, ChangeState.Unchanged), getDisplayFontSize(reportOptions, ChangeState.Unchanged), getDisplayFgnd(reportOptions, ChangeState.Unchanged), getDisplayBgnd(reportOptions, ChangeState.Unchanged));
							appendStyleClass(sb, 
								"UR", 
								blend(getDisplayFont(reportOptions, ChangeState.Unchanged), getDisplayFont(reportOptions, ChangeState.Removed)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Unchanged), getDisplayFontSize(reportOptions, ChangeState.Removed)), blend(getDisplayFgnd(reportOptions, ChangeState.Unchanged), getDisplayFgnd(reportOptions, ChangeState.Removed)), blend(getDisplayBgnd(reportOptions, ChangeState.Unchanged), getDisplayBgnd(reportOptions, ChangeState.Removed)));
							appendStyleClass(sb, 
								"UI", 
								blend(getDisplayFont(reportOptions, ChangeState.Unchanged), getDisplayFont(reportOptions, ChangeState.Inserted)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Unchanged), getDisplayFontSize(reportOptions, ChangeState.Inserted)), blend(getDisplayFgnd(reportOptions, ChangeState.Unchanged), getDisplayFgnd(reportOptions, ChangeState.Inserted)), blend(getDisplayBgnd(reportOptions, ChangeState.Unchanged), getDisplayBgnd(reportOptions, ChangeState.Inserted)));
							appendStyleClass(sb, 
								"UC", 
								blend(getDisplayFont(reportOptions, ChangeState.Unchanged), getDisplayFont(reportOptions, ChangeState.Changed)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Unchanged), getDisplayFontSize(reportOptions, ChangeState.Changed)), blend(getDisplayFgnd(reportOptions, ChangeState.Unchanged), getDisplayFgnd(reportOptions, ChangeState.Changed)), blend(getDisplayBgnd(reportOptions, ChangeState.Unchanged), getDisplayBgnd(reportOptions, ChangeState.Changed)));

							appendStyleClass(sb, 
								"RU", 
								blend(getDisplayFont(reportOptions, ChangeState.Removed), getDisplayFont(reportOptions, ChangeState.Unchanged)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Removed), getDisplayFontSize(reportOptions, ChangeState.Unchanged)), blend(getDisplayFgnd(reportOptions, ChangeState.Removed), getDisplayFgnd(reportOptions, ChangeState.Unchanged)), blend(getDisplayBgnd(reportOptions, ChangeState.Removed), getDisplayBgnd(reportOptions, ChangeState.Unchanged)));
							appendStyleClass(sb, 
								"RR", 
								getDisplayFont(reportOptions, ChangeState.Removed), getDisplayFontSize(reportOptions, ChangeState.Removed), getDisplayFgnd(reportOptions, ChangeState.Removed), getDisplayBgnd(reportOptions, ChangeState.Removed));
							appendStyleClass(sb, 
								"RI", 
								blend(getDisplayFont(reportOptions, ChangeState.Removed), getDisplayFont(reportOptions, ChangeState.Inserted)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Removed), getDisplayFontSize(reportOptions, ChangeState.Inserted)), blend(getDisplayFgnd(reportOptions, ChangeState.Removed), getDisplayFgnd(reportOptions, ChangeState.Inserted)), blend(getDisplayBgnd(reportOptions, ChangeState.Removed), getDisplayBgnd(reportOptions, ChangeState.Inserted)));
							appendStyleClass(sb, 
								"RC", 
								blend(getDisplayFont(reportOptions, ChangeState.Removed), getDisplayFont(reportOptions, ChangeState.Changed)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Removed), getDisplayFontSize(reportOptions, ChangeState.Changed)), blend(getDisplayFgnd(reportOptions, ChangeState.Removed), getDisplayFgnd(reportOptions, ChangeState.Changed)), blend(getDisplayBgnd(reportOptions, ChangeState.Removed), getDisplayBgnd(reportOptions, ChangeState.Changed)));

							appendStyleClass(sb, 
								"IU", 
								blend(getDisplayFont(reportOptions, ChangeState.Inserted), getDisplayFont(reportOptions, ChangeState.Unchanged)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Inserted), getDisplayFontSize(reportOptions, ChangeState.Unchanged)), blend(getDisplayFgnd(reportOptions, ChangeState.Inserted), getDisplayFgnd(reportOptions, ChangeState.Unchanged)), blend(getDisplayBgnd(reportOptions, ChangeState.Inserted), getDisplayBgnd(reportOptions, ChangeState.Unchanged)));
							appendStyleClass(sb, 
								"IR", 
								blend(getDisplayFont(reportOptions, ChangeState.Inserted), getDisplayFont(reportOptions, ChangeState.Removed)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Inserted), getDisplayFontSize(reportOptions, ChangeState.Removed)), blend(getDisplayFgnd(reportOptions, ChangeState.Inserted), getDisplayFgnd(reportOptions, ChangeState.Removed)), blend(getDisplayBgnd(reportOptions, ChangeState.Inserted), getDisplayBgnd(reportOptions, ChangeState.Removed)));
							appendStyleClass(sb, 
								"II", 
								getDisplayFont(reportOptions, ChangeState.Inserted), getDisplayFontSize(reportOptions, ChangeState.Inserted), getDisplayFgnd(reportOptions, ChangeState.Inserted), getDisplayBgnd(reportOptions, ChangeState.Inserted));
							appendStyleClass(sb, 
								"IC", 
								blend(getDisplayFont(reportOptions, ChangeState.Inserted), getDisplayFont(reportOptions, ChangeState.Changed)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Inserted), getDisplayFontSize(reportOptions, ChangeState.Changed)), blend(getDisplayFgnd(reportOptions, ChangeState.Inserted), getDisplayFgnd(reportOptions, ChangeState.Changed)), blend(getDisplayBgnd(reportOptions, ChangeState.Inserted), getDisplayBgnd(reportOptions, ChangeState.Changed)));

							appendStyleClass(sb, 
								"CU", 
								blend(getDisplayFont(reportOptions, ChangeState.Changed), getDisplayFont(reportOptions, ChangeState.Unchanged)), blend(getDisplayFontSize(reportOptions, ChangeState.Changed), getDisplayFontSize(reportOptions, ChangeState.Unchanged)), blend(getDisplayFgnd(reportOptions, ChangeState.Changed), getDisplayFgnd(reportOptions, ChangeState.Unchanged)), blend(getDisplayBgnd(reportOptions, ChangeState.Changed), getDisplayBgnd(reportOptions, ChangeState.Unchanged)));
							appendStyleClass(sb, 
								"CR", 
								blend(getDisplayFont(reportOptions, ChangeState.Changed), getDisplayFont(reportOptions, ChangeState.Removed)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Changed), getDisplayFontSize(reportOptions, ChangeState.Removed)), blend(getDisplayFgnd(reportOptions, ChangeState.Changed), getDisplayFgnd(reportOptions, ChangeState.Removed)), blend(getDisplayBgnd(reportOptions, ChangeState.Changed), getDisplayBgnd(reportOptions, ChangeState.Removed)));
							appendStyleClass(sb, 
								"CI", 
								blend(getDisplayFont(reportOptions, ChangeState.Changed), getDisplayFont(reportOptions, ChangeState.Inserted)), blendSize(getDisplayFontSize(reportOptions, ChangeState.Changed), getDisplayFontSize(reportOptions, ChangeState.Inserted)), blend(getDisplayFgnd(reportOptions, ChangeState.Changed), getDisplayFgnd(reportOptions, ChangeState.Inserted)), blend(getDisplayBgnd(reportOptions, ChangeState.Changed), getDisplayBgnd(reportOptions, ChangeState.Inserted)));
							appendStyleClass(sb, 
								"CC", 
								getDisplayFont(reportOptions, ChangeState.Changed), getDisplayFontSize(reportOptions, ChangeState.Changed), getDisplayFgnd(reportOptions, ChangeState.Changed), getDisplayBgnd(reportOptions, ChangeState.Changed));
						}
						break;
				}

				sb.Append(@"</mg:classes>");
			}
		}

		/// <summary>
		/// The ignore flags are written as the inverse of the Compare and Show booleans:
		/// CompareLineEndings true writes 0. clShowOmittedLinesRow is always 1 and clIgnoreCase is
		/// always 0.
		/// </summary>
		private static void AppendOptionsMetaData(StringBuilder sb, ComparisonOptions options) 
		{
			sb.AppendFormat(CultureInfo.CurrentCulture,
				@"<mg:options>"+
				@"<mg:option name=""clIgnoreLineEndings"">{0}</mg:option>"+
				@"<mg:option name=""clHideCRLF"">{1}</mg:option>"+
				@"<mg:option name=""clShowLineNums"">{2}</mg:option>"+
				@"<mg:option name=""clShowOmittedLinesRow"">{3}</mg:option>"+
				@"<mg:option name=""clIgnoreCase"">0</mg:option>",

				options.CompareLineEndings  ? 0 : 1,
				options.ShowLineEndings     ? 0 : 1,
				options.ShowLineNumbers ? 1 : 0,
				1
			);

			// Zero means no whitespace flag is set, which is written as the single value 0.
			if (options.CompareWhiteSpace == 0) 
			{
				sb.AppendFormat(CultureInfo.CurrentCulture, 
					@"<mg:option name=""clIgnWhitespace"">0</mg:option>"); // None
			}
			else if (options.CompareWhiteSpace == WhiteSpaceOptions.IgnoreAll) 
			{
				sb.AppendFormat(CultureInfo.CurrentCulture, 
					@"<mg:option name=""clIgnWhitespace"">7</mg:option>"); // All
			}
			else 
			{
				// When the value is not exactly IgnoreAll, each set flag gets its own
				// clIgnWhitespace element rather than one combined number. Leading plus trailing,
				// for example, writes 1 and then 2.
				if ((options.CompareWhiteSpace & WhiteSpaceOptions.IgnoreLeading) != 0)
				{
					sb.AppendFormat(CultureInfo.CurrentCulture, 
						@"<mg:option name=""clIgnWhitespace"">1</mg:option>"); // Leading
				}
				if ((options.CompareWhiteSpace & WhiteSpaceOptions.IgnoreTrailing) != 0) 
				{
					sb.AppendFormat(CultureInfo.CurrentCulture, 
						@"<mg:option name=""clIgnWhitespace"">2</mg:option>"); // Trailing
				}
				if ((options.CompareWhiteSpace & WhiteSpaceOptions.IgnoreEmbedded) != 0) 
				{
					sb.AppendFormat(CultureInfo.CurrentCulture, 
						@"<mg:option name=""clIgnWhitespace"">4</mg:option>"); // Embedded
				}
			}
			// This check is separate from the chain above, so the collapse element can follow any
			// of the individual flag elements.
			if ((options.CompareWhiteSpace & WhiteSpaceOptions.TreatWhitespaceRunsAsSingleSpace) != 0) 
			{
				sb.AppendFormat(CultureInfo.CurrentCulture, 
					@"<mg:option name=""clIgnWhitespace"">8</mg:option>"); // Collapse Whitespace
			}
			sb.AppendFormat(CultureInfo.CurrentCulture, 
				@"</mg:options>");
		}

		/// <summary>
		/// The file number is written one-based. Only placeholders {0}, {1} and {4} appear in the
		/// format, so just the escaped path and the timestamp are used. An empty path falls back to
		/// the current UTC time, and both times are formatted with the current culture.
		/// </summary>
		private static void AppendFileDetails(StringBuilder sb, int fileNumber, string filePath) 
		{
			sb.AppendFormat(CultureInfo.CurrentCulture, 
				@"<mg:fileDetails file=""{0}"">"+
				@"<mg:name>{1}</mg:name>"+
				@"<mg:lastModified>{4} UTC</mg:lastModified>"+
				@"</mg:fileDetails>", 
				fileNumber + 1, escapeString(filePath), escapeString(filePath), escapeString(filePath),
				filePath.Length > 0 ? File.GetLastWriteTimeUtc(filePath).ToString() : DateTime.UtcNow.ToString()
			);
		}

		/// <summary>
		/// The pair's counts go into blocks1 and lines1 and are repeated in blocks and lines;
		/// blocks2 and lines2 are always written as 0.
		/// </summary>
		private static void AppendChangeSummary(StringBuilder sb, ChangeSummary summary, string stateName, ChangeState state) 
		{
			sb.AppendFormat(
				@"<mg:changeCount type=""{0}"" blocks1=""{1}"" blocks2=""{2}"" blocks=""{3}"" lines1=""{4}"" lines2=""{5}"" lines=""{6}""/>", 
				stateName, summary.GetBlockCount(state), 0, summary.GetBlockCount(state), summary.GetLineCount(state), 0, summary.GetLineCount(state));
		}

		/// <summary>
		/// Writes the four counts in a fixed order: unchanged, removed, inserted, changed.
		/// </summary>
		private static void AppendChangeSummary(StringBuilder sb, ChangeSummary summary) 
		{
			AppendChangeSummary(sb, summary, "unchanged", ChangeState.Unchanged);
			AppendChangeSummary(sb, summary, "removed", ChangeState.Removed);
			AppendChangeSummary(sb, summary, "inserted", ChangeState.Inserted);
			AppendChangeSummary(sb, summary, "changed", ChangeState.Changed);
		}

		private static void AppendChangeSummary(StringBuilder sb, ThreeWayChangeSummary summary) 
		{
			// The cast makes this call resolve to the ChangeSummary overload instead of calling
			// this method again.
			AppendChangeSummary(sb, (ChangeSummary)summary);

			sb.AppendFormat(
				@"<mg:changeCount type=""conflicts"" count=""{0}""/>", 
				summary.ConflictCount);
		}

		/// <summary>
		/// Always writes the summary for files 1,2. When the third buffer is non-empty, the same
		/// test that sets three-way mode, it adds summaries for 2,3 and 1,2,3.
		/// </summary>
		private static void AppendChangeSummaries(StringBuilder sb, TextComparisonResults results) 
		{
			sb.AppendFormat(@"<mg:changeSummaries>");

			sb.AppendFormat(@"<mg:changeSummary files=""1,2"">");
			AppendChangeSummary(sb, results.FirstBufferPair.ChangeSummary);
			sb.AppendFormat(@"</mg:changeSummary>");

			if (results.Buffer(2).Length > 0) 
			{
				sb.AppendFormat(@"<mg:changeSummary files=""2,3"">");
				AppendChangeSummary(sb, results.SecondBufferPair.ChangeSummary);
				sb.AppendFormat(@"</mg:changeSummary>");

				sb.AppendFormat(@"<mg:changeSummary files=""1,2,3"">");
				AppendChangeSummary(sb, results.ThreeWayChangeSummary);
				sb.AppendFormat(@"</mg:changeSummary>");
			}

			sb.AppendFormat(@"</mg:changeSummaries>");
		}

		/// <summary>
		/// Metadata order: title, hidden id, generation time, platform, options, file details,
		/// change summaries, classes. The date is the time the report is generated, not a file
		/// time.
		/// </summary>
		private static void AppendMetaData(ReportOptions reportOptions, StringBuilder sb, bool bThreeWay, ComparisonOptions options, TextComparisonResults results) 
		{
			sb.Append(@"<mg:metaData>");

			sb.Append(@"<mg:title>Text Comparison</mg:title>");
			sb.Append(@"<mg:id show=""false""/>");
 
			sb.AppendFormat(CultureInfo.CurrentCulture, 
				@"<mg:date>{0} UTC</mg:date>", DateTime.UtcNow.ToString());

			sb.Append(@"<mg:platform>Windows</mg:platform>");

			AppendOptionsMetaData(sb, options);
			AppendFileDetails(sb, 0, results.FilePath(0));
			AppendFileDetails(sb, 1, results.FilePath(1));

			if (bThreeWay) 
			{
				// File 3 details appear only in three-way mode; summaries and classes repeat the
				// same check for themselves.
				AppendFileDetails(sb, 2, results.FilePath(2));
			}

			AppendChangeSummaries(sb, results);
			AppendClasses(reportOptions, sb, bThreeWay);

			sb.Append(@"</mg:metaData>");
		}

		/// <summary>
		/// Walks the string one char at a time. The first entry of chFind among the first nSearch
		/// that matches is replaced by szReplace at the same index. Unmatched tab, LF and CR become
		/// numeric character references. Chars from space up to below 0xD7FF, and from 0xE000 to
		/// 0xFFFD, are copied. Anything else becomes literal \x text with four hex digits, so 0x01
		/// gives "\x0001" and each half of a surrogate pair is escaped separately.
		/// </summary>
		private static string escapeString(string[] szReplace, char[] chFind, int nSearch, string str) 
		{
			StringBuilder sb = new StringBuilder();
			int nLen = str.Length;

			for (int i = 0; i < nLen; i++) 
			{
				char inputChar = str[i];
				bool replaced = false;
				for (int j = 0; j < nSearch; j++) 
				{
					if (inputChar == chFind[j]) 
					{
						sb.Append(szReplace[j]);
						replaced = true;
						break;
					}
				}

				// A replaced char must skip the range checks below, or it would be written a
				// second time.
				if (replaced)
					continue;

				// With the tables in this class, CR and LF are always caught by the lookup first,
				// so only a tab reaches this branch, and only from escapeString.
				if (inputChar == '\t' || inputChar == '\n' || inputChar == '\r') 
				{
					sb.AppendFormat("&#x{0:X2};", (byte)inputChar);
				}
				else if ((inputChar >= ' ' && inputChar < 0xD7FF) || (inputChar >= 0xE000 && inputChar <= 0xFFFD)) 
				{
					sb.Append(inputChar);
				}
				else 
				{
					// This produces plain text rather than an XML character reference, so the char
					// does not come back out when the XML is read.
					sb.AppendFormat("\\x{0:X4}", (int)inputChar);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Escapes quote, ampersand and angle brackets, and turns CR and LF into empty mg:cr and
		/// mg:lf elements. It is used for file paths and font family names.
		/// </summary>
		private static string escapeString(string str) 
		{
			string[] szReplace = new string[6] { 
				"&quot;", "&amp;", "&gt;", "&lt;", "<mg:cr/>", "<mg:lf/>" 
			};

			char[] chFind = new char[6] {
				'"', '&', '>', '<', '\r', '\n'
			};

			int nFind = szReplace.Length;

			return escapeString(szReplace, chFind, nFind, str);
		}

		/// <summary>
		/// Also turns space and tab into mg:s and mg:t elements, so "a b\t" becomes
		/// "a&lt;mg:s/&gt;b&lt;mg:t/&gt;". Line text uses this version so its whitespace is kept as
		/// markup.
		/// </summary>
		private static string escapeStringInclWS(string str) 
		{
			string[] szReplace = new string[8] { 
				"&quot;", "&amp;", "&gt;", "&lt;", "<mg:cr/>", "<mg:lf/>", "<mg:s/>", "<mg:t/>" 
			};

			char[] chFind = new char[8] {
				'"', '&', '>', '<', '\r', '\n', ' ', '\t'
			};

			int nFind = szReplace.Length;

			return escapeString(szReplace, chFind, nFind, str);
		}

		/// <summary>
		/// Any state other than the four listed maps to the empty string, which yields a class name
		/// with no matching class element.
		/// </summary>
		private static string typeClass(ChangeState state) 
		{
			switch (state)
			{
				case ChangeState.Unchanged:
					return "U";
				case ChangeState.Removed :
					return "R";
				case ChangeState.Inserted :
					return "I";
				case ChangeState.Changed :
					return "C";
			}

			return "";
		}

		/// <summary>
		/// For example, Changed and Unchanged give "CU", one of the sixteen classes emitted for
		/// file 2.
		/// </summary>
		private static string typeClass(ChangeState state1, ChangeState state2) 
		{
			return typeClass(state1) + typeClass(state2);
		}

		/// <summary>
		/// Turns run lengths into contiguous half-open ranges starting at 0. Lengths 3, 0, 4 give
		/// [0,3), [3,3), [3,7), so zero-length runs become empty ranges at their position.
		/// </summary>
		private static List<BlendingRange> RangeListFromArray(InlineChanges segments) 
		{
			List<BlendingRange> list = new List<BlendingRange>();
			int nPos = 0;

			foreach (InlineChange ic in segments) 
			{
				list.Add(new BlendingRange(nPos, nPos + ic.Length, ic.State));
				nPos += ic.Length;
			}

			return list;
		}

		/// <summary>
		/// The list must be non-empty; BlendSegments checks Count before calling this.
		/// </summary>
		private static BlendingRange Back(List<BlendingRange> list) 
		{
			return list[list.Count - 1];
		}

		/// <summary>
		/// Starts from the first list's ranges. For each overlay range it splits every touched
		/// blended range at the overlap edges and sets the overlapped piece's SecondState to the
		/// overlay's FirstState. For example, blended [0,5) U with overlay [0,2) R then [2,5) I:
		/// the first overlay splits off [2,5) and marks [0,2) as R. The second overlay only touches
		/// [0,2) at width zero, which is skipped, then marks [2,5) as I.
		/// </summary>
		private static List<BlendingRange> BlendSegments(InlineChanges segments0, InlineChanges segments1) 
		{
			List<BlendingRange> blended = RangeListFromArray(segments0);
			List<BlendingRange> overlay = RangeListFromArray(segments1);
		
			for (int i = 0; i != overlay.Count; i++) 
			{
				bool bOverlayIsEmpty = overlay[i].Empty;
				// An empty overlay range that starts where the last non-empty blended range ends
				// lies past all the text, so it is appended rather than matched.
				if (bOverlayIsEmpty && (blended.Count == 0 || overlay[i].First == Back(blended).Second && !Back(blended).Empty)) 
				{
					blended.Add(overlay[i]);
					continue;
				}
				for (int j = 0; j != blended.Count; j++) 
				{
					// The test counts touching ranges as overlapping, so zero-width contacts still
					// reach the validity check below.
					if (overlay[i].First <= blended[j].Second && overlay[i].Second >= blended[j].First) 
					{
						int nOverlapBegin = System.Math.Max(blended[j].First, overlay[i].First);
						int nOverlapEnd = System.Math.Min(blended[j].Second, overlay[i].Second);
						bool bIsValidOverlap = nOverlapBegin != nOverlapEnd;
						// A zero-width contact is used only for an empty overlay range, and not
						// when the next blended range is an empty range at the same position,
						// which would otherwise receive it.
						if (!bIsValidOverlap && bOverlayIsEmpty) 
						{
							int nNextIndex = j + 1;
							bIsValidOverlap = nNextIndex == blended.Count || !blended[nNextIndex].Empty || overlay[i].First != blended[nNextIndex].First;
						}
						if (bIsValidOverlap) 
						{
							// When a tail is split off, j moves to it so the loop's increment
							// skips it. The tail starts where this overlay ends, so it cannot
							// overlap the overlay any further.
							int nAssignIndex = j;
							if (blended[j].First < nOverlapBegin) 
							{
								blended.Insert(j, new BlendingRange(blended[j].First, nOverlapBegin, blended[j].FirstState, blended[j].SecondState));
								// Assigning through the list indexer compiles only because
								// BlendingRange is a reference type, so this changes the stored
								// range in place. The increment moves j back to the original
								// range, which now starts at the overlap.
								blended[++j].First = nOverlapBegin;
							}
							if (nOverlapEnd < blended[j].Second) 
							{
								int nAfterOverlap = j + 1;
								blended.Insert(nAfterOverlap, new BlendingRange(nOverlapEnd, blended[j].Second, blended[j].FirstState, blended[j].SecondState));
								nAssignIndex = nAfterOverlap;
								// The original range is trimmed to end at the overlap before its
								// second state is set, so only the overlapped part takes the
								// overlay state.
								blended[j].Second = nOverlapEnd;
							}
							blended[j].SecondState = overlay[i].FirstState;
							j = nAssignIndex;
						}
					}
				}
			}

			return blended;
		}
		
		private void AppendRowData(StringBuilder sb, bool bThreeWay, ComparisonOptions options) 
		{
			List<Span> spans = BuildSpans(m_tc);
			
			sb.Append(@"<mg:rowData>");

			bool collapse = options.CollapseUnchangedBlocks;
			int context = options.CollapsedContext;
			// Every text run is cut into pieces of at most this many chars, each in its own sg
			// element, so 23 chars give pieces of 10, 10 and 3.
			const int SEGMENT = 10;
			int numSpans = spans.Count;
			for (int nSpan = 0; nSpan < numSpans; ++nSpan) 
			{
				Span span = spans[nSpan];
				// Because && binds tighter than ||, the second span state counts only in three-way
				// mode.
				bool changed = span.State(0) != ChangeState.Unchanged || bThreeWay && span.State(1) != ChangeState.Unchanged;
				sb.Append(@"<mg:rowGroup>");

				bool omitted = false;
				int total = span.MaxCount;
				int beginContext = nSpan == 0 ? 0 : context;
				int endContext = nSpan == numSpans - 1 ? 0 : context;

				for (int nLine = 0; nLine < span.MaxCount; ++nLine) 
				{
					// Hiding applies only when the context lines do not already cover the whole
					// span; with total 6 and context 3 on both sides, every line is shown.
					if (collapse && !changed && beginContext + endContext < total && nLine >= beginContext && nLine < total - endContext) 
					{
						if (!omitted) 
						{
							sb.AppendFormat(@"<mg:omitted rows=""{0}""/>", total - (beginContext + endContext));
							omitted = true;
						}
					}
					else if (bThreeWay || span.Count(0) != 0 || span.Count(1) != 0) 
					{
						sb.Append(@"<mg:row>");

						// A file with fewer lines in the span than nLine gets no ln element, so a
						// row can hold fewer ln elements than there are files.
						for (int file = 0; file < (bThreeWay ? 3 : 2); ++file) 
						{
							if (nLine < span.Count(file)) 
							{
								// lineIndex is zero-based in the line table and is written
								// one-based in the number attribute.
								int lineIndex = span.Line(file) + nLine;
								Line line = m_tc.Lines(file)[lineIndex];
								// The text includes the line ending, so CR and LF appear as mg:cr
								// and mg:lf in the last segment.
								string lineText = m_tc.Buffer(file).Substring(line.OffsetInBuffer, line.LengthWithEndOfLineCharacters);

								if (!bThreeWay || file != 1) 
								{
									// This maps each file to its pair and side. File 0 is pair 0,
									// side 0; file 1 in two-way mode is pair 0, side 1; file 2 is
									// pair 1, side 1 (2 minus 1).
									int pair = file > 1 ? 1 : 0; // pairs start from left or right
									ChangeState lineState = m_tc.BufferPair(pair).LineStates(file - pair)[lineIndex]; // lineStates are 'left' or 'right'
									string clazz = typeClass(lineState);
									sb.AppendFormat(@"<mg:ln file=""{0}"" number=""{1}"" class=""{2}"">", file + 1, lineIndex + 1, clazz);

									// The indent is written as that many mg:s elements before the
									// text, using the line's own class.
									if (line.Indent != 0) 
									{
										sb.AppendFormat(@"<mg:sg class=""{0}"">", clazz);
										int indent = line.Indent;
										while (indent-- != 0)
											sb.Append(@"<mg:s/>");
										sb.Append(@"</mg:sg>");
									}

									InlineChanges inlines = m_tc.BufferPair(pair).InlineChanges[file - pair][lineIndex];
									// Without inline changes the whole line, line ending included,
									// is one run in the line's state.
									if (inlines == null)
										inlines = new InlineChanges(new InlineChange[]{ new InlineChange(line.LengthWithEndOfLineCharacters, lineState) }, -1);

									// i is the running offset, so each run starts at the sum of
									// the lengths before it.
									int i = 0;
									foreach (InlineChange inline in inlines) 
									{
										ChangeState state = inline.State;
										int len = inline.Length;
										int s = i;
										i += len;
										// The do-while runs once even for a zero-length run, which
										// then emits one empty sg element.
										do 
										{
											int subLen = Math.Min(len, SEGMENT);
											sb.AppendFormat(@"<mg:sg class=""{0}"">{1}</mg:sg>", typeClass(state), escapeStringInclWS(lineText.Substring(s, subLen)));
											s += subLen;
											len -= subLen;
										} while (len != 0);
									}
								}
								else 
								{
									// The middle file's class combines its state in the first pair
									// (right side) with its state in the second pair (left side).
									// Changed then Unchanged, for example, gives "CU".
									string clazz = typeClass(m_tc.FirstBufferPair.LineStates(1)[lineIndex], m_tc.SecondBufferPair.LineStates(0)[lineIndex]);
									sb.AppendFormat(@"<mg:ln file=""{0}"" number=""{1}"" class=""{2}"">", file + 1, lineIndex + 1, clazz);

									if (line.Indent != 0) 
									{
										sb.AppendFormat(@"<mg:sg class=""{0}"">", clazz);
										int indent = line.Indent;
										while (indent-- != 0)
											sb.Append(@"<mg:s/>");
										sb.Append(@"</mg:sg>");
									}

									ChangeState lineState1 = m_tc.FirstBufferPair.LineStates(1)[lineIndex];
									ChangeState lineState2 = m_tc.SecondBufferPair.LineStates(0)[lineIndex];
									InlineChanges inlines1 = m_tc.FirstBufferPair.RightInlineChanges[lineIndex];
									if (inlines1 == null)
										inlines1 = new InlineChanges(new InlineChange[]{ new InlineChange(line.LengthWithEndOfLineCharacters, lineState1) }, -1);
									InlineChanges inlines2 = m_tc.SecondBufferPair.LeftInlineChanges[lineIndex];
									if (inlines2 == null)
										inlines2 = new InlineChanges(new InlineChange[]{ new InlineChange(line.LengthWithEndOfLineCharacters, lineState2) }, -1);
									// Each blended range carries both states, and
									// typeClass(FirstState, SecondState) names one of file 2's
									// sixteen classes.
									List<BlendingRange> blended = BlendSegments(inlines1, inlines2);

									foreach (BlendingRange range in blended) 
									{
										// n is the range width.
										int rangeStart = range.First;
										// A zero-width range still goes through the do-while once
										// and emits an empty sg element.
										int n = range.Second - rangeStart;
										int s = rangeStart;

										do 
										{
											int subLen = Math.Min(n, SEGMENT); 
											sb.AppendFormat(@"<mg:sg class=""{0}"">{1}</mg:sg>", typeClass(range.FirstState, range.SecondState), escapeStringInclWS(lineText.Substring(s, subLen)));
											s += subLen;
											n -= subLen;
										} while (n != 0);
									}
								}

								sb.Append(@"</mg:ln>");
							}
						}
						sb.Append(@"</mg:row>");
					}
				}
				sb.Append(@"</mg:rowGroup>");
			}
			sb.Append(@"</mg:rowData>");
		}
		
		/// <summary>
		/// Aligns the first pair's associations (files 1-2) with the second pair's (files 2-3) on
		/// the shared middle file. It keeps four cursors: file 1, file 2 as seen by the first pair,
		/// file 2 as seen by the second pair, and file 3. The line totals serve as end positions
		/// for a side that has no associations.
		/// </summary>
		static List<Span> BuildSpans(TextComparisonResults tc) 
		{
			int[] lineTotals = new int[]{ 
				tc.Lines(0).Length,
				tc.Lines(1).Length,
				tc.Lines(2).Length,
			};

			AssociationCollection left = tc.FirstBufferPair.Associations;
			AssociationCollection right = tc.SecondBufferPair.Associations;

			List<Span> spans = new List<Span>();

			int[] limits = { left.Length, right.Length };
			int[] i_leftright = { 0, 0 };

			// if there's no second comparison, go ahead and produce spans based on the first comparison
			if (limits[1] == 0) 
			{
				// With no second comparison, each association of the first pair becomes one span,
				// with no file-3 lines and an Unchanged second state.
				while (i_leftright[0] < limits[0]) 
				{
					spans.Add( new Span(
						left[i_leftright[0]].LeftBegin,
						left[i_leftright[0]].RightBegin,
						0,
						left[i_leftright[0]].LeftCount,
						left[i_leftright[0]].RightCount,
						0,
						left[i_leftright[0]].State,
						ChangeState.Unchanged,
						i_leftright[0],
						i_leftright[1]
					) );
					++i_leftright[0];
				}
			}
			else 
			{
				// Both indices are still 0 here, so the line-total fallbacks apply only when an
				// association list is empty.
				int[] location = {
					i_leftright[0] >= limits[0] ? lineTotals[0] : left[i_leftright[0]].LeftBegin,
					i_leftright[0] >= limits[0] ? lineTotals[1] : left[i_leftright[0]].RightBegin,
					i_leftright[1] >= limits[1] ? lineTotals[1] : right[i_leftright[1]].LeftBegin,
					i_leftright[1] >= limits[1] ? lineTotals[2] : right[i_leftright[1]].RightBegin
				};

				int[] ends = {
					i_leftright[0] >= limits[0] ? lineTotals[0] : left[i_leftright[0]].LeftEnd,
					i_leftright[0] >= limits[0] ? lineTotals[1] : left[i_leftright[0]].RightEnd,
					i_leftright[1] >= limits[1] ? lineTotals[1] : right[i_leftright[1]].LeftEnd,
					i_leftright[1] >= limits[1] ? lineTotals[2] : right[i_leftright[1]].RightEnd
				};

				// Every iteration adds exactly one span and advances neither, one or both
				// association lists.
				while (i_leftright[0] < limits[0] || i_leftright[1] < limits[1]) 
				{
					bool[] advance = new bool[2];

					int[] lengths = new int[]{
						ends[0] - location[0],
						ends[1] - location[1],
						ends[2] - location[2],
						ends[3] - location[3]
					};

					if (i_leftright[0] < limits[0] && i_leftright[1] < limits[1]) 
					{
						// Both associations are merged into one span when they cover the same
						// middle lines and the file-1 and file-3 blocks have the same length and
						// line-by-line content.
						if (lengths[0] == lengths[3] && lengths[1] == lengths[2] && location[1] == location[2]) 
						{
							bool identical = true;
							for (int i = 0; i < lengths[0] && identical; ++i)
								identical = SequenceUtilities.SameLineContent(null, tc.Lines(0)[i + location[0]], tc.Buffer(0), tc.Lines(2)[i + location[3]], tc.Buffer(2));
							if (identical) 
							{
								spans.Add( new Span(
									location[0],
									location[1],
									location[3],
									lengths[0],
									lengths[1],
									lengths[3],
									left[i_leftright[0]].State,
									right[i_leftright[1]].State,
									i_leftright[0],
									i_leftright[1]
								) );
								advance[0] = advance[1] = true;
							}
						}

						if (!advance[0] && !advance[1]) 
						{
							// The first pair's middle range ends before the second pair's begins,
							// so the left association is emitted alone with no file-3 lines.
							if (ends[1] <= location[2]) 
							{
								spans.Add( new Span(
									location[0],
									location[1],
									location[3],
									lengths[0],
									lengths[1],
									0,
									left[i_leftright[0]].State,
									ChangeState.Unchanged,
									i_leftright[0],
									i_leftright[1]
								) );
								advance[0] = true;
							}
							else if (ends[2] <= location[1]) 
							{
								spans.Add( new Span(
									location[0],
									location[2],
									location[3],
									0,
									lengths[2],
									lengths[3],
									ChangeState.Unchanged,
									right[i_leftright[1]].State,
									i_leftright[0],
									i_leftright[1]
								) );
								advance[1] = true;
							}
							else 
							{
								// The ranges overlap, so only the shared middle lines are emitted
								// and all four cursors move past them. For example, with file-1
								// length 5, middle lengths 5 and 3 and file-3 length 3, the span
								// takes 3 lines of each file. The right association is then used
								// up, and the left keeps its last 2 lines for the next iteration.
								ChangeState stateA = left[i_leftright[0]].State;
								ChangeState stateB = right[i_leftright[1]].State;

								int nSharedLines = Math.Min(lengths[1], lengths[2]);

								int leftLength = Math.Min(lengths[0], nSharedLines);
								int rightLength = Math.Min(lengths[3], nSharedLines);

								spans.Add( new Span(
									location[0],
									location[1],
									location[3],
									leftLength,
									nSharedLines,
									rightLength,
									stateA,
									stateB,
									i_leftright[0],
									i_leftright[1]
								) );

								location[0] += leftLength;
								location[1] += nSharedLines;
								location[2] += nSharedLines;
								location[3] += rightLength;

								// An association is advanced only when both of its cursors reach
								// its ends; otherwise its remainder stays for the next iteration.
								if (location[0] == ends[0] && location[1] == ends[1]) 
								{
									advance[0] = true;
								}
								if (location[2] == ends[2] && location[3] == ends[3]) 
								{
									advance[1] = true;
								}
							}
						}
					}
					else if (i_leftright[0] < limits[0]) 
					{
						// Only first-pair associations remain, so each is emitted without file-3
						// lines.
						spans.Add( new Span(
							location[0],
							location[1],
							0,
							lengths[0],
							lengths[1],
							0,
							left[i_leftright[0]].State,
							ChangeState.Unchanged,
							i_leftright[0],
							i_leftright[1]
						) );
						advance[0] = true;
					}
					else 
					{
						// Only second-pair associations remain, so each is emitted without file-1
						// lines.
						spans.Add( new Span(
							0,
							location[2],
							location[3],
							0,
							lengths[2],
							lengths[3],
							ChangeState.Unchanged,
							right[i_leftright[1]].State,
							i_leftright[0],
							i_leftright[1]
						) );
						advance[1] = true;
					}

					// Advancing loads the next association's starts and ends. After the last one,
					// the cursors are set to the ends so that side's lengths become zero.
					if (advance[0]) 
					{
						++i_leftright[0];
						if (i_leftright[0] < limits[0]) 
						{
							location[0] = left[i_leftright[0]].LeftBegin;
							location[1] = left[i_leftright[0]].RightBegin;
							ends[0] = left[i_leftright[0]].LeftEnd;
							ends[1] = left[i_leftright[0]].RightEnd;
						}
						else 
						{
							location[0] = ends[0];
							location[1] = ends[1];
						}
					}
					if (advance[1]) 
					{
						++i_leftright[1];
						if (i_leftright[1] < limits[1]) 
						{
							location[2] = right[i_leftright[1]].LeftBegin;
							location[3] = right[i_leftright[1]].RightBegin;
							ends[2] = right[i_leftright[1]].LeftEnd;
							ends[3] = right[i_leftright[1]].RightEnd;
						}
						else 
						{
							location[2] = ends[2];
							location[3] = ends[3];
						}
					}
				}
			}
			return spans;
		}
	}
}
