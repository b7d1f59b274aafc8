using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// The associations of a pair, in order along both sides.
	/// </summary>
	public class AssociationCollection : IEnumerable<Association>
	{
		#region Fields
		private Association[] m_associations;
		#endregion

		#region Constructors

		#region Constructor: AssociationCollection(Association[])
		internal AssociationCollection(Association[] associations)
		{
			m_associations = associations;
		}
		#endregion

		#endregion

		#region Properties
		public Association this[int index] {
			get { return m_associations[index]; }
		}

		public int Length {
			get { return m_associations.Length; }
		}

		/// <summary>
		/// The associations that are not Unchanged, in order.
		/// </summary>
		public Association[] WithoutUnchanged {
			get { return m_associations.Where(a => a.State != ChangeState.Unchanged).ToArray(); }
		}
		#endregion

		#region Methods
		public IEnumerator<Association> GetEnumerator()
		{
			return ((IEnumerable<Association>)m_associations).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Lists every association as its state and both ranges, begin+count, such as
		/// "Unchanged 0+2 0+2, Changed 2+1 2+1".
		/// </summary>
		public override string ToString()
		{
			return string.Join(", ", m_associations.Select(a =>
				string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}+{2} {3}+{4}",
					a.State, a.LeftBegin, a.LeftCount, a.RightBegin, a.RightCount)));
		}
		#endregion
	}
}
