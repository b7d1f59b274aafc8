using System;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// The change summary of a three-way merge: each merged change is one block, and conflicts are
	/// counted apart.
	/// </summary>
	public class ThreeWayChangeSummary : ChangeSummary
	{
		#region Fields
		private int m_conflictCount;
		#endregion

		#region Constructors

		#region Constructor: ThreeWayChangeSummary(ThreeWayMergeAction[])
		internal ThreeWayChangeSummary(ThreeWayMergeAction[] actions)
		{
			foreach (var action in actions) {
				if (action.Type == MergeActionType.MarkConflict) {
					m_conflictCount++;
					continue;
				}
				int count = action.Count(action.Side);
				int centreCount = action.Count(1);
				var state = centreCount == 0 ? ChangeState.Inserted : count == 0 ? ChangeState.Removed : ChangeState.Changed;
				AddBlock(state, Math.Max(count, centreCount));
			}
		}
		#endregion

		#endregion

		#region Properties
		public int ConflictCount {
			get { return m_conflictCount; }
		}
		#endregion
	}
}
