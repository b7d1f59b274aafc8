/*
 * Tests three-way comparison in which the second text is the centre and the first and third are
 * the two sides. Actions prints each merge action's type and side, then begin+count for files 0, 1
 * and 2. The tests check merged and conflicting edits, the three-way change summary and its
 * conflict count, and that the second buffer pair compares the centre with the third text.
 */
using System.Linq;
using Xunit;

namespace Ixmetia.Merge.Foundation.Tests
{
	public class ThreeWayTests
	{
		private static string Actions(TextComparisonResults results)
		{
			return string.Join(", ", results.ThreeWayMergeActions.Select(a =>
				string.Format("{0} {1}: {2}+{3} {4}+{5} {6}+{7}", a.Type, a.Side, a.Begin(0), a.Count(0), a.Begin(1), a.Count(1), a.Begin(2), a.Count(2))));
		}

		[Fact]
		public void AChangeFromOneSideIsMerged()
		{
			// The first side appends d and the third side changes a to x, so neither touches the
			// other's lines.
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nb\nc\nd\n", "a\nb\nc\n", "x\nb\nc\n");

			Assert.Equal("MergeChange 2: 0+0 0+1 0+1, MergeChange 0: 3+1 3+0 0+0", Actions(results));
			var summary = results.ThreeWayChangeSummary;
			Assert.Equal(0, summary.ConflictCount);
			Assert.Equal(new[] { 0, 0, 1, 1 }, new[] { ChangeState.Unchanged, ChangeState.Removed, ChangeState.Inserted, ChangeState.Changed }.Select(summary.GetBlockCount));
		}

		[Fact]
		public void TheSameEditOnBothSidesIsOneChangeUnlessItsLineEndingDiffers()
		{
			// Both sides make the same edit, b to B.
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nB\nc\n", "a\nb\nc\n", "a\nB\nc\n");

			// An identical edit is merged once, from side 0, with no conflict.
			Assert.Equal("MergeChange 0: 1+1 1+1 0+0", Actions(results));
			Assert.Equal(0, results.ThreeWayChangeSummary.ConflictCount);
			Assert.Equal(1, results.ThreeWayChangeSummary.GetLineCount(ChangeState.Changed));

			// The first side's B ends with "\r" instead of "\n", which makes the two edits differ,
			// and the result is a conflict with side -1.
			var otherEnding = TextComparison.CompareText(new ComparisonOptions(), "a\nB\rc\n", "a\nb\nc\n", "a\nB\nc\n");

			Assert.Equal("MarkConflict -1: 1+1 1+1 1+1", Actions(otherEnding));
			Assert.Equal(1, otherEnding.ThreeWayChangeSummary.ConflictCount);
		}

		[Fact]
		public void DifferentEditsOfTheSameLinesConflict()
		{
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nX\nc\nd\n", "a\nb\nc\nd\n", "a\nY\nZ\nc\n");

			// The conflict spans one line on each of the first two files and two lines (Y, Z) on
			// the third; the third side's removal of d is merged on its own.
			Assert.Equal("MarkConflict -1: 1+1 1+1 1+2, MergeChange 2: 0+0 3+1 4+0", Actions(results));
			Assert.Equal(1, results.ThreeWayChangeSummary.ConflictCount);
			Assert.Equal(1, results.ThreeWayChangeSummary.GetBlockCount(ChangeState.Removed));
			// The conflicting edit is not counted as a changed block; only the merged removal is
			// counted.
			Assert.Equal(0, results.ThreeWayChangeSummary.GetBlockCount(ChangeState.Changed));
		}

		[Fact]
		public void TheSecondPairReadsFromTheCentreFileToTheThirdFile()
		{
			var options = new ComparisonOptions { CompareWithinLines = InlineChangeType.Simple };

			// The first text is irrelevant here; the expected result compares the centre with the
			// third text directly.
			var second = TextComparison.CompareText(options, "o\n", "a\nb\nc\nef\n", "a\nc\nd\nefg\n").SecondBufferPair;
			var expected = TextComparison.CompareText(options, "a\nb\nc\nef\n", "a\nc\nd\nefg\n").FirstBufferPair;

			Assert.Equal("Unchanged 0+1 0+1, Removed 1+1 1+0, Unchanged 2+1 1+1, Changed 3+1 2+2", second.Associations.ToString());
			Assert.Equal(expected.Associations.ToString(), second.Associations.ToString());
			for (int side = 0; side < 2; side++) {
				var states = second.LineStates(side);
				// LineStates is compared by index on both sides, so the states must match line for
				// line.
				Assert.Equal(Enumerable.Range(0, expected.LineStates(side).Length).Select(i => expected.LineStates(side)[i]), Enumerable.Range(0, states.Length).Select(i => states[i]));
				Assert.Equal(expected.InlineChanges[side].Select(c => c == null ? null : TextComparisonTests.Segments(c)), second.InlineChanges[side].Select(c => c == null ? null : TextComparisonTests.Segments(c)));
			}
			// ef to efg under Simple mode: a prefix of 2, 1 inserted, then the newline.
			Assert.Equal("Unchanged:2 Inserted:1 Unchanged:1", TextComparisonTests.Segments(second.RightInlineChanges[3]));
			Assert.Equal(1, second.ChangeSummary.GetBlockCount(ChangeState.Removed));
		}
	}
}
