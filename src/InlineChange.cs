namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// One run of characters within a line, in one state.
	/// </summary>
	public class InlineChange
	{
		#region Fields
		private int m_length;
		private ChangeState m_state;
		#endregion

		#region Constructors

		#region Constructor: InlineChange(int, ChangeState)
		internal InlineChange(int length, ChangeState state)
		{
			m_length = length;
			m_state = state;
		}
		#endregion

		#endregion

		#region Properties
		public int Length {
			get { return m_length; }
		}

		public ChangeState State {
			get { return m_state; }
		}
		#endregion
	}
}
