/*
 * Puts the arrays read and written by the line-matching search behind IIDSequence. Sequence
 * compares mapped IDs from two sides, stores states in per-side arrays, and exposes two pyramid
 * arrays addressed relative to a centre index, so negative offsets are valid. Subsequence sends
 * state writes from compacted indices to real line indices. InnerSequence swaps ID equality for a
 * line-similarity test and records inline segments. FileSequence gives direct [side][line] access
 * to states and IDs.
 */
using System;
using System.Linq;
using System.Text;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// Keeps the caller's array references, so SetState writes straight into the state array it was
	/// given.
	/// </summary>
	internal class FileSequence
	{
		#region Fields
		private ChangeState[][] m_states;
		private int[][] m_ids;
		#endregion

		#region Constructors

		#region Constructor: FileSequence(ChangeState[][], Integer[][])
		/// <summary>
		/// Constructor.
		/// </summary>
		public FileSequence(ChangeState[][] lineStates, int[][] ids)
		{
			m_states = lineStates;
			m_ids = ids;
		}
		#endregion

		#endregion

		#region Convenience Methods
		public ChangeState GetState(int side, int line)
		{
			return m_states[side][line];
		}

		public void SetState(int side, int line, ChangeState state)
		{
			m_states[side][line] = state;
		}

		public int ID(int side, int line)
		{
			return m_ids[side][line];
		}
		#endregion
	}

	internal class Sequence : IIDSequence
	{
		#region Fields
		protected ComparisonOptions m_options;
		private int[][] m_subsequence;				// [side][subsequence] = mapped
		protected ChangeState[][] m_lineStates;		// [side][line] = same/diff/etc.
		private int[] m_ftbPyramid;					// forwards/to/backwards/yramid.
		private int[] m_btfPyramid;					// backwards/to/forwards/pyramid.
		/// <summary>
		/// Element that offset zero maps to in both pyramids; for example, with arrays of length 10
		/// and centre 4, offset -4 reads element 0 and offset 5 reads element 9.
		/// </summary>
		private int m_pyramidCentre;
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor.
		/// </summary>
		public Sequence(ComparisonOptions options, int[][] subsequence, ChangeState[][] lineStates, int[] ftbPyramid, int[] btfPyramid, int pyramidCentre)
		{
			m_options = options;
			m_subsequence = subsequence;
			m_lineStates = lineStates;
			m_ftbPyramid = ftbPyramid;
			m_btfPyramid = btfPyramid;
			m_pyramidCentre = pyramidCentre;
		}
		#endregion

		#region Properties

		public ComparisonOptions Options
		{
			get { return m_options; }
		}

		#endregion

		#region IIDSequence Implementation
		public int LeftID(int sequenceIndex)
		{
			return m_subsequence[0][sequenceIndex];
		}

		public int RightID(int sequenceIndex)
		{
			return m_subsequence[1][sequenceIndex];
		}

		/// <summary>
		/// Two positions match when their mapped IDs are equal; InnerSequence overrides this with a
		/// similarity test.
		/// </summary>
		public virtual bool IDsMatch(int firstSequenceIndex, int secondSequenceIndex)
		{
			return m_subsequence[0][firstSequenceIndex] == m_subsequence[1][secondSequenceIndex];
		}

		public virtual void SetState(int side, int sequenceIndex, ChangeState state)
		{
			m_lineStates[side][sequenceIndex] = state;
		}

		/// <summary>
		/// ftb/ – forward to backwards matrix access methods
		/// </summary>
		public int GetFOff(int offset)
		{
			return m_ftbPyramid[m_pyramidCentre + offset];
		}

		/// <summary>
		/// ftb/ – forward to backwards matrix access methods
		/// </summary>
		public void SetFOff(int offset, int value)
		{
			m_ftbPyramid[m_pyramidCentre + offset] = value;
		}

		/// <summary>
		/// btf/ – backwards to forward matrix access methods
		/// </summary>
		public int GetBOff(int offset)
		{
			return m_btfPyramid[m_pyramidCentre + offset];
		}

		/// <summary>
		/// btf/ – backwards to forward matrix access methods
		/// </summary>
		public void SetBOff(int offset, int value)
		{
			m_btfPyramid[m_pyramidCentre + offset] = value;
		}
		#endregion
	}

	/// <summary>
	/// The base receives null for its state array; this type records its results as inline change
	/// segments through SetSegments instead.
	/// </summary>
	internal class InnerSequence : Sequence
	{
		#region Fields
		private string[] m_buffers;
		private Line[][] m_lines;			// [side][line]
		private InlineChanges[][] m_lineSegments;
		#endregion

		#region Constructors

		#region Constructor: InnerSequence(ComparisonOptions, Integer[][], String[], Line[][], InlineChanges[][], Integer[], Integer[], Integer)
		/// <summary>
		/// Constructor.
		/// </summary>
		public InnerSequence(ComparisonOptions options, int[][] subsequence, string[] buffers, Line[][] lines, InlineChanges[][] lineSegments, int[] ftbPyramid, int[] btfPyramid, int pyramidCentre)
			: base(options, subsequence, null, ftbPyramid, btfPyramid, pyramidCentre)
		{
			m_buffers = buffers;
			m_lines = lines;
			m_lineSegments = lineSegments;
		}
		#endregion

		#endregion

		#region ISequence Overrides
		/// <summary>
		/// Passing false for setSegments makes this a pure similarity check that records no
		/// segments.
		/// </summary>
		public override bool IDsMatch(int firstSequenceIndex, int secondSequenceIndex)
		{
			return TextComparison.ProcessIfSimilar(this, firstSequenceIndex, secondSequenceIndex, false);
		}
		#endregion

		#region Helper Methods
		public void SetSegments(int side, int sequenceIndex, InlineChanges segments)
		{
			m_lineSegments[side][sequenceIndex] = segments;
		}
		#endregion

		/// <summary>
		/// Raw character count including end-of-line characters, unaffected by comparison options.
		/// </summary>
		public int FullLength(int side, int sequenceIndex)
		{
			var line = m_lines[side][sequenceIndex];
			return line.OffsetOfEndInBuffer - line.OffsetInBuffer;
		}

		/// <summary>
		/// Builds the line as the comparison sees it: content characters come from the
		/// option-driven position walk and EffectiveChar, then the raw end-of-line characters are
		/// appended unchanged. indexMap gives each output character's raw offset from the line
		/// start; prunedLineLength is the length before the end-of-line part and fullLineLength the
		/// length after it. For example, if the walk skipped the space in 'a b\n', the result would
		/// be 'ab\n' with map {0,2,3,0}, pruned 2 and full 3.
		/// </summary>
		public string FullContentUsingOptions(int side, int sequenceIndex, ref int fullLineLength,
			ref int prunedLineLength, ref int[] indexMap)
		{
			var line = m_lines[side][sequenceIndex];
			var s = new StringBuilder(line.LengthWithEndOfLineCharacters);

			// Sized to the raw length, so entries beyond the built text stay zero.
			indexMap = new int[line.LengthWithEndOfLineCharacters];
			int ilEntry = 0;
			int firstNonContent = line.OffsetOfEndOfLineCharactersInBuffer;
			var st = SequenceUtilities.InitialPosition(m_buffers[side], line.OffsetInBuffer, firstNonContent, m_options);
			while(st.position != st.end) {
				indexMap[ilEntry++] = st.position - line.OffsetInBuffer;
				s.Append(SequenceUtilities.EffectiveChar(m_buffers[side][st.position], m_options));
				SequenceUtilities.AdvancePosition(ref st, m_buffers[side], m_options);
			}
			prunedLineLength = s.Length;
			int start = line.OffsetOfEndOfLineCharactersInBuffer;
			while(start < line.OffsetOfEndInBuffer) {
				indexMap[ilEntry++] = start - line.OffsetInBuffer;
				s.Append(m_buffers[side][start++]);
			}
			fullLineLength = s.Length;
			return s.ToString();
		}
	}

	/// <summary>
	/// Works on a compacted list of lines. m_subsequenceLines maps each compacted index back to its
	/// real line, so the states the search sets land on the right entries of the full per-line
	/// arrays.
	/// </summary>
	internal class Subsequence : Sequence
	{
		#region Fields
		private int[][] m_subsequenceLines;	// [side][ssIndex] = realIndex
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor.
		/// </summary>
		public Subsequence(ComparisonOptions options, int[][] subsequence, int[][] subsequenceLines, ChangeState[][] lineStates, int[] ftbPyramid, int[] btfPyramid, int pyramidCentre)
			: base(options, subsequence, lineStates, ftbPyramid, btfPyramid, pyramidCentre)
		{
			m_subsequenceLines = subsequenceLines;
		}
		#endregion

		#region Sequence Overrides
		public override void SetState(int side, int sequenceIndex, ChangeState state)
		{
			int realIndex = m_subsequenceLines[side][sequenceIndex];
			m_lineStates[side][realIndex] = state;
		}
		#endregion
	}
}
