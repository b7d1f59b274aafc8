/*
 * Holds the comparison options and progress event, small value types for positions, line states
 * and spans, and a postprocessor that reshapes diff results. Postprocessor works on two line
 * sequences held in a FileSequence. For each side in turn it walks alternating runs of unchanged
 * and changed lines, with Item1 as the index on the current side and Item2 as the paired index on
 * the other side. Each changed block is slid up and down over lines with equal IDs, merging with
 * neighbouring blocks, and then rolled back to a recorded match point. Every state change is
 * written straight into the FileSequence.
 */
using System;

namespace Ixmetia.Merge.Foundation
{
	public class ProgressChangedEventArgs : EventArgs
	{
		string m_operation;
		int m_percentComplete;

		internal ProgressChangedEventArgs(string operation, int percentComplete)
		{
			this.m_operation = operation;
			this.m_percentComplete = percentComplete;
		}
	
		public string Operation
		{
			get
			{
				return this.m_operation;
			}
		}

		public int PercentComplete
		{
			get
			{
				return this.m_percentComplete;
			}
		}
	}

	public class CommonOptions
	{
		/// <summary>
		/// The setter accepts any int without range checks.
		/// </summary>
		int m_searchSize = 1000;

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

		internal void OnProgressChanged(ProgressChangedEventArgs e)
		{
			if (ProgressChanged != null)
				ProgressChanged(this, e);
		}

		public int SearchSize {
			get { return this.m_searchSize; }
			set { this.m_searchSize = value; }
		}
	}

	public class ComparisonOptions : CommonOptions
	{
		/// <summary>
		/// Only ShowLineNumbers (true), CollapsedContext (5) and DiffReportContextLines (3) start
		/// from non-default values; the other fields start as false or the enum's zero value.
		/// </summary>
		bool m_showLineNumbers = true;
		bool m_showLineEndings;
		bool m_compareLineEndings;
		InlineChangeType m_inlineChanges;
		bool m_collapseUnchangedBlocks;
		int m_collapseContext = 5;
		bool m_reformatXml;
		WhiteSpaceOptions m_compareWhiteSpace;
		int m_diffReportContextLines = 3;

		public bool CollapseUnchangedBlocks {
			get { return this.m_collapseUnchangedBlocks; }
			set { this.m_collapseUnchangedBlocks = value; }
		}

		/// <summary>
		/// CollapsedContext is backed by m_collapseContext, and CompareWithinLines is backed by
		/// m_inlineChanges.
		/// </summary>
		public int CollapsedContext {
			get { return this.m_collapseContext; }
			set { this.m_collapseContext = value; }
		}

		public bool ShowLineNumbers {
			get { return this.m_showLineNumbers; }
			set { this.m_showLineNumbers = value; }
		}

		public bool ShowLineEndings {
			get { return this.m_showLineEndings; }
			set { this.m_showLineEndings = value; }
		}

		public bool CompareLineEndings {
			get { return this.m_compareLineEndings; }
			set { this.m_compareLineEndings = value; }
		}

		public InlineChangeType CompareWithinLines {
			get { return this.m_inlineChanges; }
			set { this.m_inlineChanges = value; }
		}

		public bool ReformatXml {
			get { return this.m_reformatXml; }
			set { this.m_reformatXml = value; }
		}

		public WhiteSpaceOptions CompareWhiteSpace {
			get { return this.m_compareWhiteSpace; }
			set { this.m_compareWhiteSpace = value; }
		}

		public int DiffReportContextLines {
			get { return this.m_diffReportContextLines; }
			set { this.m_diffReportContextLines = value; }
		}
	}

	/// <summary>
	/// Because this is a struct, callers get a copy unless it is passed by ref, so fixInserts's
	/// changes to its by-value changePosition stay local to that method.
	/// </summary>
	struct PPosition
	{
		int m_item1;
		int m_item2;

		public PPosition(int item1, int item2)
		{
			m_item1 = item1;
			m_item2 = item2;
		}

		public PPosition(PPosition other)
		{
			m_item1 = other.m_item1;
			m_item2 = other.m_item2;
		}

		public int Item1
		{
			set { m_item1 = value; }
			get { return m_item1; }
		}

		public int Item2
		{
			set { m_item2 = value; }
			get { return m_item2; }
		}
	}

	public class LineStateCollection
	{
		ChangeState[] m_lineStates;

		internal LineStateCollection(ChangeState[] lineStates)
		{
			// Keeps the array reference, so later writes to that array show through the indexer;
			// an index outside 0..Length-1 throws IndexOutOfRangeException.
			this.m_lineStates = lineStates;
		}

