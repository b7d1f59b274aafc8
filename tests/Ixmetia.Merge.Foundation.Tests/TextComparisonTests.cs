/*
 * Tests two-way line comparison through CompareText and CompareFiles. Results are checked mostly
 * through the ToString form of association blocks, "State leftBegin+count rightBegin+count" with
 * zero-based lines, and through per-line states and change summaries. The tests then cover the
 * whitespace and line-ending options, changes within lines, XML reformatting, progress events and
 * a small search size. Segments renders inline change runs as "State:Length", and ThreeWayTests
 * reuses it. Same counts two texts as equal when the first pair has no association other than
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ixmetia.Merge.Foundation.Tests
{
	public class TextComparisonTests
	{
		internal static string Segments(InlineChanges changes)
		{
			return string.Join(" ", changes.Select(c => c.State + ":" + c.Length));
		}

		private static bool Same(ComparisonOptions options, string first, string second)
		{
			// Equal means every association is unchanged, so an empty filtered list.
			return TextComparison.CompareText(options, first, second).FirstBufferPair.Associations.WithoutUnchanged.Length == 0;
		}

		[Fact]
		public void CompareTextFindsEachKindOfChange()
		{
			// The first text has an extra leading r, b becomes B, and d is appended to the second.
			var results = TextComparison.CompareText(new ComparisonOptions(), "r\na\nb\nc\n", "a\nB\nc\nd\n");

			var pair = results.FirstBufferPair;
			// The removed block takes no lines on the right side (0+0), so the right-side begins
			// lag the left by one until the insertion.
			Assert.Equal("Removed 0+1 0+0, Unchanged 1+1 0+1, Changed 2+1 1+1, Unchanged 3+1 2+1, Inserted 4+0 3+1", pair.Associations.ToString());
			Assert.StartsWith("First pair: Removed 0+1 0+0, Unchanged", results.ToString());
			Assert.Equal(ChangeState.Removed, pair.LineStates(0)[0]);
			Assert.Equal(ChangeState.Inserted, pair.LineStates(1)[3]);
			Assert.Equal(new[] { ChangeState.Removed, ChangeState.Changed, ChangeState.Inserted }, pair.Associations.WithoutUnchanged.Select(a => a.State));
		}

		[Fact]
		public void ChangeSummaryCountsBlocksAndTheLinesOfTheLargerSide()
		{
			// B and B2 replace b, so the changed block spans one left line and two right lines.
			var summary = TextComparison.CompareText(new ComparisonOptions(), "r\na\nb\nc\n", "a\nB\nB2\nc\nd\n").FirstBufferPair.ChangeSummary;

			Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { ChangeState.Unchanged, ChangeState.Removed, ChangeState.Inserted, ChangeState.Changed }.Select(summary.GetBlockCount));
			// Line counts take the larger side of each block: the changed block counts 2, and the
			// unchanged a and c count 1 each.
			Assert.Equal(new[] { 2, 1, 1, 2 }, new[] { ChangeState.Unchanged, ChangeState.Removed, ChangeState.Inserted, ChangeState.Changed }.Select(summary.GetLineCount));
		}

		[Fact]
		public void CompareFilesReadsThePathsAndHonoursAByteOrderMark()
		{
			var dir = Directory.CreateTempSubdirectory().FullName;
			var first = Path.Combine(dir, "first.txt");
			var second = Path.Combine(dir, "second.txt");
			File.WriteAllText(first, "a\nb\n", new UTF8Encoding(false));
			// The second file is UTF-16 with a byte order mark, yet both files are read with UTF-8
			// given, so matching line a shows the mark's encoding is used.
			File.WriteAllText(second, "a\nc\n", Encoding.Unicode);

			var results = TextComparison.CompareFiles(new ComparisonOptions(), first, Encoding.UTF8, second, Encoding.UTF8);

			Assert.Equal("Unchanged 0+1 0+1, Changed 1+1 1+1", results.FirstBufferPair.Associations.ToString());
			// A two-way result reports an empty path for the missing third file.
			Assert.Equal(new[] { first, second, "" }, new[] { results.FilePath(0), results.FilePath(1), results.FilePath(2) });
			// The files are closed once read, so a writer that shares them with no one can open them.
			new FileStream(first, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
			new FileStream(second, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
			var report = Path.Combine(dir, "report.diff");
			// The unified header lines begin with the file paths followed by a tab.
			results.Report(report, Encoding.UTF8, ReportType.DiffUnified);
			var header = File.ReadAllLines(report);
			Assert.StartsWith("--- " + first + "\t", header[0]);
			Assert.StartsWith("+++ " + second + "\t", header[1]);
		}

		[Theory]
		[InlineData(WhiteSpaceOptions.IgnoreLeading, " \t a b\n", "a  b\n")]
		[InlineData(WhiteSpaceOptions.IgnoreEmbedded, "a  \tb\n", " a b\n")]
		[InlineData(WhiteSpaceOptions.TreatWhitespaceRunsAsSingleSpace, "a \t b\n", "ab\n")]
		[InlineData(WhiteSpaceOptions.IgnoreAll, "  a  b \t\n", "a c\n")]
		public void WhiteSpaceOptionsIgnoreOnlyTheirOwnWhitespace(WhiteSpaceOptions option, string sameUnderOption, string stillDifferent)
		{
			// Each case differs under default options, matches "a b\n" under its own option, and
			// still differs where the difference is something the option leaves alone.
			var options = new ComparisonOptions { CompareWhiteSpace = option };

			// For example, under IgnoreLeading " \t a b" matches, but "a  b" does not, because its
			// extra space is embedded.
			Assert.False(Same(new ComparisonOptions(), sameUnderOption, "a b\n"));
			Assert.True(Same(options, sameUnderOption, "a b\n"));
			// Under TreatWhitespaceRunsAsSingleSpace, "ab" still differs, because a run shrinks to
			// one space but does not disappear.
			Assert.False(Same(options, stillDifferent, "a b\n"));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void IgnoreTrailingIgnoresTrailingWhitespaceWithOrWithoutLineEndings(bool compareLineEndings)
		{
			// Both options treat "trail  " as "trail", whether or not line endings are compared,
			// so the trailing spaces before the newline must be dropped in both modes.
			foreach (var option in new[] { WhiteSpaceOptions.IgnoreTrailing, WhiteSpaceOptions.IgnoreAll }) {
				var options = new ComparisonOptions { CompareWhiteSpace = option, CompareLineEndings = compareLineEndings };
				Assert.Equal("Unchanged 0+2 0+2", TextComparison.CompareText(options, "trail  \nsame\n", "trail\nsame\n").FirstBufferPair.Associations.ToString());
			}
			var trailingOnly = new ComparisonOptions { CompareWhiteSpace = WhiteSpaceOptions.IgnoreTrailing, CompareLineEndings = compareLineEndings };
			// A leading space is not trailing whitespace, so it still counts under IgnoreTrailing.
			Assert.False(Same(trailingOnly, " trail\n", "trail\n"));
		}

		[Fact]
		public void LineEndingsCountOnlyWhenCompared()
		{
			// By default "\r\n" and "\n" compare equal.
			Assert.True(Same(new ComparisonOptions(), "a\r\nb\n", "a\nb\n"));
			// With CompareLineEndings, the CRLF line becomes a one-line changed block.
			Assert.Equal("Changed 0+1 0+1, Unchanged 1+1 1+1",
				TextComparison.CompareText(new ComparisonOptions { CompareLineEndings = true }, "a\r\nb\n", "a\nb\n").FirstBufferPair.Associations.ToString());
		}

		[Fact]
		public void SimpleChangesWithinLinesMarkTheMiddleOrTheWholeLine()
		{
			var options = new ComparisonOptions { CompareWithinLines = InlineChangeType.Simple };

			// Simple mode keeps the common prefix "the " (4) and the suffix "at sat" (6) unchanged
			// and marks the middle; the newline gets its own segment of 1.
			var pair = TextComparison.CompareText(options, "the cat sat\nxyz\n", "the bat sat\nxyz\n").FirstBufferPair;
			Assert.Equal("Unchanged:4 Changed:1 Unchanged:6 Unchanged:1", Segments(pair.LeftInlineChanges[0]));
			Assert.Equal("Unchanged:4 Changed:1 Unchanged:6 Unchanged:1", Segments(pair.RightInlineChanges[0]));
			// A line with no change has no inline changes, so its entry is null.
			Assert.Null(pair.LeftInlineChanges[1]);

			// Here the middle is empty on the left, shown as Removed:0, against Inserted:1 for the
			// X on the right.
			pair = TextComparison.CompareText(options, "ab\n", "abX\n").FirstBufferPair;
			Assert.Equal("Unchanged:2 Removed:0 Unchanged:1", Segments(pair.LeftInlineChanges[0]));
			Assert.Equal("Unchanged:2 Inserted:1 Unchanged:1", Segments(pair.RightInlineChanges[0]));

			// With differences in two separate places, the expected result marks the whole
			// 12-character line, newline included.
			pair = TextComparison.CompareText(options, "the cat sat\n", "the bat sit\n").FirstBufferPair;
			Assert.Equal("Removed:12", Segments(pair.LeftInlineChanges[0]));
			Assert.Equal("Inserted:12", Segments(pair.RightInlineChanges[0]));
		}

		[Fact]
		public void DetailedChangesWithinLinesMarkEachDifferingRun()
		{
			var options = new ComparisonOptions { CompareWithinLines = InlineChangeType.Detailed };

			var pair = TextComparison.CompareText(options, "the cat sat\n", "the bat sit\n").FirstBufferPair;

			// Detailed mode marks each differing run on its own: c/b and then a/i.
			Assert.Equal("Unchanged:4 Changed:1 Unchanged:4 Changed:1 Unchanged:1 Unchanged:1", Segments(pair.InlineChanges[0][0]));
			Assert.Equal(0, pair.InlineChanges[1][0].RelatedLine);
		}

		[Fact]
		public void ChangesWithinLinesCoverTheCharactersThatWhitespaceOptionsSkip()
		{
			var options = new ComparisonOptions { CompareWithinLines = InlineChangeType.Simple, CompareWhiteSpace = WhiteSpaceOptions.IgnoreAll };

			var pair = TextComparison.CompareText(options, "  the  cat \n", "the bat\n").FirstBufferPair;

			// The segments cover every character of the left line, including the spaces that
			// IgnoreAll skips: 2+3+2+1+2+1+1 = 12.
			Assert.Equal("Unchanged:2 Unchanged:3 Unchanged:2 Changed:1 Unchanged:2 Unchanged:1 Unchanged:1", Segments(pair.LeftInlineChanges[0]));
			Assert.Equal(12, pair.LeftInlineChanges[0].Sum(c => c.Length));
		}

		[Fact]
		public void ReformatXmlSplitsTagsOntoLinesAndReportsAMalformedSide()
		{
			var options = new ComparisonOptions { ReformatXml = true };

			// The first text holds all its tags on one line; reformatting both sides gives seven
			// lines each, and only the attribute line differs.
			var results = TextComparison.CompareText(options, "<a><b x=\"1\">t</b></a>\n", "<a>\n<b x=\"2\">t</b></a>\n");
			Assert.Equal("", results.ReformattingErrors);
			Assert.Equal(7, results.Lines(0).Length);
			Assert.Equal("Unchanged 0+2 0+2, Changed 2+1 2+1, Unchanged 3+4 3+4", results.FirstBufferPair.Associations.ToString());

			// The unquoted attribute value is on the second text, which the error message calls
			// "File 1", so this message numbers files from zero.
			results = TextComparison.CompareText(options, "<a>ok</a>\n", "<a><b x=1>t</b></a>\n");
			Assert.StartsWith("File 1: Attribute value missing at ", results.ReformattingErrors);
			Assert.DoesNotContain("File 0", results.ReformattingErrors);
		}

		[Fact]
		public void ProgressIsReportedForEachStageUpToOneHundred()
		{
			var options = new ComparisonOptions();
			var events = new List<ProgressChangedEventArgs>();
			// The handler records every event in the order it arrives.
			options.ProgressChanged += (sender, e) => events.Add(e);

			TextComparison.CompareText(options, "a\nb\nc\n", "a\nx\nc\n");

			Assert.Equal("extract_lines_from_text_buffers", events[0].Operation);
			Assert.Contains(events, e => e.Operation == "calculate_first_pair_changes");
			// The second-pair stage is reported even though this is a two-way comparison.
			Assert.Contains(events, e => e.Operation == "calculate_second_pair_changes");
			Assert.Equal(100, events.Last().PercentComplete);
			// Each event's percentage must be no lower than the one before it.
			Assert.True(events.Zip(events.Skip(1)).All(p => p.First.PercentComplete <= p.Second.PercentComplete));
		}

		[Fact]
		public void ASmallSearchSizeStillPairsOnlyEqualLines()
		{
			// A fixed seed keeps the texts the same on every run.
			var random = new Random(7);
			// 300 lines of values from 0 to 19 repeat often, so there are many possible matches.
			var first = string.Concat(Enumerable.Range(0, 300).Select(i => random.Next(20) + "\n"));
			var second = string.Concat(Enumerable.Range(0, 300).Select(i => random.Next(20) + "\n"));

			// With the search limited to 2, the checks below require the blocks to cover both
			// texts without gaps and every unchanged block to pair equal lines.
			var results = TextComparison.CompareText(new ComparisonOptions { SearchSize = 2 }, first, second);

			var lines = new[] { first.Split('\n'), second.Split('\n') };
			int matched = 0;
			int[] end = { 0, 0 };
			foreach (var a in results.FirstBufferPair.Associations) {
				// Each block must begin exactly where the previous one ended, on both sides.
				Assert.Equal(end, new[] { a.LeftBegin, a.RightBegin });
				end = new[] { a.LeftEnd, a.RightEnd };
				if (a.State == ChangeState.Unchanged) {
					matched += a.LeftCount;
					// Splitting on '\n' leaves a trailing empty element, but Skip/Take stay within
					// the 300 real lines.
					Assert.Equal(lines[0].Skip(a.LeftBegin).Take(a.LeftCount), lines[1].Skip(a.RightBegin).Take(a.RightCount));
				}
			}
			Assert.Equal(new[] { 300, 300 }, end);
			Assert.True(matched > 0);
		}
	}
}
