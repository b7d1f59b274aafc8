/*
 * Exercises the comparison report writers by comparing small texts, writing each report type to a
 * temporary file through Report and checking what comes back. Normal diffs are compared whole.
 * Unified and context diffs go through Body first, which drops the two header lines before the
 * hunks. XML reports are parsed and queried in the reporting namespace, and HTML is searched for
 * expected fragments. Lines builds runs of numbered lines so that unchanged stretches of a chosen
 * length fall where a test needs them.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Ixmetia.Merge.Foundation.Tests
{
	public class ReportTests
	{
		/// <summary>
		/// Every XML query below qualifies element names with this namespace, so they find nothing
		/// if the writer emits a different one.
		/// </summary>
		private static readonly XNamespace Mg = "http://www.ixmetia.com/2002/Merge/Reporting";

		/// <summary>
		/// Each call creates a fresh temporary subdirectory, so repeated reports within one test
		/// never overwrite each other; the file is written as UTF-8 without a byte order mark and
		/// read back whole.
		/// </summary>
		private static string Report(TextComparisonResults results, ReportType type)
		{
			var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report");
			results.Report(path, new UTF8Encoding(false), type);
			return File.ReadAllText(path);
		}

		/// <summary>
		/// Splitting on '\n' leaves an empty last element, so rejoining keeps the final newline:
		/// "h1\nh2\n@@\n" with two header lines gives "@@\n", and a report of only "h1\nh2\n" gives
		/// "".
		/// </summary>
		private static string Body(string report, int headerLines)
		{
			return string.Join("\n", report.Split('\n').Skip(headerLines));
		}

		/// <summary>
		/// The range is inclusive: Lines(2, 4) has to - from + 1 = 3 entries and gives
		/// "l2\nl3\nl4\n".
		/// </summary>
		private static string Lines(int from, int to)
		{
			return string.Concat(Enumerable.Range(from, to - from + 1).Select(i => "l" + i + "\n"));
		}

		[Fact]
		public void DiffReportsWriteNormalContextAndUnifiedDiffs()
		{
			// The second text changes b to B, drops d and appends f, giving one block of each
			// change kind.
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nb\nc\nd\ne\n", "a\nB\nc\ne\nf\n");

			Assert.Equal("2c2\n< b\n---\n> B\n4d3\n< d\n5a5\n> f\n", Report(results, ReportType.Diff));
			// With the default context all five lines fall in one hunk, with "!" for changed, "-"
			// for removed and "+" for inserted lines.
			Assert.Equal("***************\n*** 1,5 ****\n  a\n! b\n  c\n- d\n  e\n--- 1,5 ----\n  a\n! B\n  c\n  e\n+ f\n",
				Body(Report(results, ReportType.DiffWithContext), 2));
			Assert.Equal("@@ -1,5 +1,5 @@\n a\n-b\n+B\n c\n-d\n e\n+f\n", Body(Report(results, ReportType.DiffUnified), 2));
		}

		[Fact]
		public void UnifiedDiffSplitsHunksAtUnchangedRunsLongerThanTheContext()
		{
			// With one context line, the unchanged runs l2..l6 and l8..l12 are both longer than
			// the context, so the diff breaks into three hunks.
			var options = new ComparisonOptions { DiffReportContextLines = 1 };
			var results = TextComparison.CompareText(options, Lines(1, 12), "X\n" + Lines(2, 6) + Lines(8, 12) + "Y\n");

			// The last hunk is numbered 12 on the first side but 11 on the second, because l7 was
			// dropped.
			Assert.Equal("@@ -1,2 +1,2 @@\n-l1\n+X\n l2\n@@ -6,3 +6,2 @@\n l6\n-l7\n l8\n@@ -12,1 +11,2 @@\n l12\n+Y\n",
				Body(Report(results, ReportType.DiffUnified), 2));
		}

		[Fact]
		public void ContextDiffsSplitHunksOnlyAtRunsLongerThanTwiceTheContext()
		{
			var options = new ComparisonOptions();
			var near = TextComparison.CompareText(options, "alpha\nbeta\ngamma\ndelta\n\tindented line\nend\n", "alpha\nBETA\ngamma\ndelta\n\tindented line\nend\nnew tail\n");
			// In far, the two edits are separated by the seven unchanged lines l2..l8.
			var far = TextComparison.CompareText(options, Lines(1, 9), "X\n" + Lines(2, 8) + "Y\n");
			var same = TextComparison.CompareText(options, Lines(1, 7), Lines(1, 7));

			// Four unchanged lines do not split the hunk, so near stays one hunk.
			Assert.Equal("@@ -1,6 +1,7 @@\n alpha\n-beta\n+BETA\n gamma\n delta\n \tindented line\n end\n+new tail\n", Body(Report(near, ReportType.DiffUnified), 2));
			Assert.Equal("***************\n*** 1,6 ****\n  alpha\n! beta\n  gamma\n  delta\n  \tindented line\n  end\n--- 1,7 ----\n  alpha\n! BETA\n  gamma\n  delta\n  \tindented line\n  end\n+ new tail\n",
				Body(Report(near, ReportType.DiffWithContext), 2));
			// Seven lines split far into two hunks, each keeping three context lines (l2-l4 and
			// l6-l8); this shows a run is split only when it exceeds twice that context.
			Assert.Equal("@@ -1,4 +1,4 @@\n-l1\n+X\n l2\n l3\n l4\n@@ -6,4 +6,4 @@\n l6\n l7\n l8\n-l9\n+Y\n", Body(Report(far, ReportType.DiffUnified), 2));
			// Identical texts produce no hunks, so nothing follows the header.
			Assert.Equal("", Body(Report(same, ReportType.DiffUnified), 2));
			Assert.Equal("", Body(Report(same, ReportType.DiffWithContext), 2));
		}

		[Fact]
		public void ContextDiffsNumberAnEmptyRangeByTheLineBeforeIt()
		{
			// Zero context keeps the unified hunk down to the inserted line alone.
			var options = new ComparisonOptions { DiffReportContextLines = 0 };
			var inserted = TextComparison.CompareText(options, "a\nb\nc\nd\ne\nf\n", "a\nb\nc\nNEW\nd\ne\nf\n");
			var emptied = TextComparison.CompareText(new ComparisonOptions(), "x\ny\n", "");
			var filled = TextComparison.CompareText(new ComparisonOptions(), "", "x\ny\n");

			// The empty old range is numbered by the line before the insertion ("-3,0"), while the
			// new side starts at the inserted line itself ("+4,1").
			Assert.Equal("@@ -3,0 +4,1 @@\n+NEW\n", Body(Report(inserted, ReportType.DiffUnified), 2));
			Assert.Equal("3a4\n> NEW\n", Report(inserted, ReportType.Diff));
			// When every line is removed, the empty second side shows as "--- 0 ----" with no body
			// lines.
			Assert.Equal("***************\n*** 1,2 ****\n- x\n- y\n--- 0 ----\n", Body(Report(emptied, ReportType.DiffWithContext), 2));
			// An empty first text has no line before the insertion, so its range becomes "-0,0".
			Assert.Equal("@@ -0,0 +1,2 @@\n+x\n+y\n", Body(Report(filled, ReportType.DiffUnified), 2));
			Assert.Equal("***************\n*** 0 ****\n--- 1,2 ----\n+ x\n+ y\n", Body(Report(filled, ReportType.DiffWithContext), 2));
		}

		[Fact]
		public void XmlReportHoldsSummariesClassesAndRows()
		{
			// a and c stay unchanged, b becomes B and d is inserted, so removed is the only kind
			// with no block.
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nb\nc\n", "a\nB\nc\nd\n");

			var report = XDocument.Parse(Report(results, ReportType.Xml));

			var counts = report.Descendants(Mg + "changeSummary").Single().Elements(Mg + "changeCount");
			// Counts appear in the fixed order unchanged, removed, inserted, changed, each as a
			// block count and a line count.
			Assert.Equal(new[] { "unchanged:2:2", "removed:0:0", "inserted:1:1", "changed:1:1" }, counts.Select(c => c.Attribute("type").Value + ":" + c.Attribute("blocks").Value + ":" + c.Attribute("lines").Value));
			Assert.Equal(new[] { "U", "R", "I", "C" }, report.Descendants(Mg + "classes").First().Elements(Mg + "class").Select(c => c.Attribute("name").Value));
			// There is one row per aligned line: a, b/B, c and d.
			var rows = report.Descendants(Mg + "row").ToList();
			Assert.Equal(4, rows.Count);
			// The last ln element of the b/B row belongs to the second file; report file numbers
			// and line numbers start at 1.
			var changed = rows[1].Elements(Mg + "ln").Last();
			Assert.Equal(new[] { "2", "2", "C" }, new[] { "file", "number", "class" }.Select(a => changed.Attribute(a).Value));
			Assert.Equal("B", changed.Elements(Mg + "sg").First().Value);
			// The inserted row carries only the second file's line.
			Assert.Equal(new[] { "2" }, rows[3].Elements(Mg + "ln").Select(l => l.Attribute("file").Value));
		}

		[Fact]
		public void ThreeWayXmlReportBlendsTheCentreFileAndCountsConflicts()
		{
			// The outer texts change the centre line b in different ways, X and Y, which makes a
			// conflict.
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nX\nc\n", "a\nb\nc\n", "a\nY\nc\n");

			var report = XDocument.Parse(Report(results, ReportType.Xml));

			// The report holds summaries for files 1 and 2, files 2 and 3, and all three files
			// together.
			Assert.Equal(new[] { "1,2", "2,3", "1,2,3" }, report.Descendants(Mg + "changeSummary").Select(s => s.Attribute("files").Value));
			Assert.Equal("1", report.Descendants(Mg + "changeCount").Single(c => c.Attribute("type").Value == "conflicts").Attribute("count").Value);
			// The class list for the centre file is expected to hold sixteen entries, against the
			// four of the two-way report.
			Assert.Equal(16, report.Descendants(Mg + "classes").Single(c => c.Attribute("file").Value == "2").Elements().Count());
			var changed = report.Descendants(Mg + "row").ElementAt(1).Elements(Mg + "ln").ToList();
			// The centre line's class combines the changes from both sides ("CC"), while each
			// outer line keeps its own "C".
			Assert.Equal(new[] { "C", "CC", "C" }, changed.Select(l => l.Attribute("class").Value));
			Assert.Equal(new[] { "X", "b", "Y" }, changed.Select(l => l.Elements(Mg + "sg").First().Value));
		}

		[Fact]
		public void CollapsedXmlReportOmitsUnchangedLinesBeyondTheContext()
		{
			var options = new ComparisonOptions { CollapseUnchangedBlocks = true, CollapsedContext = 2 };
			// The only difference is one line between two runs of ten unchanged lines.
			var results = TextComparison.CompareText(options, Lines(1, 10) + "x\n" + Lines(11, 20), Lines(1, 10) + "y\n" + Lines(11, 20));

			var report = XDocument.Parse(Report(results, ReportType.Xml));

			// With two lines of context kept next to the change, 10 - 2 = 8 rows are omitted on
			// each side.
			Assert.Equal(new[] { "8", "8" }, report.Descendants(Mg + "omitted").Select(o => o.Attribute("rows").Value));
			// What remains is two context rows, the changed row and two more context rows.
			Assert.Equal(2 + 1 + 2, report.Descendants(Mg + "row").Count());
		}

		[Fact]
		public void HtmlReportShowsStyledLinesRulesAndSummary()
		{
			// The line content contains <, & and >, so the test also checks that the HTML escapes
			// them.
			var results = TextComparison.CompareText(new ComparisonOptions(), "a\nb <&>\nc\n", "a\nB <&>\nc\nd\n");

			var html = Report(results, ReportType.Html);

			// Span classes join the file number and the change class.
			Assert.Contains("<span class=\"f1-C\">b &lt;&amp;&gt;</span>", html);
			Assert.Contains("<span class=\"f2-C\">B &lt;&amp;&gt;</span>", html);
			Assert.Contains("<span class=\"f2-I\">d</span>", html);
			Assert.Contains(".f1-C { color: #000000; background-color: #DACDE6; font-family: Courier;", html);
			// The summary table row gives the kind, then the block count, then the line count.
			Assert.Contains("<td>inserted</td><td>1</td><td>1</td>", html);
			Assert.Contains("<td class=\"ln\">2 <span", html);
			// The output must not contain the U+240A character anywhere.
			Assert.DoesNotContain("\u240A", html);
		}
	}
}
