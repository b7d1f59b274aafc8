namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// One run of lines (or characters) between the left side (0) and the right side (1) of a
	/// pair. End is Begin + Count on each side.
	/// </summary>
	public class Association
	{
		#region Fields
		private int[] m_begin;				// [side] first line of the run.
		private int[] m_count;				// [side] number of lines in the run.
		private ChangeState m_state;
		#endregion

		#region Constructors

		#region Constructor: Association(int, int, int, int, ChangeState)
		internal Association(int leftBegin, int leftCount, int rightBegin, int rightCount, ChangeState state)
		{
			m_begin = new int[] { leftBegin, rightBegin };
			m_count = new int[] { leftCount, rightCount };
			m_state = state;
		}
		#endregion

		#endregion

		#region Properties
		public int LeftBegin {
			get { return m_begin[0]; }
		}

		public int LeftCount {
			get { return m_count[0]; }
		}

		public int LeftEnd {
			get { return End(0); }
		}

		public int RightBegin {
			get { return m_begin[1]; }
		}

		public int RightCount {
			get { return m_count[1]; }
		}

		public int RightEnd {
			get { return End(1); }
		}

		public ChangeState State {
			get { return m_state; }
		}
		#endregion

		#region Methods
		public int Begin(int side)
		{
			return m_begin[side];
		}

		public int Count(int side)
		{
			return m_count[side];
		}

		public int End(int side)
		{
			return m_begin[side] + m_count[side];
		}

		/// <summary>
		/// The same run with its two sides exchanged, so Removed becomes Inserted and Inserted
		/// becomes Removed.
		/// </summary>
		internal Association Swapped()
		{
			return new Association(m_begin[1], m_count[1], m_begin[0], m_count[0], BufferPair.SwappedState(m_state));
		}
		#endregion
	}
}
