/*
 * Compares lines under whitespace and line-ending options and computes line differences between
 * two ID sequences. SameLineContent matches two lines by trimming each with InitialPosition and
 * stepping through it with AdvancePosition, both sharing an IteratorState. MarkLines marks
 * unmatched lines as Changed by splitting ranges at points found by FindCentrePoint, which keeps
 * its diagonal tables in the sequence itself. BuildAssociationsList then groups the per-line
 * states into runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixmetia.Merge.Foundation
{
    internal static class SequenceUtilities
    {
        /// <summary>
        /// Cursor over one line's span: position is the next character to compare and end is where
        /// comparing stops. beginNonWS and endNonWS bound the line's text and are fixed by
        /// InitialPosition; AdvancePosition moves only position.
        /// </summary>
        public struct IteratorState
        {
            public int position;

            public int beginNonWS;

            public int endNonWS;

            public int end;
        }

        /// <summary>
        /// Maps non-EOL whitespace to a space when runs count as one space, so a tab matches a
        /// space.
        /// </summary>
        public static char EffectiveChar(char c, ComparisonOptions options)
        {
            if ((options.CompareWhiteSpace & WhiteSpaceOptions.TreatWhitespaceRunsAsSingleSpace) != 0 && IsWS(c))
            {
                return ' ';
            }
            return c;
        }

        /// <summary>
        /// Null options compares exactly, line endings included; otherwise CompareLineEndings
        /// decides whether each span ends after or before its EOL characters. The two lines may lie
        /// in different buffers.
        /// </summary>
        public static bool SameLineContent(ComparisonOptions options, Line line, string lineBuffer, Line example, string exampleBuffer)
        {
            bool hasOptions = options != null;
            int offsetInBuffer = line.OffsetInBuffer;
            int offsetOfEndOfLineCharactersInBuffer = line.OffsetOfEndOfLineCharactersInBuffer;
            int offsetOfEndInBuffer = line.OffsetOfEndInBuffer;
            int lineEnd = hasOptions ? (options.CompareLineEndings ? offsetOfEndInBuffer : offsetOfEndOfLineCharactersInBuffer) : offsetOfEndInBuffer;
            int lineLength = lineEnd - offsetInBuffer;
            int exampleOffsetInBuffer = example.OffsetInBuffer;
            int exampleOffsetOfEndOfLineCharactersInBuffer = example.OffsetOfEndOfLineCharactersInBuffer;
            int exampleOffsetOfEndInBuffer = example.OffsetOfEndInBuffer;
            int exampleEnd = hasOptions ? (options.CompareLineEndings ? exampleOffsetOfEndInBuffer : exampleOffsetOfEndOfLineCharactersInBuffer) : exampleOffsetOfEndInBuffer;
            int exampleLength = exampleEnd - exampleOffsetInBuffer;
            if (options == null || options.CompareWhiteSpace == WhiteSpaceOptions.None)
            {
                if (lineLength != exampleLength)
                {
                    return false;
                }
                // The loop runs to lineEnd, so the EOL characters are compared one by one whenever
                // they count: a lone "\r" and a lone "\n" differ.
                while (offsetInBuffer != lineEnd)
                {
                    if (lineBuffer[offsetInBuffer++] != exampleBuffer[exampleOffsetInBuffer++])
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Both cursors follow the same rules, so each pass compares one effective
                // character from each line.
                IteratorState iteratorState = InitialPosition(lineBuffer, offsetInBuffer, lineEnd, options);
                IteratorState iteratorState2 = InitialPosition(exampleBuffer, exampleOffsetInBuffer, exampleEnd, options);

                while (iteratorState.position != iteratorState.end && iteratorState2.position != iteratorState2.end)
                {
                    if (EffectiveChar(lineBuffer[iteratorState.position], options) != EffectiveChar(exampleBuffer[iteratorState2.position], options))
                    {
                        return false;
                    }
                    AdvancePosition(ref iteratorState, lineBuffer, options);
                    AdvancePosition(ref iteratorState2, exampleBuffer, options);
                }
                if (iteratorState.position != iteratorState.end || iteratorState2.position != iteratorState2.end)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Example: buffer "  ab \n", start 0, end 6. The forward scan stops at 2, and the backward
        /// scan backs over the newline and the space to 4, so with IgnoreLeading and IgnoreTrailing
        /// the cursor covers "ab" (position 2, end 4).
        /// </summary>
        public static IteratorState InitialPosition(string buffer, int start, int end, ComparisonOptions options)
        {
            WhiteSpaceOptions compareWhiteSpace = options.CompareWhiteSpace;
            int firstNonWS = start;
            while (firstNonWS != end && IsWS(buffer[firstNonWS]))
            {
                firstNonWS++;
            }

            int lastNonWS = end;
            // Unlike the forward scan, this one also passes EOL characters, which sit at the tail
            // of a span that includes them.
            while (lastNonWS != start && (IsWS(buffer[lastNonWS - 1]) || CharacterUtilities.IsEol(buffer[lastNonWS - 1])))
            {
                lastNonWS--;
            }

            IteratorState result = default(IteratorState);
            result.position = start;
            result.end = end;
            result.beginNonWS = firstNonWS;
            // On an all-whitespace line such as "   \n" the forward scan stops at 3 but the
            // backward scan reaches 0; the maximum keeps endNonWS from preceding beginNonWS.
            result.endNonWS = Math.Max(firstNonWS, lastNonWS);
            if ((compareWhiteSpace & WhiteSpaceOptions.IgnoreLeading) != 0)
            {
                result.position = firstNonWS;
            }

            // The end is trimmed whether or not line endings are compared: an end that excludes the
            // EOL characters still holds the trailing whitespace.
            if ((compareWhiteSpace & WhiteSpaceOptions.IgnoreTrailing) != 0)
            {
                result.end = Math.Max(result.position, lastNonWS);
            }

            return result;
        }

        /// <summary>
        /// Moves past the current character and, under the first rule that applies, past the
        /// whitespace after it; the order of the checks decides which flag wins. Under
        /// TreatWhitespaceRunsAsSingleSpace a whole run is consumed, so "a \t b" and "a b" both
        /// reach 'b' after comparing one space. A cursor already at end stays put.
        /// </summary>
        public static void AdvancePosition(ref IteratorState state, string buffer, ComparisonOptions options)
        {
            int position = state.position;
            int end = state.end;
            int beginNonWS = state.beginNonWS;
            int endNonWS = state.endNonWS;
            if (position < end)
            {
                WhiteSpaceOptions compareWhiteSpace = options.CompareWhiteSpace;
                if ((compareWhiteSpace & WhiteSpaceOptions.IgnoreTrailing) != 0 && position >= endNonWS)
                {
                    while (++position < end && IsWS(buffer[position])) ;
                }
                else if ((compareWhiteSpace & WhiteSpaceOptions.IgnoreEmbedded) != 0 && position + 1 >= beginNonWS && position + 1 < endNonWS)
                {
                    // IgnoreEmbedded: after one step, whitespace is skipped while inside the text,
                    // so "a b" matches "ab": after 'a' the cursor lands on 'b' at 2. Leading
                    // whitespace before beginNonWS falls to the later rules.
                    int next = position + 1;
                    while (true)
                    {
                        position = next;
                        if (position >= end || position < beginNonWS || position >= endNonWS || !IsWS(buffer[position]))
                        {
                            break;
                        }

                        next = position + 1;
                    }
                }
                else if ((compareWhiteSpace & WhiteSpaceOptions.TreatWhitespaceRunsAsSingleSpace) != 0 && IsWS(buffer[position]))
                {
                    while (++position < end && IsWS(buffer[position])) ;
                }
                else
                {
                    position++;
                }
            }

            state.position = position;
        }

        /// <summary>
        /// EOL characters never count as whitespace here, so they are not folded into runs, skipped
        /// as embedded or trimmed as leading.
        /// </summary>
        private static bool IsWS(char ch)
        {
            if (CharacterUtilities.IsEol(ch))
            {
                return false;
            }
            return char.IsWhiteSpace(ch);
        }

        /// <summary>
        /// Marks as Changed each line of left [l0,u0) and right [l1,u1) that is left out of the
        /// matches, using a stack of pending subranges instead of recursion. Each pass strips the
        /// common prefix and suffix. If one side is then empty, every line on the other side is
        /// changed; otherwise the ranges are split at a centre point. Side 0 is left, side 1 right.
        /// </summary>
        public static void MarkLines(IIDSequence sseq, int l0, int u0, int l1, int u1, int searchSize, bool slow, ProgressState progressState)
        {
            Stack<Tuple<int, int, int, int, bool>> stack = new Stack<Tuple<int, int, int, int, bool>>();
            while (true)
            {
                // count feeds progress: a matched pair adds two, one line per side, and each
                // one-sided line adds one.
                int count = 0;
                while (l0 < u0 && l1 < u1 && sseq.LeftID(l0) == sseq.RightID(l1))
                {
                    count += 2;
                    l0++;
                    l1++;
                }

                while (l0 < u0 && l1 < u1 && sseq.LeftID(u0 - 1) == sseq.RightID(u1 - 1))
                {
                    count += 2;
                    u0--;
                    u1--;
                }

                // Empty left range: every remaining right line is marked on side 1; the branch
                // below does the same for the left lines on side 0.
                if (l0 == u0)
                {
                    int inserted = u1 - l1;
                    while (l1 < u1)
                    {
                        sseq.SetState(1, l1++, ChangeState.Changed);
                    }
                    count += inserted;
                }
                else if (l1 == u1)
                {
                    int removed = u0 - l0;
                    while (l0 < u0)
                    {
                        sseq.SetState(0, l0++, ChangeState.Changed);
                    }
                    count += removed;
                }
                else
                {
                    if (progressState != null && count != 0)
                    {
                        progressState.AddCount(count);
                        progressState.Report("set_line_states", false);
                    }

                    // Item1 and Item2 split the left and right ranges; Item3 and Item4 become the
                    // slow flags of the lower and upper halves. With Item4 false the upper half
                    // waits on the stack and the lower half is processed now, otherwise the
                    // reverse.
                    Tuple<int, int, bool, bool> centre = FindCentrePoint(sseq, l0, u0, l1, u1, searchSize, slow);
                    if (!centre.Item4)
                    {
                        stack.Push(new Tuple<int, int, int, int, bool>(centre.Item1, u0, centre.Item2, u1, centre.Item4));
                        u0 = centre.Item1;
                        u1 = centre.Item2;
                        slow = centre.Item3;
                        continue;
                    }

                    stack.Push(new Tuple<int, int, int, int, bool>(l0, centre.Item1, l1, centre.Item2, centre.Item3));
                    l0 = centre.Item1;
                    l1 = centre.Item2;
                    slow = centre.Item4;
                    continue;
                }

                if (progressState != null && count != 0)
                {
                    progressState.AddCount(count);
                    progressState.Report("set_line_states", false);
                }

                if (stack.Count == 0)
                {
                    break;
                }

                Tuple<int, int, int, int, bool> range = stack.Pop();
                l0 = range.Item1;
                u0 = range.Item2;
                l1 = range.Item3;
                u1 = range.Item4;
                slow = range.Item5;
            }
        }

        /// <summary>
        /// Bidirectional search for a shortest edit path over the edit graph: diagonal k is x - y,
        /// with x indexing left and y indexing right. FOff holds the furthest x reached forward on
        /// each diagonal and BOff the smallest x reached backward. Returns where the two searches
        /// meet, with both flags true, or, once cost passes searchSize while slow is false, the
        /// best partial point.
        /// </summary>
        public static Tuple<int, int, bool, bool> FindCentrePoint(IIDSequence sseq, int l0, int u0, int l1, int u1, int searchSize, bool slow)
        {
            int minDiagonal = l0 - u1;
            int maxDiagonal = u0 - l1;
            // Length-difference parity picks the pass that checks for a meeting: 3 left lines
            // against 4 right lines gives 1, which is odd, so the forward pass checks; an even
            // difference is checked in the backward pass.
            bool oddDelta = ((u1 - l1 - (u0 - l0)) & 1) != 0;
            int forwardMin = l0 - l1;
            int forwardMax = forwardMin;
            int backwardMin = u0 - u1;
            int backwardMax = backwardMin;
            sseq.SetFOff(forwardMax, l0);
            sseq.SetBOff(backwardMax, u0);
            Tuple<int, int, bool, bool> result;
            for (int cost = 1; ; cost++)
            {
                // Each cost widens the diagonal range by one at each end while inside
                // [minDiagonal, maxDiagonal] and otherwise narrows it, keeping the parity of the
                // step-by-two loop. The slot past a new edge gets a sentinel: -1 here and
                // int.MaxValue in the backward pass.
                if (forwardMax < maxDiagonal)
                {
                    forwardMax++;
                    sseq.SetFOff(forwardMax + 1, -1);
                }
                else
                {
                    forwardMax--;
                }

                if (forwardMin > minDiagonal)
                {
                    forwardMin--;
                    sseq.SetFOff(forwardMin - 1, -1);
                }
                else
                {
                    forwardMin++;
                }

                for (int i = forwardMax; i >= forwardMin; i -= 2)
                {
                    int below = sseq.GetFOff(i - 1);
                    int above = sseq.GetFOff(i + 1);
                    // Either one x step from diagonal i-1 or the same x from i+1 (a y step), with
                    // ties taking the x step; the snake then follows matching IDs.
                    int x = ((below >= above) ? (below + 1) : above);
                    int y = x - i;
                    while (x < u0 && y < u1 && sseq.IDsMatch(x, y))
                    {
                        x++;
                        y++;
                    }

                    sseq.SetFOff(i, x);
                    if (oddDelta && backwardMin <= i && i <= backwardMax && sseq.GetBOff(i) <= x)
                    {
                        return new Tuple<int, int, bool, bool>(x, y, true, true);
                    }
                }

                if (backwardMax < maxDiagonal)
                {
                    backwardMax++;
                    sseq.SetBOff(backwardMax + 1, int.MaxValue);
                }
                else
                {
                    backwardMax--;
                }

                if (backwardMin > minDiagonal)
                {
                    backwardMin--;
                    sseq.SetBOff(backwardMin - 1, int.MaxValue);
                }
                else
                {
                    backwardMin++;
                }

                for (int j = backwardMax; j >= backwardMin; j -= 2)
                {
                    int below = sseq.GetBOff(j - 1);
                    int above = sseq.GetBOff(j + 1);
                    int x = ((below < above) ? below : (above - 1));
                    int y = x - j;
                    // A point derived from a sentinel can lie past the range; the bounds test
                    // keeps it from being slid.
                    if (x <= u0 && y <= u1)
                    {
                        while (x > l0 && y > l1 && sseq.IDsMatch(x - 1, y - 1))
                        {
                            x--;
                            y--;
                        }
                    }
                    sseq.SetBOff(j, x);
                    if (!oddDelta && forwardMin <= j && j <= forwardMax && x <= sseq.GetFOff(j))
                    {
                        return new Tuple<int, int, bool, bool>(x, y, true, true);
                    }
                }

                // Cut-off: take the forward point with the largest x + y and the backward point
                // with the smallest, each within the range and past its lower corner, and keep
                // whichever covers more from its own corner. Example: for range (0,0) to (10,10),
                // forward (4,3) covers 7 and backward (6,5) covers 20 - 11 = 9, so backward wins.
                if (!slow && cost > searchSize)
                {
                    int bestForwardX = l0;
                    int bestForwardY = l1;
                    int bestForwardSum = -1;
                    for (int k = forwardMax; k >= forwardMin; k -= 2)
                    {
                        int forwardX = sseq.GetFOff(k);
                        if (forwardX > l0 && forwardX <= u0)
                        {
                            int forwardY = forwardX - k;
                            if (forwardY > l1 && forwardY <= u1 && forwardX + forwardY > bestForwardSum)
                            {
                                bestForwardSum = forwardX + forwardY;
                                bestForwardX = forwardX;
                                bestForwardY = forwardY;
                            }
                        }
                    }

                    int bestBackwardX = u0;
                    int bestBackwardY = u1;
                    int bestBackwardSum = int.MaxValue;
                    for (int l = backwardMax; l >= backwardMin; l -= 2)
                    {
                        int backwardX = sseq.GetBOff(l);
                        if (backwardX > l0 && backwardX <= u0)
                        {
                            int backwardY = backwardX - l;
                            if (backwardY > l1 && backwardY <= u1 && backwardX + backwardY < bestBackwardSum)
                            {
                                bestBackwardSum = backwardX + backwardY;
                                bestBackwardX = backwardX;
                                bestBackwardY = backwardX - l;
                            }
                        }
                    }

                    // A forward point flags its lower half slow and a backward point its upper
                    // half; if neither is found, the search continues.
                    if (bestForwardSum != -1 && bestForwardSum - (l0 + l1) > u0 + u1 - bestBackwardSum)
                    {
                        result = new Tuple<int, int, bool, bool>(bestForwardX, bestForwardY, true, false);
                        break;
                    }

                    if (bestBackwardSum != int.MaxValue)
                    {
                        result = new Tuple<int, int, bool, bool>(bestBackwardX, bestBackwardY, false, true);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Groups the two state arrays into Associations (begin0, count0, begin1, count1, state).
        /// Where both sides are Unchanged, the result is an Unchanged run. Otherwise the
        /// non-Unchanged runs at i and j give one Changed association, or Removed or Inserted when
        /// only one side has such a run. Example: left [U,C,C,U] and right [U,C,U] give
        /// Unchanged(0,1,0,1), Changed(1,2,1,1), Unchanged(3,1,2,1).
        /// </summary>
        public static Association[] BuildAssociationsList(ChangeState[][] states)
        {
            List<Association> list = new List<Association>();
            int i = 0, end0 = states[0].Length;
            int j = 0, end1 = states[1].Length;
            while (i < end0 || j < end1)
            {
                if (i < end0 && states[0][i] != ChangeState.Unchanged || j < end1 && states[1][j] != ChangeState.Unchanged)
                {
                    int runEnd0 = i;
                    int runEnd1 = j;
                    while (runEnd0 < end0 && states[0][runEnd0] != ChangeState.Unchanged) { runEnd0++; }
                    while (runEnd1 < end1 && states[1][runEnd1] != ChangeState.Unchanged) { runEnd1++; }
                    if (runEnd0 > i && runEnd1 > j)
                    {
                        list.Add(new Association(i, runEnd0 - i, j, runEnd1 - j, ChangeState.Changed));
                        i = runEnd0;
                        j = runEnd1;
                    }
                    else if (runEnd0 > i)
                    {
                        // One-sided runs rewrite their states in place to Removed or Inserted; the
                        // other index stays where it is, so the next pass resumes there.
                        list.Add(new Association(i, runEnd0 - i, j, 0, ChangeState.Removed));
                        while (i < runEnd0)
                        {
                            states[0][i++] = ChangeState.Removed;
                        }
                    }
                    else
                    {
                        list.Add(new Association(i, 0, j, runEnd1 - j, ChangeState.Inserted));
                        while (j < runEnd1)
                        {
                            states[1][j++] = ChangeState.Inserted;
                        }
                    }
                }
                else
                {
                    int runEnd0 = i;
                    int runEnd1 = j;
                    // Stops at the first changed line on either side, so both counts stay equal.
                    while (runEnd0 < end0 && runEnd1 < end1 && (states[0][runEnd0] == ChangeState.Unchanged && states[1][runEnd1] == ChangeState.Unchanged))
                    {
                        runEnd0++;
                        runEnd1++;
                    }
                    list.Add(new Association(i, runEnd0 - i, j, runEnd1 - j, ChangeState.Unchanged));
                    i = runEnd0;
                    j = runEnd1;
                }
            }

            return list.ToArray();
        }
    }
}