		public ChangeState this[int index] {
			get { return this.m_lineStates[index]; }
		}

		public int Length {
			get { return this.m_lineStates.Length; }
		}
	}

	class Span
	{
		/// <summary>
		/// Begin and count hold three slots indexed 0..2, while state and association index hold
		/// two slots indexed 0..1; any other index throws.
		/// </summary>
		int[] m_begin = new int [3];
		int[] m_count = new int [3];
		ChangeState[] m_type = new ChangeState [2];
		int[] m_associationIndex = new int [2];

		public Span(int l0, int l1, int l2, int c0, int c1, int c2,
						 ChangeState s0, ChangeState s1, int associationIndex0, int associationIndex1)
		{
			m_begin[0] = l0;
			m_begin[1] = l1;
			m_begin[2] = l2;

			m_count[0] = c0;
			m_count[1] = c1;
			m_count[2] = c2;

			m_type[0] = s0;
			m_type[1] = s1;

			m_associationIndex[0] = associationIndex0;
			m_associationIndex[1] = associationIndex1;
		}

		public int Line(int file)
		{
			return m_begin[file];
		}

		public int Count(int file)
		{
			return m_count[file];
		}

		public ChangeState State(int filePair)
		{
			return m_type[filePair];
		}

		public int MaxCount
		{
			// For example, counts of 2, 0 and 5 give 5.
			get { return Math.Max (m_count[0], Math.Max (m_count[1], m_count[2])); }
		}
	}

	class Postprocessor
	{
		/// <summary>
		/// The current starting position in both files
		/// </summary>
		int[] m_begin;

		/// <summary>
		/// The current ending position in both files
		/// </summary>
		int[] m_end;

		/// <summary>
		/// The file currently being worked with
		/// </summary>
		int m_side;
		
		/// <summary>
		/// The sequence of lines being worked with
		/// </summary>
		FileSequence m_fseq;

		/// <summary>
		/// Postprocessor for changes made by the Diff algorithm
		/// </summary>
		/// <param name="begin">starting position in both files</param>
		/// <param name="end">ending position in both files</param>
		/// <param name="sequence">sequence of lines</param>
		public Postprocessor(PPosition begin, PPosition end, FileSequence sequence)
		{
			// Stored as two-element arrays so that m_begin[m_side] selects the current side and
			// m_begin[1-m_side] selects the other side.
			m_begin = new int[]{begin.Item1, begin.Item2};
			m_end = new int[]{end.Item1, end.Item2};
			m_fseq = sequence;
			m_side = 0;
		}

		public void Process()
		{
			// Side 1 is processed after side 0 and sees the states that the first pass left
			// behind.
			m_side = 0;
			while (m_side < 2)
			{
				processSide();
				m_side++;
			}
		}

		/// <summary>
		/// Moves the block up one line at a time, without comparing line IDs, until its end reaches
		/// matchPosition.Item1. On each step the line above the block becomes Changed and the
		/// block's last line becomes Unchanged, and Item2 steps back to the previous unchanged
		/// other-side line or to the begin.
		/// </summary>
		private void fixInserts(PPosition matchPosition, PPosition changePosition, ref PPosition position)
		{
			while (position.Item1 > matchPosition.Item1)
			{
				--changePosition.Item1;
				--position.Item1;
				setState(changePosition.Item1, ChangeState.Changed);
				setState(position.Item1, ChangeState.Unchanged);
				while (true)
				{
					if (position.Item2 == m_begin[1-m_side])
						break;
					--position.Item2;
					if (otherState(position.Item2) == ChangeState.Unchanged)
						break;
				}
			}
		}

		private void mergeAdjacentChanges(ref PPosition position, ref PPosition changePosition, ref PPosition matchPosition)
		{
			// Reset on every call, so the value the caller passes in is never used.
			matchPosition = new PPosition(m_begin[m_side], m_begin[1 - m_side]);
			while (true)
			{
				int lengthBeforeSliding = position.Item1 - changePosition.Item1;
				position = slideUp(position, ref changePosition);
				if (position.Item2 != m_begin[1 - m_side] && otherState(position.Item2 - 1) != ChangeState.Unchanged)
				{
					// can jump over a match as all in changed area
					matchPosition = position;
				}
				else
				{
					// Can't slide over because matching text.  Limiting match position
					// to not slide too far.
					matchPosition = new PPosition(m_end[m_side], m_end[1 - m_side]);
				}
				position = slideDown(position, ref changePosition, ref matchPosition);

				// The loop repeats only while sliding made the block strictly longer by absorbing
				// a neighbouring block, so it ends once no merge happens.
				if (lengthBeforeSliding >= position.Item1 - changePosition.Item1)
					break;
			}
		}

