/*
 * Compares two or three text buffers line by line, and optionally within lines. Buffers are split
 * into lines, optionally reformatted as XML, and each distinct line content across the sides gets
 * one shared ID with a bitmask of the sides that hold it. Two pairs are then compared, first with
 * second and third with second. In each pair, lines unique to one side are marked changed, the
 * remaining lines are searched and post-processed, and the states are grouped into associations.
 * Changed associations can then be refined character by character. Progress is reported through
 * the options at each stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Ixmetia.Merge.Foundation
{
	/// <summary>
	/// Provides static methods that encapsulate the entire process of comparing two or three text files or buffers.
	/// </summary>
	public static class TextComparison
	{
		#region Public Methods
		public static TextComparisonResults CompareFiles(ComparisonOptions options, string firstPath,
			System.Text.Encoding firstEncoding, string secondPath, System.Text.Encoding secondEncoding)
		{
			return CompareFiles(options, firstPath, firstEncoding, secondPath, secondEncoding, "", System.Text.Encoding.UTF8);
		}

		public static TextComparisonResults CompareFiles(ComparisonOptions options, string firstPath,
			System.Text.Encoding firstEncoding, string secondPath, System.Text.Encoding secondEncoding,
			string thirdPath, System.Text.Encoding thirdEncoding)
		{
			// Each path is read with BOM detection enabled, so a byte-order mark overrides the
			// passed encoding, and the file is closed once read. An empty path gives an empty
			// buffer and the file is never opened.
			options.OnProgressChanged(new Foundation.ProgressChangedEventArgs("load_first_file", 0));
			var sideA = firstPath.Length != 0 ? System.IO.File.ReadAllText(firstPath, firstEncoding) : "";
			options.OnProgressChanged(new Foundation.ProgressChangedEventArgs("load_second_file", 0));
			var sideB = secondPath.Length != 0 ? System.IO.File.ReadAllText(secondPath, secondEncoding) : "";
			options.OnProgressChanged(new Foundation.ProgressChangedEventArgs("load_third_file", 0));
			var sideC = thirdPath.Length != 0 ? System.IO.File.ReadAllText(thirdPath, thirdEncoding) : "";
			var res = CompareText(options, sideA, sideB, sideC);
			res.SetFilePath(0, firstPath);
			res.SetFilePath(1, secondPath);
			res.SetFilePath(2, thirdPath);
			return res;
		}

		public static TextComparisonResults CompareText(
			ComparisonOptions options,
			string firstBuffer, string secondBuffer)
		{
			return CompareText(options, firstBuffer, secondBuffer, "");
		}

		public static TextComparisonResults CompareText(
			ComparisonOptions options,
			string firstBuffer, string secondBuffer, string thirdBuffer)
		{
			var buffers = new[] { firstBuffer, secondBuffer, thirdBuffer };
			options.OnProgressChanged(new Foundation.ProgressChangedEventArgs("extract_lines_from_text_buffers", 0));
			var lines = GenerateLines(buffers);
			string xmlErrors = "";
			// Each of the three sides is reformatted separately. ExEndOfInput ends a side
			// normally. Malformed XML adds one 'File n: message' line per failing side, with n
			// counted from 0, and finish is still called on the reader.
			if (options.ReformatXml) {
				options.OnProgressChanged(new Foundation.ProgressChangedEventArgs("reformat_xml", 0));
				for (int i = 0; i < 3; i++) {
					var reader = new CharacterReader(buffers, lines, i);
					var formatter = new XmlFormatter(reader);
					try {
						formatter.reformat();
					} catch(CharacterReader.ExEndOfInput) {
						// normal;
					} catch(XmlFormatter.ExMalformed ex) {
						if(xmlErrors.Length == 0) {
							xmlErrors = string.Format(System.Globalization.CultureInfo.CurrentCulture,
								"File {0}: {1}", i, ex.Message);
						} else {
							xmlErrors = string.Format(System.Globalization.CultureInfo.CurrentCulture,
								"{0}\nFile {1}: {2}", xmlErrors, i, ex.Message);
						}
					}
					reader.finish();
				}
			}
			options.OnProgressChanged(new Foundation.ProgressChangedEventArgs("inspect_extracted_lines", 0));
			// Item1 holds one occurrence byte per distinct ID; Item2 holds, for each side, the ID
			// of every line.
			var hashes = HashLines(options, buffers, lines);
			var idOccurrences = hashes.Item1;
			var ids = hashes.Item2;
			var pairs = CalculateLineStates(options, buffers, lines, idOccurrences, ids);
			return new TextComparisonResults(options, pairs, lines, buffers, xmlErrors);
		}
		#endregion

		#region Private Methods
		private static Line[][] GenerateLines(string[] buffers)
		{
			var lines = new Line[buffers.Length][];
			int side = 0;
			foreach (var buffer in buffers) {
				lines[side++] = GenerateLines(buffer);
			}
			return lines;
		}

		/// <summary>
		/// Records, for each line, its start, the end of its content and the end including its
		/// terminator. CR followed by LF counts as one two-character terminator, and any other
		/// character IsEol accepts counts as one. If IsEol accepts '\n', then 'a\nb' gives (0,1,2)
		/// and (2,3,3), and an empty buffer gives no lines.
		/// </summary>
		private static Line[] GenerateLines(string buffer)
		{
			var lines = new List<Line>();
			int start = 0;
			int end = 0;
			int len = buffer.Length;
			while (end != len) {
				while (end != len && !CharacterUtilities.IsEol(buffer[end])) {
					++end;
				}
				int eolBegin = end;
				if (end + 1 < len && buffer[end] == '\r' && buffer[end + 1] == '\n') {
					end += 2;
				} else if (end < len) {
					++end;
				}
				if (start != end) {
					lines.Add(new Line(start, eolBegin, end));
					start = end;
				}
			}
			return lines.ToArray();
		}

		/// <summary>
		/// Lines are hashed into 8192 buckets, and each stored representative in a bucket is tested
		/// with SameLineContent. A match reuses that ID; a miss takes the next ID. IDs run densely
		/// from 0, so arrays sized to the total line count always have room. Each ID's byte keeps
		/// in bits 0-2 the sides holding the content, and in bits 4-5 the side of its first
		/// occurrence, which picks the buffer for the representative.
		/// </summary>
		private static Tuple<byte[], int[][]> HashLines(ComparisonOptions options, string[] buffers, Line[][] lines)
		{
			var ids = new int[3][];
			int estimatedTotalLines = 0;
			for (int i = 0; i < 3; i++) {
				int length = lines[i].Length;
				estimatedTotalLines += length;
				ids[i] = new int[length];
			}
			int next = 0;
			var table = new Line[estimatedTotalLines];
			var idOccurrences = new byte[estimatedTotalLines];
			var sides = new List<int>[1 << 13];
			for (int side = 0; side < 3; side++) {
				var theLines = lines[side];
				int numLines = theLines.Length;
				for (int i = 0; i < numLines; i++) {
					var line = theLines[i];
					uint bucket = line.HashContent(options, buffers[side]);
					int index = (int)(bucket % (uint)sides.Length);
					var idxarray = sides[index];
					if (idxarray != null) {
						bool found = false;
						foreach (int ididx in idxarray) {
							var cand = table[ididx];
							int sideOfCandidate = idOccurrences[ididx] >> 4;
							if (SequenceUtilities.SameLineContent(options, line, buffers[side], cand, buffers[sideOfCandidate])) {
								ids[side][i] = ididx;
								// Only the side bit is added. For example, content first seen on
								// side 1 has byte 0x12, and a later match on side 0 makes it 0x13.
								idOccurrences[ididx] |= (byte)(1 << side);
								found = true;
								break;
							}
						}
						if (!found) {
							ids[side][i] = next;
							idxarray.Add(next);
							table[next] = line;
							idOccurrences[next++] = (byte)(1 << side | (side << 4));
						}
					} else {
						ids[side][i] = next;
						sides[index] = new List<int> { next };
						table[next] = line;
						idOccurrences[next++] = (byte)(1 << side | (side << 4));
					}
				}
			}
			return Tuple.Create(idOccurrences, ids);
		}

		/// <summary>
		/// Reverses the three side bits, swapping bit 0 with bit 2. The second pair puts the third
		/// side first, so after reversal bit 0 means third and bit 1 means second; for example, 1
		/// maps to 4 and 3 maps to 6.
		/// </summary>
		static byte[] m_reversedSideMasks = { 0, 4, 2, 6, 1, 5, 3, 7 };

		private static BufferPair[] CalculateLineStates(ComparisonOptions options, string[] buffers, Line[][] lines,
			byte[] idOccurrences, int[][] ids)
		{
			// The second side's lines count twice because both pairs compare against it.
			var ps = new Foundation.ProgressState(options, lines[0].Length + lines[1].Length * 2 + lines[2].Length);
			var pairs = new[] {
				CalculatePairLineStates(options,
					new[] { buffers[0], buffers[1] },
					new[] { lines[0], lines[1] },
					idOccurrences,
					new[] { ids[0], ids[1] },
					false, ps),
				CalculatePairLineStates(options,
					new[] { buffers[2], buffers[1] },
					new[] { lines[2], lines[1] },
					idOccurrences,
					new[] { ids[2], ids[1] },
					true, ps)
			};
			pairs[1].Swap();
			return pairs;
		}

		/// <summary>
		/// Lines whose content occurs on their own side but not the other are marked changed at
		/// once. Only the rest are copied into the compact ID and index arrays, so MarkLines
		/// searches just the lines that could match. The Subsequence writes states back to real
		/// line positions, and the Postprocessor then works over the full line ranges before the
		/// states are grouped into associations.
		/// </summary>
		private static BufferPair CalculatePairLineStates(ComparisonOptions options, string[] buffers, Line[][] lines,
			byte[] idOccurrences, int[][] ids, bool secondPair, ProgressState progressState)
		{
			progressState.Report(secondPair ? "calculate_second_pair_changes" : "calculate_first_pair_changes", true);
			var currLens = new[] { lines[0].Length, lines[1].Length };
			var stateTemplates = new[] { new ChangeState[currLens[0]], new ChangeState[currLens[1]] };
			var currData = new[] { new int[currLens[0]], new int[currLens[1]] };
			var currIndices = new[] { new int[currLens[0]], new int[currLens[1]] };
			var numCurr = new[] { 0, 0 };
			int numChanged = 0;
			for (int side = 0; side < 2; side++) {
				int altside = 1 - side;
				int numLines = lines[side].Length;
				for (int i = 0; i < numLines; i++) {
					int idx = ids[side][i];
					var occurrences = idOccurrences[idx];
					if (secondPair) {
						occurrences = m_reversedSideMasks[occurrences & 0x7];
					}
					// For example, mask 0b001 marks a side-0 line as changed, while 0b011 keeps it
					// for matching.
					if ((occurrences & 1 << side) != 0 && (occurrences & 1 << altside) == 0) {
						stateTemplates[side][i] = ChangeState.Changed;
						++numChanged;
					} else {
						currData[side][numCurr[side]] = idx;
						currIndices[side][numCurr[side]++] = i;
						stateTemplates[side][i] = ChangeState.Unchanged;
					}
				}
			}
			progressState.AddCount(numChanged);
			progressState.Report("set_line_states", true);
			// For counts n0=5 and n1=3 the arrays have length 11 and centre 4, allowing offsets
			// from -4 to 6. The same arrays serve the InnerSequence below, which searches line
			// ranges of these same files.
			var ftbPyramid = new int[currLens[0] + currLens[1] + 3];
			var btfPyramid = new int[currLens[0] + currLens[1] + 3];
			int pyramidCentre = currLens[1] + 1;
			var primarySubsequence = new Subsequence(options, currData, currIndices, stateTemplates, ftbPyramid, btfPyramid, pyramidCentre);
			SequenceUtilities.MarkLines(primarySubsequence, 0, numCurr[0], 0, numCurr[1], options.SearchSize, false, progressState);
			var postprocessSequence = new FileSequence(stateTemplates, ids);
			var postprocessor = new Postprocessor(new PPosition(0, 0), new PPosition(currLens[0], currLens[1]), postprocessSequence);
			postprocessor.Process();
			var assocs = SequenceUtilities.BuildAssociationsList(stateTemplates);
			var inlineChanges = new[] { new InlineChanges[currLens[0]], new InlineChanges[currLens[1]] };
			if(options.CompareWithinLines != InlineChangeType.None) {
				// Only analyse characters of associations that are already known to have changes.
				var innerSequence = new InnerSequence(options, ids, buffers, lines, inlineChanges, ftbPyramid, btfPyramid, pyramidCentre);
				foreach(var a in assocs) {
					if(a.State == ChangeState.Changed) {
						InnerMarkLines(innerSequence, a.LeftBegin, a.LeftEnd, a.RightBegin, a.RightEnd, false);
					}
				}
			}
			return new BufferPair(new AssociationCollection(assocs), stateTemplates, inlineChanges);
		}

		/// <summary>
		/// Maps segment lengths measured on the pruned text back onto raw line positions. Wherever
		/// indexMap jumps ahead of the position reached, the skipped raw characters become an
		/// unchanged segment, splitting the current one if needed. Zero-length segments keep their
		/// place, and raw characters left at the end become a final unchanged run up to
		/// indexMap.Length. For example, map {0,2,0} with one changed segment of 2 gives changed 1,
		/// unchanged 1, changed 1.
		/// </summary>
		private static InlineChanges ProcessSegments(InlineChanges changes, int[] indexMap)
		{
			var newSegments = new List<InlineChange>();
			int newIndex = 0;
			int oldIndex = 0;
			foreach (var seg in changes) {
				if (seg.Length == 0) {
					if (oldIndex < indexMap.Length) {
						int nextOldIndex = indexMap[oldIndex];
						if (newIndex < nextOldIndex) {
							newSegments.Add(new InlineChange(nextOldIndex - newIndex, ChangeState.Unchanged));
							newIndex = nextOldIndex;
						}
					}
					newSegments.Add(seg);
				} else {
					int pendingLength = 0;
					for (int i = 0; i < seg.Length; i++) {
						int nextOldIndex = indexMap[oldIndex + i];
						if (newIndex < nextOldIndex) {
							if (pendingLength != 0) {
								newSegments.Add(new InlineChange(pendingLength, seg.State));
								pendingLength = 0;
							}
							newSegments.Add(new InlineChange(nextOldIndex - newIndex, ChangeState.Unchanged));
							newIndex += nextOldIndex - newIndex;
						}
						++pendingLength;
						++newIndex;
					}
					if (pendingLength != 0) {
						newSegments.Add(new InlineChange(pendingLength, seg.State));
					}
				}
				oldIndex += seg.Length;
			}
			if (newIndex != indexMap.Length) {
				newSegments.Add(new InlineChange(indexMap.Length - newIndex, ChangeState.Unchanged));
			}

			return new InlineChanges(newSegments.ToArray(), changes.RelatedLine);
		}

		/// <summary>
		/// Lines are similar when a common prefix and suffix cover at least as many characters as
		/// the differing middles. End-of-line characters count only when CompareLineEndings is set.
		/// For example, 'abcd' and 'abxd' share a prefix of 2 and a suffix of 1, so estimated is 2
		/// and unchanged is 6, and the lines are similar.
		/// </summary>
		private static bool SimpleAnalysis(InnerSequence iseq, int l0, int l1, bool setSegments)
		{
			var skipEol = iseq.Options.CompareLineEndings;
			int fll0 = 0, fll1 = 0;
			int pll0 = 0, pll1 = 0;
			int[] imap0 = new int[] { };
			int[] imap1 = new int[] { };
			var s0 = iseq.FullContentUsingOptions(0, l0, ref fll0, ref pll0, ref imap0);
			var s1 = iseq.FullContentUsingOptions(1, l1, ref fll1, ref pll1, ref imap1);
			int ll0 = skipEol ? fll0 : pll0;
			int ll1 = skipEol ? fll1 : pll1;
			int forwardTotal = 0;
			while (forwardTotal < ll0 && forwardTotal < ll1) {
				if (s0[forwardTotal] != s1[forwardTotal]) {
					break;
				}
				++forwardTotal;
			}
			int backward0 = ll0;
			int backward1 = ll1;
			// Stopping at forwardTotal keeps the prefix and suffix from overlapping; 'aa' against
			// 'aaa' gives prefix 2 and no suffix.
			while (forwardTotal < backward0 && forwardTotal < backward1) {
				if (s0[backward0 - 1] != s1[backward1 - 1]) {
					break;
				}
				--backward0;
				--backward1;
			}
				int estimated = (backward0 - forwardTotal) + (backward1 - forwardTotal);
				int unchanged = (ll0 + ll1) - estimated;
				if (estimated > unchanged) {
					return false;
				}
				// Each side gets an optional unchanged prefix, one middle segment and an optional
				// unchanged suffix. The middle is Changed when both sides differ. It is Removed or
				// Inserted when only this side differs, and zero-length when only the other side
				// does, to mark where the other text sits.
				if (setSegments) {
					var tlist = new List<InlineChange>();
					if (forwardTotal != backward0) {
						if (forwardTotal != 0) {
							tlist.Add(new InlineChange(forwardTotal, ChangeState.Unchanged));
						}
						tlist.Add(new InlineChange(backward0 - forwardTotal, forwardTotal != backward1 ? ChangeState.Changed : ChangeState.Removed));
						if (backward0 != ll0) {
							tlist.Add(new InlineChange(ll0 - backward0, ChangeState.Unchanged));
						}
					} else if (forwardTotal != backward1) {
						if (forwardTotal != 0) {
							tlist.Add(new InlineChange(forwardTotal, ChangeState.Unchanged));
						}
						tlist.Add(new InlineChange(0, ChangeState.Removed));
						if (backward0 < ll0) {
							tlist.Add(new InlineChange(ll0 - backward0, ChangeState.Unchanged));
						}
					} else {
						tlist.Add(new InlineChange(ll0, ChangeState.Unchanged));
					}
					// End-of-line characters left out of the comparison are appended as unchanged,
					// so the segments cover the whole line before ProcessSegments maps them.
					if (!skipEol && backward0 < fll0 && fll0 != ll0) {
						tlist.Add(new InlineChange(fll0 - ll0, ChangeState.Unchanged));
					}
					iseq.SetSegments(0, l0, ProcessSegments(new InlineChanges(tlist.ToArray(), l1), imap0));

					var tlist2 = new List<InlineChange>();
					if (forwardTotal != backward1) {
						if (forwardTotal != 0) {
							tlist2.Add(new InlineChange(forwardTotal, ChangeState.Unchanged));
						}
						tlist2.Add(new InlineChange(backward1 - forwardTotal, forwardTotal != backward0 ? ChangeState.Changed : ChangeState.Inserted));
						if (backward1 < ll1) {
							tlist2.Add(new InlineChange(ll1 - backward1, ChangeState.Unchanged));
						}
					} else if (forwardTotal != backward0) {
						if (forwardTotal != 0) {
							tlist2.Add(new InlineChange(forwardTotal, ChangeState.Unchanged));
						}
						tlist2.Add(new InlineChange(0, ChangeState.Inserted));
						if (backward1 < ll1) {
							tlist2.Add(new InlineChange(ll1 - backward1, ChangeState.Unchanged));
						}
					} else {
						tlist2.Add(new InlineChange(ll1, ChangeState.Unchanged));
					}
					if (!skipEol && backward1 < fll1 && fll1 != ll1) {
						tlist2.Add(new InlineChange(fll1 - ll1, ChangeState.Unchanged));
					}
					iseq.SetSegments(1, l1, ProcessSegments(new InlineChanges(tlist2.ToArray(), l0), imap1));
				}
				return true;
		}

		/// <summary>
		/// Runs the sequence search over characters and sets unchanged characters against all
		/// others; the lines are similar when the unchanged count is at least the rest. For
		/// example, if the search pairs 'ab' in 'abc' and 'abd', the counts are 4 against 2. When
		/// the lines are not similar and segments are wanted, SimpleAnalysis decides and sets them.
		/// </summary>
		private static bool DetailedAnalysis(InnerSequence iseq, int l0, int l1, bool setSegments)
		{
			var skipEol = iseq.Options.CompareLineEndings;
			int fll0 = 0, fll1 = 0;
			int pll0 = 0, pll1 = 0;
			int[] imap0 = new int[] { };
			int[] imap1 = new int[] { };
			var s0 = iseq.FullContentUsingOptions(0, l0, ref fll0, ref pll0, ref imap0);
			var s1 = iseq.FullContentUsingOptions(1, l1, ref fll1, ref pll1, ref imap1);
			int ll0 = skipEol ? fll0 : pll0;
			int ll1 = skipEol ? fll1 : pll1;

			var lineStates = new[] { new ChangeState[ll0], new ChangeState[ll1] };

			var ftbPyramid = new int[ll0 + ll1 + 3];
			var btfPyramid = new int[ll0 + ll1 + 3];
			int pyramidCentre = ll1 + 1;
			var primarySubsequence = new InlineSubsequence(s0, s1, lineStates, ftbPyramid, btfPyramid, pyramidCentre);

			SequenceUtilities.MarkLines(primarySubsequence, 0, ll0, 0, ll1, int.MaxValue, false, null);

			var assocs = SequenceUtilities.BuildAssociationsList(lineStates);
			int equivalent = 0;
			int different = 0;
			foreach (var a in assocs) {
				if (a.State == ChangeState.Unchanged) {
					equivalent += a.LeftCount + a.RightCount;
				} else {
					different += a.LeftCount + a.RightCount;
				}
			}

			bool result = equivalent >= different;
			if (result) {
				if (setSegments) {
					// One extra segment holds the end-of-line characters left out of the
					// comparison.
					int resultSize0 = assocs.Length + (fll0 != ll0 ? 1 : 0);
					int resultSize1 = assocs.Length + (fll1 != ll1 ? 1 : 0);
					var iseg0 = new InlineChange[resultSize0];
					var iseg1 = new InlineChange[resultSize1];

					int i = 0;
					foreach (var assoc in assocs) {
						iseg0[i] = new InlineChange(assoc.LeftCount, assoc.State);
						iseg1[i] = new InlineChange(assoc.RightCount, assoc.State);
						++i;
					}

					if (fll0 != ll0) {
						iseg0[i] = new InlineChange((fll0 - ll0), ChangeState.Unchanged);
					}
					if (fll1 != ll1) {
						iseg1[i] = new InlineChange((fll1 - ll1), ChangeState.Unchanged);
					}
					iseq.SetSegments(0, l0, ProcessSegments(new InlineChanges(iseg0, l1), imap0));
					iseq.SetSegments(1, l1, ProcessSegments(new InlineChanges(iseg1, l0), imap1));
				}
			} else if (setSegments) {
				result = SimpleAnalysis(iseq, l0, l1, setSegments);
			}

			return result;
		}

		internal static bool ProcessIfSimilar(InnerSequence iseq, int l0, int l1, bool setSegments)
		{
			if (iseq.Options.CompareWithinLines == InlineChangeType.Detailed) {
				return DetailedAnalysis(iseq, l0, l1, setSegments);
			} else {
				return SimpleAnalysis(iseq, l0, l1, setSegments);
			}
		}

		/// <summary>
		/// First trims the changed region from both ends in turn while the front or back lines are
		/// similar, which also records their segments. If both sides still have lines and the rest
		/// is not too large, it splits at FindCentrePoint's result and recurses on each half.
		/// Otherwise each remaining line is recorded as wholly removed or inserted.
		/// </summary>
		private static void InnerMarkLines(InnerSequence iseq, int l0, int u0, int l1, int u1, bool slow)
		{
			bool matchFront = true;
			bool matchBack = true;
			while (l0 < u0 && l1 < u1 && (matchFront || matchBack)) {
				if (ProcessIfSimilar(iseq, l0, l1, true)) {
					++l0;
					++l1;
				} else {
					matchFront = false;
				}
				// Bounds are checked again because the front step may have used up a side.
				if (l0 < u0 && l1 < u1) {
					if (ProcessIfSimilar(iseq, u0 - 1, u1 - 1, true)) {
						--u0;
						--u1;
					} else {
						matchBack = false;
					}
				}
			}
			int count0 = u0 - l0;
			int count1 = u1 - l1;
			// For example, 30 lines against 10 is too large, 30 against 20 is not, and 25 against
			// 25 is.
			bool tooLarge = (count0 > 24 && count0 > count1 * 2)
				|| (count1 > 24 && count1 > count0 * 2)
				|| (count0 > 24 && count1 > 24);
			if (l0 < u0 && l1 < u1 && !tooLarge) {
				var centre = SequenceUtilities.FindCentrePoint(iseq, l0, u0, l1, u1, int.MaxValue, slow);
				InnerMarkLines(iseq, l0, centre.Item1, l1, centre.Item2, centre.Item3);
				InnerMarkLines(iseq, centre.Item1, u0, centre.Item2, u1, centre.Item4);
				return;
			}
			for (; l0 < u0; l0++) {
				iseq.SetSegments(0, l0, new InlineChanges(new[] { new InlineChange(iseq.FullLength(0, l0), ChangeState.Removed) }, l1));
			}
			for (; l1 < u1; l1++) {
				iseq.SetSegments(1, l1, new InlineChanges(new[] { new InlineChange(iseq.FullLength(1, l1), ChangeState.Inserted) }, l0));
			}
		}

		/// <summary>
		/// Adapts two strings for the character-level search: each character's code is its ID, and
		/// states and pyramids work as in Sequence.
		/// </summary>
		internal class InlineSubsequence : IIDSequence
		{
			#region Fields
			private string m_content0;
			private string m_content1;
			private ChangeState[][] m_lineStates;
			private int[] m_ftbPyramid;
			private int[] m_btfPyramid;
			private int m_pyramidCentre;
			#endregion

			#region Constructors
			public InlineSubsequence(string content0, string content1, ChangeState[][] lineStates, int[] ftbPyramid, int[] btfPyramid, int pyramidCentre)
			{
				m_content0 = content0;
				m_content1 = content1;
				m_lineStates = lineStates;
				m_ftbPyramid = ftbPyramid;
				m_btfPyramid = btfPyramid;
				m_pyramidCentre = pyramidCentre;
			}
			#endregion

			#region Public Methods
			public int LeftID(int sequenceIndex)
			{
				return m_content0[sequenceIndex];
			}

			public int RightID(int sequenceIndex)
			{
				return m_content1[sequenceIndex];
			}

			public bool IDsMatch(int firstSequenceIndex, int secondSequenceIndex)
			{
				return m_content0[firstSequenceIndex] == m_content1[secondSequenceIndex];
			}

			public void SetState(int side, int sequenceIndex, ChangeState state)
			{
				m_lineStates[side][sequenceIndex] = state;
			}

			public int GetFOff(int offset)
			{
				return m_ftbPyramid[m_pyramidCentre + offset];
			}

			public void SetFOff(int offset, int value)
			{
				m_ftbPyramid[m_pyramidCentre + offset] = value;
			}

			public int GetBOff(int offset)
			{
				return m_btfPyramid[m_pyramidCentre + offset];
			}

			public void SetBOff(int offset, int value)
			{
				m_btfPyramid[m_pyramidCentre + offset] = value;
			}
			#endregion
		}
		#endregion
	}
}
