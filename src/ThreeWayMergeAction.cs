namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// One step of a three-way merge into file 1, the centre: either a change taken from file 0
	/// or file 2, or a conflict between the two.
	/// </summary>
	public class ThreeWayMergeAction
	{
		#region Fields
		private MergeActionType m_type;
		private int m_side;							// the file the change comes from; -1 for a conflict.
		private int[] m_begin = new int[3];			// [file]
		private int[] m_count = new int[3];			// [file]
		#endregion

		#region Constructors

		#region Constructor: ThreeWayMergeAction(int, int, int, int, int, int)
		/// <summary>
		/// A conflict, with the line ranges [begin, end) of files 0, 1 and 2.
		/// </summary>
		internal ThreeWayMergeAction(int begin0, int end0, int centreBegin, int centreEnd, int begin2, int end2)
		{
			m_type = MergeActionType.MarkConflict;
			m_side = -1;
			m_begin = new int[] { begin0, centreBegin, begin2 };
			m_count = new int[] { end0 - begin0, centreEnd - centreBegin, end2 - begin2 };
		}
		#endregion

		#region Constructor: ThreeWayMergeAction(int, int, int, int, int)
		/// <summary>
		/// A change from file side (0 or 2): its lines [begin, begin + count) take the place of
		/// file 1's lines [centreBegin, centreBegin + centreCount).
		/// </summary>
		internal ThreeWayMergeAction(int side, int begin, int count, int centreBegin, int centreCount)
		{
			m_type = MergeActionType.MergeChange;
			m_side = side;
			m_begin[side] = begin;
			m_count[side] = count;
			m_begin[1] = centreBegin;
			m_count[1] = centreCount;
		}
		#endregion

		#endregion

		#region Properties
		public MergeActionType Type {
			get { return m_type; }
		}

		public int Side {
			get { return m_side; }
		}
		#endregion

		#region Methods
		public int Begin(int file)
		{
			return m_begin[file];
		}

		public int Count(int file)
		{
			return m_count[file];
		}
		#endregion
	}
}
