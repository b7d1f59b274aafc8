using System.Linq;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// One compared pair: its associations, and the state and inline changes of every line,
	/// indexed [side][line] with the left side as 0 and the right side as 1.
	/// </summary>
	public class BufferPair
	{
		#region Fields
		private AssociationCollection m_associations;
		private ChangeState[][] m_lineStates;			// [side][line]
		private InlineChanges[][] m_inlineChanges;		// [side][line], null where a line has none.
		#endregion

		#region Constructors

		#region Constructor: BufferPair(AssociationCollection, ChangeState[][], InlineChanges[][])
		internal BufferPair(AssociationCollection associations, ChangeState[][] lineStates, InlineChanges[][] inlineChanges)
		{
			m_associations = associations;
			m_lineStates = lineStates;
			m_inlineChanges = inlineChanges;
		}
		#endregion

		#endregion

		#region Properties
		public AssociationCollection Associations {
			get { return m_associations; }
		}

		public InlineChanges[][] InlineChanges {
			get { return m_inlineChanges; }
		}

		public InlineChanges[] LeftInlineChanges {
			get { return m_inlineChanges[0]; }
		}

		public InlineChanges[] RightInlineChanges {
			get { return m_inlineChanges[1]; }
		}

		public ChangeSummary ChangeSummary {
			get { return new ChangeSummary(m_associations); }
		}
		#endregion

		#region Methods
		public LineStateCollection LineStates(int side)
		{
			return new LineStateCollection(m_lineStates[side]);
		}

		/// <summary>
		/// Exchanges the left and right sides of the associations, line states and inline changes.
		/// Removed becomes Inserted and Inserted becomes Removed, so that Removed stays on the left.
		/// </summary>
		internal void Swap()
		{
			m_associations = new AssociationCollection(m_associations.Select(a => a.Swapped()).ToArray());
			m_lineStates = new[] {
				m_lineStates[1].Select(SwappedState).ToArray(),
				m_lineStates[0].Select(SwappedState).ToArray()
			};
			m_inlineChanges = new[] {
				m_inlineChanges[1].Select(c => c == null ? null : c.Swapped()).ToArray(),
				m_inlineChanges[0].Select(c => c == null ? null : c.Swapped()).ToArray()
			};
		}

		internal static ChangeState SwappedState(ChangeState state)
		{
			switch (state) {
				case ChangeState.Removed:
					return ChangeState.Inserted;
				case ChangeState.Inserted:
					return ChangeState.Removed;
			}
			return state;
		}
		#endregion
	}
}
