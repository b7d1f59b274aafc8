using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// The runs that make up one line, in order, and the line on the other side of the pair
	/// that it was compared with (-1 when there is none).
	/// </summary>
	public class InlineChanges : IEnumerable<InlineChange>
	{
		#region Fields
		private InlineChange[] m_segments;
		private int m_relatedLine;
		#endregion

		#region Constructors

		#region Constructor: InlineChanges(InlineChange[], int)
		internal InlineChanges(InlineChange[] segments, int relatedLine)
		{
			m_segments = segments;
			m_relatedLine = relatedLine;
		}
		#endregion

		#endregion

		#region Properties
		public int RelatedLine {
			get { return m_relatedLine; }
		}
		#endregion

		#region Methods
		public IEnumerator<InlineChange> GetEnumerator()
		{
			return ((IEnumerable<InlineChange>)m_segments).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// The same runs as seen from the other side of the pair: Removed becomes Inserted and
		/// Inserted becomes Removed.
		/// </summary>
		internal InlineChanges Swapped()
		{
			return new InlineChanges(m_segments.Select(c => new InlineChange(c.Length, BufferPair.SwappedState(c.State))).ToArray(), m_relatedLine);
		}
		#endregion
	}
}
