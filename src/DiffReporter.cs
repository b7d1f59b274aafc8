using System;
using System.Text;
using System.IO;
using System.Globalization;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// Implements <see cref="IReporter"/> for normal and context reports.
	/// </summary>
	internal class DiffReporter : IReporter
	{
		#region Fields

		private TextComparisonResults m_tc;
		private ReportType m_reportType;

		#endregion // Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DiffReporter"/> class.
		/// </summary>
		/// <param name="tc">The TextComparisonResults for which to create a report.</param>
		/// <param name="reportType">
		/// The <see cref="ReportType"/> to use when creating the report.
		/// </param>
		public DiffReporter(TextComparisonResults tc, ReportType reportType)
		{
			m_tc = tc;
			m_reportType = reportType;
		}
		#endregion // Constructors

		#region Private methods

		// Generate the specified report of the text comparison results and write it to the specified file.
		public void Report(string filePath, Encoding encoding)
		{
			// The file is overwritten rather than appended, and closed in the finally block even
			// if writing fails.
			StreamWriter tw = new StreamWriter(filePath, false, encoding);
			try
			{
				if (m_reportType == ReportType.DiffUnified || m_reportType == ReportType.DiffWithContext)
				{
					DumpWithContext(tw);
				}
				else
				{
					foreach (Association assoc in m_tc.FirstBufferPair.Associations)
					{
						DumpAssociation(tw, assoc);
					}
				}
			}
			finally
			{
				tw.Close();
			}
		}

		// Write the diff report with normal or unified context
		private void DumpWithContext(TextWriter tw)
		{
			// Header
			for (int i = 0, n = 2; i < n; i++)
			{
				// The index picks markers per side: unified gives "---" then "+++", context gives
				// "***" (2 - 0) then "---" (2 - 2), matching the hunk headers each format uses
				// later.
				string marker = new string[] { "---", "+++", "***" }[
					m_reportType == ReportType.DiffUnified ? i : 2 - 2 * i];
				// An empty path has no file to stat, so the current UTC time stands in as the
				// timestamp.
				string name = m_tc.FilePath(i);
				tw.WriteLine(String.Format(
					CultureInfo.CurrentCulture, "{0} {1}\t{2} UTC", marker, name,
							name.Length == 0 ? DateTime.UtcNow.ToString() : File.GetLastWriteTimeUtc(name).ToString()));
			}

			int context = m_tc.Options.DiffReportContextLines;
			AssociationCollection associations = m_tc.FirstBufferPair.Associations;
			int assocsCount = associations.Length;

			// Values for sequences of common lines or changes between which we do not
			// print any context lines.
			int startChange = 0;
			int[] startLines = new int[2];
			int endChange = 0;
			int[] endLines = new int[2];

			// If the first change is unchanged, skip it and give it appropriate context.
			int assocIndex = 0;
			// With a single association there is nothing to trim, so a lone unchanged block falls
			// to the main loop.
			if (assocsCount > 1)
			{
				Association a = associations[assocIndex];
				if (a.State == ChangeState.Unchanged)
				{
					// A long leading unchanged block keeps only its last context lines; with 10
					// unchanged lines and 3 of context, the hunk starts at offset 7.
					if (Math.Max(a.LeftCount, a.RightCount) > context)
					{
						// Write out the gap lines only a certain number of lines before the end.
						startLines[0] = endLines[0] = a.LeftCount - context;
						startLines[1] = endLines[1] = a.RightCount - context;
					}

					assocIndex++;
				}
			}

			bool somethingChanged = false;

			for (; assocIndex < assocsCount; assocIndex++)
			{
				Association a = associations[assocIndex];
				if (a.State == ChangeState.Unchanged)
				{
					// An unchanged run longer than twice the context ends the current hunk after its
					// first context lines and opens the next hunk context lines before its end, so
					// no line stands in both hunks.
					if (Math.Max(a.LeftCount, a.RightCount) > 2 * context)
					{
						// Write out the gap lines only a certain number of lines before the end.
						endChange = assocIndex;
						endLines[0] = endLines[1] = context;
						// A hunk that holds only context, such as the lone block of identical
						// texts, is not written.
						if (somethingChanged)
						{
							DumpWithContext(tw, startChange, startLines, endChange, endLines);
						}
						// Commit to starting a new gap
						// but don't write it out till we know whether it is all context.
						startChange = endChange = assocIndex;
						startLines[0] = endLines[0] = a.LeftCount - context;
						startLines[1] = endLines[1] = a.RightCount - context;
						// The new hunk holds only context so far; it is written only if a change
						// is seen before the next split.
						somethingChanged = false;
					}
					else
					{
						// Continue building current gap.
						endChange = assocIndex;
						// A short unchanged run is kept whole inside the hunk, capped at the
						// context size when it is the last association.
						endLines[0] = Math.Min(a.LeftCount, context);
						endLines[1] = Math.Min(a.RightCount, context);
					}
				}
				else
				{
					// Continue building current gap.
					endChange = assocIndex;
					endLines[0] = a.LeftCount;
					endLines[1] = a.RightCount;
					somethingChanged = true;
				}
			}

			// If the gap had a change, write it out.
			if (somethingChanged)
			{
				DumpWithContext(tw, startChange, startLines, endChange, endLines);
			}
		}

		// Write the diff report
		private void DumpWithContext(TextWriter tw, int startChange, int[] startLine, int endChange, int[] endLine)
		{
			// Start and end line numbers of each side
			AssociationCollection associations = m_tc.FirstBufferPair.Associations;
			// A hunk starts at an offset into one association and ends at an offset into another;
			// offsets are relative to each association's begin line.
			int[] start = new int[] { associations[startChange].LeftBegin + startLine[0],
				 associations[startChange].RightBegin + startLine[1] };

			int[] end = new int[] { associations[endChange].LeftBegin + endLine[0],
				 associations[endChange].RightBegin + endLine[1] };

			if (m_reportType == ReportType.DiffUnified)
			{
				// Line numbers are 1-based in the output, so a hunk starting at zero-based line 4
				// spanning 3 lines reads "-5,3"; an empty range is numbered by the line before it.
				tw.WriteLine(String.Format(CultureInfo.CurrentCulture, "@@ -{0},{1} +{2},{3} @@",
					 Math.Min(1 + start[0], end[0]), end[0] - start[0], Math.Min(1 + start[1], end[1]), end[1] - start[1]));
				
				// Cursors start at the hunk's first line on each side and advance through the
				// associations until both reach the hunk end.
				int[] current = new int[] { start[0], start[1] };

				while (current[0] < end[0] || current[1] < end[1])
				{
					ChangeState state = associations[startChange].State;
					// context lines
					if (state == ChangeState.Unchanged)
					{
						// Unchanged lines exist on both sides, so one line is written from the
						// left buffer while both cursors and both offsets advance together.
						while (current[0] < end[0] && startLine[0] < associations[startChange].LeftCount)
						{
							tw.Write(" ");
							Line line = m_tc.Lines(0)[current[0]];
							tw.WriteLine(m_tc.Buffer(0).Substring(line.OffsetInBuffer, line.LengthWithoutEndOfLineCharacters));
							startLine[0]++;
							startLine[1]++;
							current[0]++;
							current[1]++;
						}
					}

					// removals
					if (state == ChangeState.Changed || state == ChangeState.Removed)
					{
						while (current[0] < end[0] && startLine[0] < associations[startChange].LeftCount)
						{
							tw.Write("-");
							Line line = m_tc.Lines(0)[current[0]];
							tw.WriteLine(m_tc.Buffer(0).Substring(line.OffsetInBuffer, line.LengthWithoutEndOfLineCharacters));
							startLine[0]++;
							current[0]++;
						}
					}

					// additions
					if (state == ChangeState.Changed || state == ChangeState.Inserted)
					{
						while (current[1] < end[1] && startLine[1] < associations[startChange].RightCount)
						{
							tw.Write("+");
							Line line = m_tc.Lines(1)[current[1]];
							tw.WriteLine(m_tc.Buffer(1).Substring(line.OffsetInBuffer, line.LengthWithoutEndOfLineCharacters));
							startLine[1]++;
							current[1]++;
						}
					}

					// Offsets only apply within the first association of the hunk; every later
					// association is read from its start.
					startLine[0] = startLine[1] = 0;
					startChange++;
				}
			}
			else
			{
				tw.WriteLine("***************");

				string[] header = new string[] { "*** ", " ****", "--- ", " ----" };

				tw.Write(header[0]);
				tw.Write(FormatRange(start[0], end[0]));
				tw.WriteLine(header[1]);

				string[] prefix = new string[] { "  ", "- ", "+ ", "! " };

				for (int i = start[0]; i < end[0]; i++)
				{
					ChangeState state = m_tc.FirstBufferPair.LineStates(0)[i];
					Line line = m_tc.Lines(0)[i];
					// The prefix table is indexed by the ChangeState value, so its order must
					// follow that enum's order.
					tw.Write(prefix[(int)state]);
					tw.WriteLine(m_tc.Buffer(0).Substring(line.OffsetInBuffer, line.LengthWithoutEndOfLineCharacters));
				}

				tw.Write(header[2]);
				tw.Write(FormatRange(start[1], end[1]));
				tw.WriteLine(header[3]);

				for (int i = start[1]; i < end[1]; i++)
				{
					ChangeState state = m_tc.FirstBufferPair.LineStates(1)[i];
					Line line = m_tc.Lines(1)[i];
					tw.Write(prefix[(int)state]);
					tw.WriteLine(m_tc.Buffer(1).Substring(line.OffsetInBuffer, line.LengthWithoutEndOfLineCharacters));
				}
			}
		}


		// --------------------

		private static string FormatRange(int start0, int end0, int start1, int end1, string insert)
		{
			// A range of one line or less is written as a single line number, so start + 1 stands
			// alone.
			if (start0 + 1 >= end0)
			{
				if (start1 + 1 >= end1)
				{
					// 5a6
					return String.Format(CultureInfo.CurrentCulture, "{0}{1}{2}", start0 + 1, insert, start1 + 1);
				}

				// 5a6,7
				return String.Format(CultureInfo.CurrentCulture, "{0}{1}{2},{3}", start0 + 1, insert, start1 + 1,
					end1);
			}

			if (start1 + 1 >= end1)
			{
				// 5,6a7
				return String.Format(CultureInfo.CurrentCulture, "{0},{1}{2}{3}", start0 + 1, end0, insert,
					start1 + 1);
			}

			// 5,6a7,8
			return String.Format(CultureInfo.CurrentCulture, "{0},{1}{2}{3},{4}", start0 + 1, end0, insert,
				start1 + 1, end1);
		}

		private static string FormatRange(int start, int end)
		{
			if (start + 1 >= end)
			{
				// 5, or the line before an empty range
				return String.Format(CultureInfo.CurrentCulture, "{0}", end);
			}

			// 5,6
			return String.Format(CultureInfo.CurrentCulture, "{0},{1}", start + 1, end);
		}

		// Dump an individual change
		private void DumpAssociation(TextWriter tw, Association assoc)
		{
			switch (assoc.State)
			{
				case ChangeState.Unchanged:
					// Do not dump lines shared by the two panes.
					break;
				case ChangeState.Inserted:
					// Lines inserted only in the right-hand pane.
					tw.WriteLine(FormatRange(assoc.LeftBegin - 1, assoc.LeftBegin, assoc.RightBegin, assoc.RightEnd,
						"a"));
					DumpAssociation(tw, assoc, 1, "> ");
					break;
				case ChangeState.Removed:
					// Lines deleted only from the left-hand pane.
					tw.WriteLine(FormatRange(assoc.LeftBegin, assoc.LeftEnd, assoc.RightBegin - 1, assoc.RightBegin,
						"d"));
					DumpAssociation(tw, assoc, 0, "< ");
					break;
				case ChangeState.Changed:
					// Lines modified separately in both panes.
					tw.WriteLine(FormatRange(assoc.LeftBegin, assoc.LeftEnd, assoc.RightBegin, assoc.RightEnd,
						"c"));
					DumpAssociation(tw, assoc, 0, "< ");
					tw.WriteLine("---");
					DumpAssociation(tw, assoc, 1, "> ");
					break;
			}
		}

		// Dump an individual change of the specified association
		private void DumpAssociation(TextWriter tw, Association assoc, int side, string prefix)
		{
			int begin = side == 0 ? assoc.LeftBegin : assoc.RightBegin;
			int end = side == 0 ? assoc.LeftEnd : assoc.RightEnd;
			DumpAssociation(tw, side, begin, end, prefix);
		}

		// Dump an individual change of the specified association
		private void DumpAssociation(TextWriter tw, int side, int start, int end, string prefix)
		{
			// The end index is exclusive; begin equal to end writes nothing.
			for (int i = start; i < end; i++)
			{
				Line line = m_tc.Lines(side)[i];
				tw.Write(prefix);
				tw.WriteLine(m_tc.Buffer(side).Substring(line.OffsetInBuffer, line.LengthWithoutEndOfLineCharacters));
			}
		}
		#endregion // Private methods
	}
}
