/*
 * Checks character-level comparison of two strings, through both the block list and the
 * per-character states of each side.
 */
using System.Linq;
using Xunit;

namespace Ixmetia.Merge.Foundation.Tests
{
	public class StringComparisonTests
	{
		[Fact]
		public void CompareStringsMarksEachCharacter()
		{
			var results = Ixmetia.Merge.Foundation.StringComparison.CompareStrings(new StringComparisonOptions(), "kitten", "sitting");

			// kitten to sitting: k/s changed, "itt" unchanged, e/i changed, n unchanged, and g
			// inserted at the end.
			Assert.Equal("Changed 0+1 0+1, Unchanged 1+3 1+3, Changed 4+1 4+1, Unchanged 5+1 5+1, Inserted 6+0 6+1", results.ToString());
			// Matched against the blocks above, these digits make 0 unchanged, 3 changed and 2
			// inserted.
			Assert.Equal("300030", string.Concat(results.FirstStates.Select(s => (int)s)));
			Assert.Equal("3000302", string.Concat(results.SecondStates.Select(s => (int)s)));
		}
	}
}