		private void processSide()
		{
			// Each pass of the loop handles one changed block: it finds the block's start, finds
			// its end, slides and merges it, rolls it back, and then continues from the block's
			// end.
			PPosition matchPosition = new PPosition(m_begin[m_side], m_begin[1-m_side]);
			
			while (true)
			{
				skipUnchanged(ref matchPosition);
				if (matchPosition.Item1 == m_end[m_side])
					break;

				PPosition position = new PPosition(matchPosition);
				skipChanged(ref position);
				
				PPosition changePosition = new PPosition(matchPosition);
				PPosition mp = new PPosition(m_begin[m_side], m_begin[1 - m_side]);
				mergeAdjacentChanges(ref position, ref changePosition, ref mp);

				// After processing neighboring blocks, we may be at a point where
				// we can roll it back to align with other matching text.
				fixInserts(mp, changePosition, ref position);

				matchPosition = position;
			}
		}

		private void setState(int nLine, ChangeState nState)
		{
			m_fseq.SetState(m_side, nLine, nState);
		}

		private void skipChanged(ref PPosition position)
		{
			while (position.Item1 < m_end[m_side])
			{
				if (state(position.Item1) == ChangeState.Unchanged)
					break;
				++position.Item1;
			}
			while (position.Item2 < m_end[1-m_side])
			{
				if (otherState(position.Item2) == ChangeState.Unchanged)
					break;
				++position.Item2;
			}
		}

		/// <summary>
		/// Advances over unchanged lines on the current side. Each unchanged line here consumes any
		/// changed lines on the other side plus one unchanged partner line there.
		/// </summary>
		private void skipUnchanged(ref PPosition position)
		{
			while (position.Item1 < m_end[m_side])
			{
				if (state(position.Item1) != ChangeState.Unchanged)
					break;

				while (position.Item2 < m_end[1 - m_side])
				{
					// The post-increment moves past the partner line before the loop exits.
					if (otherState(position.Item2++) == ChangeState.Unchanged)
						break;
				}

				++position.Item1;
			}
		}

		/// <summary>
		/// Reads IDs from the current side only; lines with equal IDs are treated as identical when
		/// sliding.
		/// </summary>
		private int getLineID(int index)
		{
			return m_fseq.ID(m_side, index);
		}

		/// <summary>
		/// Shifts the block down while its first line has the same ID as the line just after it.
		/// The first line becomes Unchanged and the following line becomes Changed, and any changed
		/// lines that follow are absorbed into the block.
		/// </summary>
		private PPosition slideDown(PPosition position, ref PPosition changePosition, ref PPosition matchPosition)
		{
			while (position.Item1 < m_end[m_side] && getLineID(changePosition.Item1) == getLineID(position.Item1))
			{	
				setState(changePosition.Item1++, ChangeState.Unchanged);
				setState(position.Item1++, ChangeState.Changed);
				
				while (position.Item1 < m_end[m_side] && state(position.Item1) != ChangeState.Unchanged)
					++position.Item1;

				// The limit of end minus one keeps the pre-increment inside the other side's
				// range. If a changed other-side line is found, matchPosition is recorded there
				// and Item2 skips on to the next unchanged line.
				if (position.Item2 < m_end[1 - m_side] - 1)
				{
					if (otherState(++position.Item2) != ChangeState.Unchanged)
					{
						matchPosition = position;
						while (position.Item2 < m_end[1 - m_side] - 1)
						{
							if (otherState(++position.Item2) == ChangeState.Unchanged)
								break;
						}
					}
				}
			}
			return position;
		}

		private PPosition slideUp(PPosition position, ref PPosition changePosition)
		{
			while (changePosition.Item1 != m_begin[m_side] && getLineID(changePosition.Item1-1) == getLineID(position.Item1-1)) // Line IDs
			{
				--changePosition.Item1;
				--position.Item1;
				setState(changePosition.Item1, ChangeState.Changed);
				setState(position.Item1, ChangeState.Unchanged);
				// Extends the block start over any changed lines directly above it, merging it
				// with that block.
				while (changePosition.Item1 != m_begin[m_side] && state(changePosition.Item1 - 1) != ChangeState.Unchanged)
					--changePosition.Item1;
				while (position.Item2 != m_begin[1 - m_side])
				{
					--position.Item2;
					if (otherState(position.Item2) == ChangeState.Unchanged)
						break;
				}
			}
			return position;
		}

		private ChangeState otherState(int nLine)
		{
			return m_fseq.GetState(1 - m_side, nLine);
		}

		private ChangeState state(int nLine)
		{
			return m_fseq.GetState(m_side, nLine);
		}
	}
}
