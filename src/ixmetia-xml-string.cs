/*
 * Reformats XML held as per-file Line records by splitting lines at markup boundaries and tagging
 * each resulting line with a nesting depth; it also holds progress reporting, comparison enums and
 * a character-level string comparison. XmlFormatter scans the text with a two-state machine and
 * drives a CharacterReader. The reader presents one file's lines as a character stream with a
 * single '\n' per line end, splits the current line when breakIfRequired asks, and assigns depths
 * through indentFollowingLinesTo. The split lines replace the shared lines array entry only when
 * finish runs, and the reader cannot split or indent after that, so finish belongs after the
 * formatting pass. reformat has no normal exit: end of input surfaces as
 * CharacterReader.ExEndOfInput and bad markup as ExMalformed, while CompareStrings marks
 * per-character change states through SequenceUtilities and wraps them with their associations in
 * StringComparisonResults.
 */
using System;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Ixmetia.Merge.Foundation
{
    /// <summary>
    /// Classifies single UTF-16 chars by the XML rules the formatter needs; surrogate halves fall
    /// outside every listed range, so characters beyond the Basic Multilingual Plane never count as
    /// name characters.
    /// </summary>
    internal static class XmlUtils
    {
        /// <summary>
        /// Only the four XML whitespace characters pass; other Unicode spaces such as the
        /// non-breaking space return false.
        /// </summary>
        public static bool isXmlWhitespaceChar(char ch)
        {
            return ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n';
        }
        /// <summary>
        /// ':' and '_' are accepted through the switch; any other char passes only if it lies in
        /// one of the listed letter ranges, so digits, '-' and '.' fail here although isNameChar
        /// accepts them.
        /// </summary>
        public static bool isNameStartChar(char ch)
        {
            switch(ch)
            {
                case ':':
                case '_':
                break;
                default:
                if(!(ch >= 'A' && ch <= 'Z') && !(ch >= 'a' && ch <= 'z') && !(ch >= 0x00c0 && ch <= 0x00d6) && !(ch >= 0x00d8 && ch <= 0x00f6) && !(ch >= 0x00f8 && ch <= 0x02ff) && !(ch >= 0x0370 && ch <= 0x037d) && !(ch >= 0x037f && ch <= 0x1fff) && !(ch >= 0x200c && ch <= 0x200d) && !(ch >= 0x2070 && ch <= 0x218f) && !(ch >= 0x2c00 && ch <= 0x2fef) && !(ch >= 0x3001 && ch <= 0xd7ff) && !(ch >= 0xf900 && ch <= 0xfdcf) && !(ch >= 0xfdf0 && ch <= 0xfffd))
                {
                    return false;
                }
                break;
            }
            return true;
        }
        public static bool isNameChar(char ch)
        {
            // The start set is extended with '-', '.', ASCII digits, the middle dot and two
            // combining ranges, so "a-1" reads as a whole name while "1a" is rejected because
            // name() tests its first char with isNameStartChar.
            if(!isNameStartChar(ch) && ch != '-' && ch != '.' && !(ch >= '0' && ch <= '9') && ch != 0x00b7 && !(ch >= 0x0300 && ch <= 0x036f) && !(ch >= 0x203f && ch <= 0x2040))
            {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Walks the Line records of one file as a character stream, splits lines at the positions the
    /// formatter asks for, and collects the output lines in order; lines before m_addFrom are
    /// already copied out, and the line at m_iterator may already be a remainder written back into
    /// m_lines by an earlier split.
    /// </summary>
    internal class CharacterReader
    {
        public CharacterReader(string[] buffers, Line[][] lines, int fileNumber)
        {
            // The arrays are shared with the caller; only entry m_fileNumber is used, its elements
            // are overwritten by splits, and finish replaces the whole entry.
            m_buffers = buffers;
            m_lines = lines;
            m_fileNumber = fileNumber;
            m_iterator = 0;
            m_characterIndex = 0;
            m_addFrom = 0;
            m_indent = 0;
            m_splitIndentIndex = 0;
        }
        public int currentLine()
        {
            return m_splitLines.Count + (m_iterator - m_addFrom) + 1;
        }
        public int currentColumn()
        {
            // Counted within the current line, which after a split is only the remainder, so the
            // column restarts at 1 after each break.
            return m_characterIndex + 1;
        }
        public char nextChar()
        {
            int numLines = m_lines[m_fileNumber].Length;

            // Reading past the last line throws ExEndOfInput; XmlFormatter lets this propagate,
            // and it is what ends reformat.
            if(m_iterator == numLines)
            {
                throw new ExEndOfInput();
            }

            Line line = m_lines[m_fileNumber][m_iterator];

            int lineLength = line.LengthWithoutEndOfLineCharacters;
            int lineLengthIncludingEndOfLineCharacters = line.LengthWithEndOfLineCharacters;
            // A line end of any kind counts as one character. For example, "ab" followed by CR LF
            // has lengths 2 and 4, giving an effective length of 3 and the sequence 'a', 'b',
            // '\n'; a final "ab" with no line end gives 2 and no '\n'.
            int effectiveLineLength = lineLengthIncludingEndOfLineCharacters > lineLength ? lineLength + 1 : lineLength;
            char ch = m_characterIndex >= lineLength ? '\n' : m_buffers[m_fileNumber][line.OffsetInBuffer + m_characterIndex];

            ++m_characterIndex;

            // After the last character of a line, the reader moves on and skips lines whose length
            // including line end is zero, so such lines never yield characters.
            if(m_characterIndex >= effectiveLineLength)
            {
                do
                {
                    ++m_iterator;
                }
                while(m_iterator != numLines &&
                    m_lines[m_fileNumber][m_iterator].LengthWithEndOfLineCharacters == 0);

                m_characterIndex = 0;
            }

            return ch;
        }
        /// <summary>
        /// Undoes one nextChar. At a line start it moves to the last slot (the '\n' when present)
        /// of the nearest earlier line with nonzero effective length; backing up from the very
        /// first character throws ExEndOfInput.
        /// </summary>
        public void backUp()
        {
            if(m_characterIndex == 0)
            {
                if(m_iterator == 0)
                {
                    throw new ExEndOfInput();
                }

                do
                {
                    --m_iterator;

                    Line line = m_lines[m_fileNumber][m_iterator];
                    int lineLength = line.LengthWithoutEndOfLineCharacters;
                    int lineLengthIncludingEndOfLineCharacters = line.LengthWithEndOfLineCharacters;
                    int effectiveLineLength = lineLengthIncludingEndOfLineCharacters > lineLength ? lineLength + 1 : lineLength;

                    if(effectiveLineLength != 0)
                    {
                        m_characterIndex = effectiveLineLength - 1;
                        break;
                    }
                }
                while(m_iterator != 0);
            }
            else
            {
                --m_characterIndex;
            }
        }
        /// <summary>
        /// Breaks the current line when needed by splitting its Line in two. Spaces and tabs ahead
        /// are skipped first; if a newline comes before any other character the input already
        /// breaks there, nothing is split, and the position is left just after that newline.
        /// </summary>
        public void breakIfRequired(bool breakAfterWhitespace)
        {
            int previousCharacterIndex = m_characterIndex;
            int previousIterator = m_iterator;

            try
            {
                while(true)
                {
                    char ch = nextChar();

                    if(ch != '\n')
                    {
                        if(XmlUtils.isXmlWhitespaceChar(ch))
                        {
                            continue;
                        }

                        // With breakAfterWhitespace the split falls just before the next
                        // non-whitespace character, so the skipped spaces stay on the earlier
                        // line; otherwise it falls at the entry position. For "a>  b" read up to
                        // '>', true gives "a>  " and "b", false gives "a>" and "  b".
                        if(breakAfterWhitespace)
                        {
                            backUp();
                        }
                        else
                        {
                            m_characterIndex = previousCharacterIndex;
                            m_iterator = previousIterator;
                        }

                        // Column 0 is already a line start, so no split is made there.
                        if(m_characterIndex != 0)
                        {
                            Line originalLine = m_lines[m_fileNumber][m_iterator];

                            // Whole lines between m_addFrom and the current line are copied first
                            // so the split list stays in input order.
                            while(m_addFrom != m_iterator)
                            {
                                m_splitLines.Add(m_lines[m_fileNumber][m_addFrom]);
                                ++m_addFrom;
                            }

                            // Add the first part of the line, which has no end-of-line characters.
                            m_splitLines.Add(
                                new Line(
                                    originalLine.OffsetInBuffer,
                                    originalLine.OffsetInBuffer + m_characterIndex,
                                    originalLine.OffsetInBuffer + m_characterIndex));

                            // Advance the line, which is the rest of the line that we may (or may not) tag with
                            // indentation later.
                            m_lines[m_fileNumber][m_iterator] =
                                new Line(
                                    originalLine.OffsetInBuffer + m_characterIndex,
                                    originalLine.OffsetOfEndOfLineCharactersInBuffer,
                                    originalLine.OffsetOfEndInBuffer);

                            // The remainder stays at m_iterator and is not yet copied, so a later
                            // split, indentFollowingLinesTo or finish copies it whole or splits it
                            // again.
                            m_characterIndex = 0;
                        }
                        break;
                    }
                    break;
                }
            }
            catch(ExEndOfInput)
            {
                // When input ends during the scan, the entry position is restored and no split is
                // made.
                m_characterIndex = previousCharacterIndex;
                m_iterator = previousIterator;
            }
        }
        /// <summary>
        /// Copies all remaining lines, gives the pending indent to every line without one, and
        /// replaces this file's entry in m_lines with the split list. m_splitLines is null
        /// afterwards, so no further breakIfRequired, indentFollowingLinesTo or finish call may
        /// follow.
        /// </summary>
        public void finish()
        {
            // Setting m_iterator to the line count makes the copy take every remaining line,
            // including a remainder left by the last split.
            m_iterator = m_lines[m_fileNumber].Length;

            indentFollowingLinesTo(0);

            m_lines[m_fileNumber] = m_splitLines.ToArray();
            m_splitLines = null;
        }
        /// <summary>
        /// Lines completed before the current one receive the indent stored by the previous call;
        /// the given value is kept for the current line and later ones. With 1 pending, a call with
        /// 2 tags every untagged copied line with 1, and later lines get 2 at the next call or at
        /// finish.
        /// </summary>
        public void indentFollowingLinesTo(int indent)
        {
            while(m_addFrom != m_iterator)
            {
                m_splitLines.Add(m_lines[m_fileNumber][m_addFrom]);
                ++m_addFrom;
            }

            // m_splitIndentIndex marks the first split line with no indent assigned, so each line
            // is tagged once.
            while(m_splitIndentIndex < m_splitLines.Count)
            {
                m_splitLines[m_splitIndentIndex++].Indent = m_indent;
            }

            m_indent = indent;
        }
        /// <summary>
        /// Signals that the reader ran off either end of the input; within this class only
        /// breakIfRequired catches it.
        /// </summary>
        [Serializable] internal class ExEndOfInput : Exception
        {
            public ExEndOfInput() : base() { }

            protected ExEndOfInput(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context ) : base(info, context) { }
        }
        private string[] m_buffers;
        private Line[][] m_lines;
        private int m_fileNumber;
        /// <summary>
        /// Output lines in order: whole lines copied as they are, plus the first parts of split
        /// lines.
        /// </summary>
        private List<Line> m_splitLines = new List<Line>();
        /// <summary>
        /// Index of the current input line; it equals the line count once the input is exhausted.
        /// </summary>
        private int m_iterator;
        /// <summary>
        /// Position within the current line, from 0 to effective length minus 1; the '\n' slot,
        /// when present, is the last.
        /// </summary>
        private int m_characterIndex;
        /// <summary>
        /// First input line not yet copied to m_splitLines.
        /// </summary>
        private int m_addFrom;
        /// <summary>
        /// Indent waiting for the lines copied at the next indentFollowingLinesTo or finish.
        /// </summary>
        private int m_indent;
        private int m_splitIndentIndex;
    }
    /// <summary>
    /// Tracks only whether it is inside a start tag or processing instruction (sExpectAttribute)
    /// and its own nesting depth, which it hands to the reader whenever the depth changes.
    /// </summary>
    internal class XmlFormatter
    {
        public XmlFormatter(CharacterReader reader)
        {
            m_reader = reader;
            m_state = State.sNone;
            m_indent = 0;
        }
        /// <summary>
        /// Runs until an exception leaves the loop, either CharacterReader.ExEndOfInput when the
        /// input is exhausted or ExMalformed for unsupported or badly formed markup; splits already
        /// made remain in the reader in both cases.
        /// </summary>
        public void reformat()
        {
            while(true)
            {
                switch(m_state)
                {
                    case State.sNone:
                    // The longer prefixes are tested before a plain "<", which would also match
                    // "<?", "<!" and "</".
                    if(peekLookahead("<?"))
                    {
                        breakNow();
                        matchLookahead("<?");
                        // A processing instruction is read like a start tag: its target is parsed
                        // as a name and its pseudo-attributes by the attribute state, which also
                        // accepts the closing "?>".
                        name();
                        m_state = State.sExpectAttribute;
                    }
                    else if(peekLookahead("<!"))
                    {
                        breakNow();
                        matchLookahead("<!");

                        if(matchLookahead("--"))
                        {
                            // Found a comment.
                            while(!matchLookahead("-->"))
                            {
                                // The comment body is skipped one character at a time; a "--"
                                // inside it does not stop the skip, only "-->" ends it.
                                nextChar();
                            }
                            // After a comment, the break falls before the next non-whitespace
                            // character.
                            breakNow();
                        }
                        else if(matchLookahead("DOCTYPE"))
                        {
                            // Found a doctype declaration.
                            while(!matchLookahead(">"))
                            {
                                nextChar();
                            }
                            // Splits right after the '>', so any whitespace that follows starts
                            // the next line.
                            breakNow(false);
                        }
                        else if(matchLookahead("[CDATA["))
                        {
                            // Found a CDATA section.
                            while(!matchLookahead("]]>"))
                            {
                                nextChar();
                            }
                            breakNow(false);
                        }
                        else
                        {
                            throw new ExMalformed(
                                string.Format(CultureInfo.CurrentCulture,
                                "Unsupported processing directive at {0}:{1}",
                                m_reader.currentLine(), m_reader.currentColumn()));
                        }
                    }
                    else if(peekLookahead("</"))
                    {
                        breakNow();
                        // The break comes before unindent so the closing tag begins the line that
                        // receives the reduced depth: at depth 2, lines inside the element keep 2
                        // and the closing tag's line gets 1.
                        unindent();

                        matchLookahead("</");
                        name();

                        // Only whitespace may separate the closing name from '>'.
                        if(characterAfterWhitespace() != '>')
                        {
                            throw new ExMalformed(
                                string.Format(CultureInfo.CurrentCulture,
                                "Bad close element format at {0}:{1}",
                                m_reader.currentLine(), m_reader.currentColumn()));
                        }
                        breakNow(false);
                    }
                    else if(peekLookahead("<"))
                    {
                        breakNow();
                        matchLookahead("<");
                        name();
                        m_state = State.sExpectAttribute;
                    }
                    else
                    {
                        // Text content is consumed one character at a time and never split.
                        nextChar();
                    }
                    break;

                    case State.sExpectAttribute:
                    skipWhitespace();

                    if(matchLookahead("/>"))
                    {
                        m_state = State.sNone;
                        breakNow(false);
                    }
                    else if(matchLookahead("?>"))
                    {
                        m_state = State.sNone;
                        breakNow(false);
                    }
                    else if(matchLookahead(">"))
                    {
                        m_state = State.sNone;
                        breakNow(false);
                        // The tag's own line keeps the current depth; indent raises it for the
                        // content that follows.
                        indent();
                    }
                    else
                    {
                        // New attribute.
                        breakNow();
                        // Each attribute gets its own line, one level deeper than its tag. The
                        // break before this puts the attribute at the start of a line, and indent
                        // gives that line depth plus one.
                        indent();
                        attributeName();
                        char ch = characterAfterWhitespace();

                        if(ch == '=')
                        {
                            attributeValue();
                        }
                        else
                        {
                            // With no '=' the attribute has no value; stepping back over the
                            // character just read lets the next pass of the state handle it.
                            backUp();
                        }

                        breakNow();
                        // The second break ended the attribute's line, so unindent restores the
                        // depth for what follows and the net depth change per attribute is zero.
                        unindent();
                    }
                    break;
                }
            }
        }
        private char nextChar()
        {
            return m_reader.nextChar();
        }
        /// <summary>
        /// Reads until a non-whitespace character and steps back over it. Newlines count as
        /// whitespace here, so it can cross line ends, and ExEndOfInput ends it if only whitespace
        /// remains.
        /// </summary>
        private void skipWhitespace()
        {
            do
            {
            }
            while(XmlUtils.isXmlWhitespaceChar(nextChar()));

            backUp();
        }
        /// <summary>
        /// Unlike skipWhitespace, this consumes and returns the first non-whitespace character.
        /// </summary>
        private char characterAfterWhitespace()
        {
            char ch;

            do
            {
                ch = nextChar();
            }
            while(XmlUtils.isXmlWhitespaceChar(ch));

            return ch;
        }
        /// <summary>
        /// Leaves the position where it started, reading only as far as the first mismatch:
        /// checking "&lt;?" against "&lt;a" reads two characters and backs up two. If input ends
        /// while reading, ExEndOfInput propagates before the position is restored.
        /// </summary>
        private bool peekLookahead(string match)
        {
            bool result = true;
            int countOfCharactersRead = 0;

            for(int i = 0; i < match.Length; ++i)
            {
                char ch = nextChar();

                ++countOfCharactersRead;

                if(ch != match[i])
                {
                    result = false;
                    break;
                }
            }

            while(countOfCharactersRead-- != 0)
            {
                backUp();
            }

            return result;
        }
        /// <summary>
        /// Consumes the text on a full match and restores the position otherwise, so callers can
        /// try alternatives one after another.
        /// </summary>
        private bool matchLookahead(string match)
        {
            bool result = true;
            int countOfCharactersRead = 0;

            for(int i = 0; i < match.Length; ++i)
            {
                char ch = nextChar();

                ++countOfCharactersRead;

                if(ch != match[i])
                {
                    while(countOfCharactersRead-- != 0)
                    {
                        backUp();
                    }
                    result = false;
                    break;
                }
            }

            return result;
        }
        private string name()
        {
            // Leading whitespace is skipped. On a bad first character the position is backed onto
            // it before throwing, so the reported column points at that character.
            char ch = characterAfterWhitespace();

            if(!XmlUtils.isNameStartChar(ch))
            {
                backUp();
                throw new ExMalformed(
                    string.Format(CultureInfo.CurrentCulture,
                    "Bad name start character at {0}:{1}",
                    m_reader.currentLine(), m_reader.currentColumn()));
            }

            StringBuilder sb = new StringBuilder();

            sb.Append(ch);

            while(true)
            {
                ch = nextChar();

                if(!XmlUtils.isNameChar(ch))
                {
                    break;
                }

                sb.Append(ch);
            }

            // The first non-name character was read to end the loop; stepping back leaves it for
            // the caller.
            backUp();

            return sb.ToString();
        }
        private string attributeName()
        {
            return name();
        }
        private string attributeValue()
        {
            char ch = characterAfterWhitespace();

            // The value runs to the next occurrence of the same quote, so an apostrophe inside
            // double quotes is kept. No entity handling is applied, and a line end inside the
            // value arrives as '\n'.
            if(ch == '"' || ch == '\'')
            {
                StringBuilder sb = new StringBuilder();

                while(true)
                {
                    char chValue = nextChar();

                    if(chValue == ch)
                    {
                        break;
                    }

                    sb.Append(chValue);
                }

                return sb.ToString();
            }
            else
            {
                // Stepping back makes the reported position point at the character found where a
                // quote was required.
                backUp();
                throw new ExMalformed(
                    string.Format(CultureInfo.CurrentCulture,
                    "Attribute value missing at {0}:{1}",
                    m_reader.currentLine(), m_reader.currentColumn()));
            }
        }
        private void backUp()
        {
            m_reader.backUp();
        }
        /// <summary>
        /// By default the split falls before the next non-whitespace character; passing false
        /// splits at the current position.
        /// </summary>
        private void breakNow(bool breakAfterWhitespace = true)
        {
            m_reader.breakIfRequired(breakAfterWhitespace);
        }
        private void indent()
        {
            ++m_indent;
            m_reader.indentFollowingLinesTo(m_indent);
        }
        private void unindent()
        {
            // An unmatched closing tag leaves the depth at 0 instead of going negative, and the
            // reader is not called then.
            if(m_indent != 0)
            {
                --m_indent;
                m_reader.indentFollowingLinesTo(m_indent);
            }
        }
        private enum State
        {
            sNone,
            sExpectAttribute,
        }
        [Serializable] internal class ExMalformed : Exception
        {
            public ExMalformed(string message) : base(message) { }

            protected ExMalformed(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        }
        private CharacterReader m_reader;
        private State m_state;
        /// <summary>
        /// Current nesting depth in levels; the reader stores it on lines as Indent.
        /// </summary>
        private int m_indent;
    }
    /// <summary>
    /// Turns a running count into a whole percentage and raises OnProgressChanged only when that
    /// percentage rises, unless the report is forced.
    /// </summary>
    internal class ProgressState
    {
        private int m_total, m_count, m_lastreported;
        private CommonOptions m_options;
        public ProgressState(CommonOptions options, int total)
        {
            m_options = options;
            m_total = total;
            m_count = 0;
            // Starting at -1 makes the first Report call fire even at 0%.
            m_lastreported = -1;
        }
        public void AddCount(int value)
        {
            m_count += value;
        }
        public void Report(string operation, bool forceReport)
        {
            // Integer division rounds down: a total of 200 with a count of 3 gives 1, and a total
            // of zero counts as complete.
            int percentComplete = m_total != 0 ? (100 * m_count) / m_total : 100;

            if((forceReport || percentComplete > m_lastreported))
            {
                m_lastreported = percentComplete;
                m_options.OnProgressChanged(new ProgressChangedEventArgs(operation, percentComplete));
            }
        }
    }
    /// <summary>
    /// Unchanged is 0, so newly created ChangeState arrays start with every element Unchanged.
    /// </summary>
    public enum ChangeState : byte
    {
        Unchanged = 0,
        Removed,
        Inserted,
        Changed
    }
    internal interface IIDSequence
    {
        int LeftID(int sequenceIndex);
        int RightID(int sequenceIndex);

        bool IDsMatch(int firstSequenceIndex, int secondSequenceIndex);

        // Mark that sequence element "sequenceIndex" has changed to "state".
        void SetState(int side, int sequenceIndex, ChangeState state);

        int GetFOff(int offset);
        void SetFOff(int offset, int value);
        int GetBOff(int offset);
        void SetBOff(int offset, int value);
    }
    internal interface IReporter
    {
        void Report(string filePath, Encoding encoding);
    }
    public enum InlineChangeType
    {
        None,
        Simple,
        Detailed
    }
    public enum MergeActionType
    {
        MergeChange,
        MarkConflict
    }
    public enum ReportType
    {
        Diff, 
        DiffWithContext, 
        DiffUnified,
        Xml, 
        Html
    }
    [Flags]
    public enum WhiteSpaceOptions
    {
        None = 0x00,
        IgnoreLeading = 0x01,
        IgnoreTrailing = 0x02,
        IgnoreEmbedded = 0x04,
        /// <summary>
        /// IgnoreAll combines the three ignore bits into 0x07; TreatWhitespaceRunsAsSingleSpace is
        /// a separate bit that IgnoreAll does not include.
        /// </summary>
        IgnoreAll = IgnoreLeading | IgnoreTrailing | IgnoreEmbedded,
        TreatWhitespaceRunsAsSingleSpace = 0x08
    }
    public static class StringComparison
    {
        /// <summary>
        /// Compares two strings character by character. Each side gets one ChangeState per
        /// character, all starting Unchanged; MarkLines marks them over the full ranges of both
        /// strings, and the associations are then built from those marks alone. The progress total
        /// is the sum of both lengths.
        /// </summary>
        public static StringComparisonResults CompareStrings(StringComparisonOptions options, string first, string second)
        {
            int firstDataLength = first.Length;
            int secondDataLength = second.Length;
            ChangeState[/*side*/][] states = new ChangeState[/*side*/][] { new ChangeState[firstDataLength], new ChangeState[secondDataLength] };
            
            int[] ftbPyramid = new int[firstDataLength + secondDataLength + 3];
            int[] btfPyramid = new int[firstDataLength + secondDataLength + 3];
            
            // Both work arrays have first.Length + second.Length + 3 slots and offset is
            // second.Length + 1, so offset plus any value from -(second.Length + 1) to
            // first.Length + 1 is a valid index; for "abc" and "ab" that is 8 slots and an offset
            // of 3.
            int offset = secondDataLength + 1;
            ProgressState pr = new ProgressState(options, firstDataLength + secondDataLength);

            SequenceUtilities.MarkLines(new TextComparison.InlineSubsequence(first, second, states, ftbPyramid, btfPyramid, offset), 0, firstDataLength, 0, secondDataLength, options.SearchSize, false, pr);

            Association[] associations = SequenceUtilities.BuildAssociationsList(states);

            return new StringComparisonResults(options, first, second, new AssociationCollection(associations), states);
        }
    }
    public class StringComparisonOptions : CommonOptions
    {
        public StringComparisonOptions() : base() {}
    }
    /// <summary>
    /// Holds the inputs and the outcome of CompareStrings. FirstStates and SecondStates return the
    /// stored arrays themselves, so changing their elements changes what this object reports.
    /// </summary>
    public class StringComparisonResults
    {
        internal StringComparisonResults(StringComparisonOptions options, string first, string second, AssociationCollection associations, ChangeState[][] states)
        {
            m_options = options;
            m_first = first;
            m_second = second;
            m_associations = associations;
            m_states = states;
        }
        public StringComparisonOptions Options
        {
            get
            {
                return m_options;
            }
        }
        public string FirstString
        {
            get
            {
                return m_first;
            }
        }
        public string SecondString
        {
            get
            {
                return m_second;
            }
        }
        public AssociationCollection Associations
        {
            get
            {
                return m_associations;
            }
        }
        public ChangeState[] FirstStates
        {
            get
            {
                return m_states[0];
            }
        }
        public ChangeState[] SecondStates
        {
            get
            {
                return m_states[1];
            }
        }
        public override string ToString()
        {
            // The text form is that of the association collection.
            return m_associations.ToString();
        }
        private StringComparisonOptions m_options;
        private string m_first;
        private string m_second;
        private AssociationCollection m_associations;
        private ChangeState[/*side*/][] m_states;
    }
    internal class CharacterUtilities
    {
        /// <summary>
        /// Only CR and LF count; other Unicode line separators return false.
        /// </summary>
        public static bool IsEol(char ch)
        {
            return ch == '\r' || ch == '\n';
        }
    }
}
