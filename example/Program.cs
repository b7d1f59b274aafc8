/*
 * Compares two or three UTF-8 files with default options, prints the results, also prints the
 * conflict count for three files, then writes a report of the chosen type to the output path.
 * Returns 2 on bad usage, otherwise 0.
 */
using System;
using System.Text;
using Ixmetia.Merge.Foundation;

namespace Ixmetia.Merge.Foundation.Example
{
	/// <summary>
	/// Compares two or three files and writes a report of the given type:
	/// FIRST SECOND [THIRD] TYPE OUTPUT.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			ReportType type;
			// TYPE and OUTPUT are always the last two arguments, so indexing from the end fits
			// both counts. IsDefined rejects numeric strings such as "9", which TryParse accepts.
			if (args.Length < 4 || args.Length > 5 || !Enum.TryParse(args[args.Length - 2], out type) || !Enum.IsDefined(type)) {
				Console.Error.WriteLine("usage: FIRST SECOND [THIRD] TYPE OUTPUT  (TYPE: Diff, DiffWithContext, DiffUnified, Xml, Html)");
				return 2;
			}
			var options = new ComparisonOptions();
			var results = args.Length == 5
				? TextComparison.CompareFiles(options, args[0], Encoding.UTF8, args[1], Encoding.UTF8, args[2], Encoding.UTF8)
				: TextComparison.CompareFiles(options, args[0], Encoding.UTF8, args[1], Encoding.UTF8);
			Console.WriteLine(results);
			if (args.Length == 5) {
				Console.WriteLine("Conflicts: {0}", results.ThreeWayChangeSummary.ConflictCount);
			}
			results.Report(args[args.Length - 1], Encoding.UTF8, type);
			return 0;
		}
	}
}
