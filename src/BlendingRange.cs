/*
 * Holds two integer positions and a change state for each. The three-argument constructor gives
 * both states the same value, and Empty is true when the two positions are equal.
 */
namespace Ixmetia.Merge.Foundation
{
	internal class BlendingRange
	{
		#region Fields
		private int m_first;
		private int m_second;
		private ChangeState m_firstState;
		private ChangeState m_secondState;
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor.
		/// </summary>
		public BlendingRange(int first, int second, ChangeState firstState)
		{
			m_first = first;
			m_second = second;
			m_firstState = firstState;
			// With one state given, the second state starts as a copy of it. Only SecondState can
			// be changed later, because FirstState has no setter.
			m_secondState = firstState;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public BlendingRange(int first, int second, ChangeState firstState, ChangeState secondState)
		{
			m_first = first;
			m_second = second;
			m_firstState = firstState;
			m_secondState = secondState;
		}
		#endregion

		#region Properties
		public int First
		{
			get { return m_first; }
			set { m_first = value; }
		}

		public int Second
		{
			get { return m_second; }
			set { m_second = value; }
		}

		public bool Empty
		{
			get { return m_first == m_second; }
		}


		public ChangeState FirstState
		{
			get { return m_firstState; }
		}

		public ChangeState SecondState
		{
			get { return m_secondState; }
			set { m_secondState = value; }
		}
		#endregion
	}
}
