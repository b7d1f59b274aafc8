namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// A line is stored as offsets into its buffer rather than as text. The order is begin &lt;=
	/// end &lt;= endWithEol.
	/// </summary>
	public class Line
	{
		#region Fields
		private int m_begin;				// the start of the line in the original buffer.
		private int m_end;					// the end --not including the eol-- of the line. may be equal to begin.
		private int m_endWithEol;			// the end, including the eol, of the line.
		private int m_indent;				// the line indent value (cached).
		#endregion

		#region Constructors

		#region Constructor: Line(int, int, int)
		internal Line(int begin, int end, int endWithEol)
		{
			m_begin = begin;
			m_end = end;
			m_endWithEol = endWithEol;
			m_indent = 0;
		}
		#endregion

		#endregion

		#region Properties
		/// <summary>
		/// Offset of the beginning of the line in the original text buffer.
		/// </summary>
		public int OffsetInBuffer {
			get { return m_begin; }
		}

		/// <summary>
		/// Offset of the end of the line in the original text buffer (ignoring linefeed).  Please note that this is equal to "begin" if the line has no content.
		/// </summary>
		public int OffsetOfEndOfLineCharactersInBuffer {
			get { return m_end; }
		}

		/// <summary>
		/// Offset of the beginning of the next line in the original text buffer.
		/// </summary>
		public int OffsetOfEndInBuffer {
			get { return m_endWithEol; }
		}

		/// <summary>
		/// Length of the line, in characters, including linefeed.
		/// </summary>
		public int LengthWithEndOfLineCharacters {
			get { return m_endWithEol - m_begin; }
		}

		/// <summary>
		/// Length of the line, in characters, excluding linefeed.
		/// </summary>
		public int LengthWithoutEndOfLineCharacters {
			get { return m_end - m_begin; }
		}

		/// <summary>
		/// Indent value for this line.
		/// </summary>
		internal int Indent {
			get { return m_indent; }
			set { m_indent = value; }
		}
		#endregion

		/// <summary>
		/// Polynomial hash, base 31 modulo 1000000007, over the option-filtered characters.
		/// End-of-line characters are included only when line endings are compared. Lines equal
		/// under the options hash equally; unequal lines may collide.
		/// </summary>
		internal uint HashContent(ComparisonOptions options, string buffer)
		{
			var end = options.CompareLineEndings ? m_endWithEol : m_end;
			var l = SequenceUtilities.InitialPosition(buffer, m_begin, end, options);
			uint value = 0;
			uint power = 1;
			uint modulus = 1000000007u;
			while (l.position != l.end) {
				char c = SequenceUtilities.EffectiveChar(buffer[l.position], options);

				// The products are taken in 64 bits, so they do not wrap before the modulo.
				value = (uint)((value + (ulong)c * power) % modulus);
				power = (uint)(((ulong)power * 31) % modulus);

				SequenceUtilities.AdvancePosition(ref l, buffer, options);
			}

			return value;
		}
	}
}
