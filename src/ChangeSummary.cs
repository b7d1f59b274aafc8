using System;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// The number of blocks in each state, and their lines. A block counts the lines of its larger
	/// side.
	/// </summary>
	public class ChangeSummary
	{
		#region Fields
		private int[] m_blockCounts = new int[4];		// [state]
		private int[] m_lineCounts = new int[4];		// [state]
		#endregion

		#region Constructors

		#region Constructor: ChangeSummary()
		internal ChangeSummary()
		{
		}
		#endregion

		#region Constructor: ChangeSummary(AssociationCollection)
		internal ChangeSummary(AssociationCollection associations)
		{
			foreach (var a in associations) {
				AddBlock(a.State, Math.Max(a.LeftCount, a.RightCount));
			}
		}
		#endregion

		#endregion

		#region Methods
		public int GetBlockCount(ChangeState state)
		{
			return m_blockCounts[(int)state];
		}

		public int GetLineCount(ChangeState state)
		{
			return m_lineCounts[(int)state];
		}

		internal void AddBlock(ChangeState state, int lines)
		{
			m_blockCounts[(int)state]++;
			m_lineCounts[(int)state] += lines;
		}
		#endregion
	}
}
