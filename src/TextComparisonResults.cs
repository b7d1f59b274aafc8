/*
 * Holds a three-way text comparison: two buffer pairs relating each outer file to a shared centre,
 * plus the lines and buffer of every file. The constructor derives merge actions once from both
 * pairs' changed associations and builds the change summary from them. Report picks a reporter for
 * the requested format and passes it this object. The overlaps helpers give the closed-range test
 * used to cluster changes.
 */
namespace Ixmetia.Merge.Foundation
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class TextComparisonResults
    {
        private BufferPair[] m_bufferPairs;

        private string[] m_buffers;

        /// <summary>
        /// One path per file number 0 to 2, empty until SetFilePath fills it; the constructor does
        /// not set them.
        /// </summary>
        private string[] m_filePaths = new string[]
        {
            "",
            "",
            ""
        };

        private Line[][] m_lines;

        private string m_reformattingErrors = "";

        private ThreeWayChangeSummary m_threeWayChangeSummary;

        private ThreeWayMergeAction[] m_threeWayMergeActions;

        private ComparisonOptions m_options;

        /// <summary>
        /// Fields are assigned before the merge actions are calculated, since that walk reads the
        /// pairs, lines and buffers; the summary needs the finished actions.
        /// </summary>
        internal TextComparisonResults(ComparisonOptions options, BufferPair[] bufferPairs, Line[][] lines, string[] buffers, string reformattingErrors)
        {
            this.m_options = options;
            this.m_bufferPairs = bufferPairs;
            this.m_lines = lines;
            this.m_buffers = buffers;
            this.m_reformattingErrors = reformattingErrors;
            this.m_threeWayMergeActions = this.CalculateThreeWayMergeActions();
            this.m_threeWayChangeSummary = new ThreeWayChangeSummary(this.m_threeWayMergeActions);
        }

        public ComparisonOptions Options
        {
            get
            {
                return this.m_options;
            }
        }

        public BufferPair FirstBufferPair
        {
            get
            {
                return this.m_bufferPairs[0];
            }
        }

        public BufferPair SecondBufferPair
        {
            get
            {
                return this.m_bufferPairs[1];
            }
        }

        internal BufferPair BufferPair(int filePair)
        {
            return this.m_bufferPairs[filePair];
        }

        public Line[] Lines(int fileNumber)
        {
            return this.m_lines[fileNumber];
        }

        public string Buffer(int fileNumber)
        {
            return this.m_buffers[fileNumber];
        }

        public string FilePath(int fileNumber)
        {
            return this.m_filePaths[fileNumber];
        }

        /// <summary>
        /// Indexes outside 0 to 2 throw IndexOutOfRangeException.
        /// </summary>
        public void SetFilePath(int fileNumber, string filePath)
        {
            this.m_filePaths[fileNumber] = filePath;
        }

        public string ReformattingErrors
        {
            get
            {
                return this.m_reformattingErrors;
            }
        }

        public ThreeWayMergeAction[] ThreeWayMergeActions
        {
            get
            {
                return this.m_threeWayMergeActions;
            }
        }

        public ThreeWayChangeSummary ThreeWayChangeSummary
        {
            get
            {
                return this.m_threeWayChangeSummary;
            }
        }

        /// <summary>
        /// HTML and XML reports get a fresh default ReportOptions.
        /// </summary>
        public void Report(string outputPath, Encoding outputEncoding, ReportType type)
        {
            this.Report(outputPath, outputEncoding, type, new ReportOptions());
        }

        /// <summary>
        /// DiffReporter gets the type but not reportOptions; a type with no case leaves reporter
        /// null, so nothing is written.
        /// </summary>
        public void Report(string outputPath, Encoding outputEncoding, ReportType type, ReportOptions reportOptions)
        {
            IReporter reporter = null;
            switch (type)
            {
                case ReportType.Diff:
                case ReportType.DiffWithContext:
                case ReportType.DiffUnified:
                    reporter = new DiffReporter(this, type);
                    break;

                case ReportType.Html:
                    reporter = new HtmlReporter(this, reportOptions);
                    break;

                case ReportType.Xml:
                    reporter = new XmlReporter(this, reportOptions);
                    break;
            }

            if (reporter != null)
            {
                reporter.Report(outputPath, outputEncoding);
            }
        }

        /// <summary>
        /// Ranges overlap when each starts no later than the other ends, so touching ends count.
        /// Ranges 3 to 5 and 5 to 5 overlap, since 5 &lt;= 5 and 5 &gt;= 3, which lets an empty
        /// range at a change's end join it.
        /// </summary>
        internal static bool overlaps(int rangeStartA, int rangeEndA, int rangeStartB, int rangeEndB)
        {
            return rangeStartB <= rangeEndA && rangeEndB >= rangeStartA;
        }

        /// <summary>
        /// Uses the association's range on the given side.
        /// </summary>
        internal static bool overlaps(Association changeA, int changeSideA, int rangeStartB, int rangeEndB)
        {
            return TextComparisonResults.overlaps(changeA.Begin(changeSideA), changeA.End(changeSideA), rangeStartB, rangeEndB);
        }

        internal static bool overlaps(Association changeA, int changeSideA, Association changeB, int changeSideB)
        {
            return TextComparisonResults.overlaps(changeA.Begin(changeSideA), changeA.End(changeSideA), changeB.Begin(changeSideB), changeB.End(changeSideB));
        }

        /// <summary>
        /// Walks both changed-association lists along the centre: pair 0's side 1 and pair 1's side
        /// 0 are centre ranges, while pair 0's side 0 is file 0 and pair 1's side 1 is file 2.
        /// Changes whose centre ranges overlap merge into one cluster; the others are emitted one
        /// at a time.
        /// </summary>
        internal ThreeWayMergeAction[] CalculateThreeWayMergeActions()
        {
            var list = new List<ThreeWayMergeAction>();
            int conflictCount = 0;
            var assocs = new Association[][]
            {
                this.m_bufferPairs[0].Associations.WithoutUnchanged,
                this.m_bufferPairs[1].Associations.WithoutUnchanged
            };
            var assocsLength = new int[]
            {
                assocs[0].Length,
                assocs[1].Length
            };
            var assocsPos = new int[2];
            while (assocsPos[0] < assocsLength[0] || assocsPos[1] < assocsLength[1])
            {
                var hasMore = new bool[]
                {
                    assocsPos[0] < assocsLength[0],
                    assocsPos[1] < assocsLength[1]
                };
                var bothHaveMore = hasMore[0] && hasMore[1];
                // Overlapping heads start a cluster spanning both centre ranges; begins and ends
                // hold the matching ranges in file 0 and file 2.
                if (bothHaveMore && TextComparisonResults.overlaps(assocs[0][assocsPos[0]], 1, assocs[1][assocsPos[1]], 0))
                {
                    var centreBegin = Math.Min(assocs[0][assocsPos[0]].Begin(1), assocs[1][assocsPos[1]].Begin(0));
                    var centreEnd = Math.Max(assocs[0][assocsPos[0]].End(1), assocs[1][assocsPos[1]].End(0));
                    var begins = new int[]
                    {
                        assocs[0][assocsPos[0]].Begin(0),
                        assocs[1][assocsPos[1]].Begin(1)
                    };
                    var ends = new int[]
                    {
                        assocs[0][assocsPos[0]].End(0),
                        assocs[1][assocsPos[1]].End(1)
                    };
                    assocsPos[0]++;
                    assocsPos[1]++;
                    // Absorbs the next change from either list while its centre range overlaps the
                    // cluster, trying list 0 first, widening centreEnd and moving that side's end.
                    // Example: centre ranges 2 to 4 and 3 to 6 give 2 to 6, and a change at 6 to 8
                    // then joins, giving 2 to 8.
                    while (true)
                    {
                        var more = new bool[]
                        {
                            assocsPos[0] < assocsLength[0],
                            assocsPos[1] < assocsLength[1]
                        };
                        if (more[0] && TextComparisonResults.overlaps(assocs[0][assocsPos[0]], 1, centreBegin, centreEnd))
                        {
                            centreEnd = Math.Max(assocs[0][assocsPos[0]].End(1), centreEnd);
                            ends[0] = assocs[0][assocsPos[0]].End(0);
                            assocsPos[0]++;
                        }
                        else if (more[1] && TextComparisonResults.overlaps(assocs[1][assocsPos[1]], 0, centreBegin, centreEnd))
                        {
                            centreEnd = Math.Max(assocs[1][assocsPos[1]].End(0), centreEnd);
                            ends[1] = assocs[1][assocsPos[1]].End(1);
                            assocsPos[1]++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    var counts = new int[]
                    {
                        ends[0] - begins[0],
                        ends[1] - begins[1]
                    };
                    // Both outer files changed the cluster. If they have the same line count and
                    // every line is equal under exact comparison, line endings included, the two
                    // changes agree.
                    var differs = true;
                    if (counts[0] == counts[1])
                    {
                        differs = false;
                        for (var i = 0; i < counts[0]; i++)
                        {
                            var line = this.m_lines[0][i + begins[0]];
                            var exampleLine = this.m_lines[2][i + begins[1]];
                            var lineBuffer = this.m_buffers[0];
                            var exampleBuffer = this.m_buffers[2];
                            differs = !SequenceUtilities.SameLineContent(null, line, lineBuffer, exampleLine, exampleBuffer);
                            if (differs)
                            {
                                break;
                            }
                        }
                    }

                    if (differs)
                    {
                        // Differing outcomes yield a conflict action carrying the file 0, centre
                        // and file 2 ranges.
                        list.Add(new ThreeWayMergeAction(begins[0], ends[0], centreBegin, centreEnd, begins[1], ends[1]));
                        conflictCount++;
                    }
                    else
                    {
                        // Agreeing outcomes yield one action whose lines come from file 0, which
                        // here equal file 2's lines.
                        list.Add(new ThreeWayMergeAction(0, begins[0], counts[0], centreBegin, centreEnd - centreBegin));
                    }
                }
                else
                {
                    if (bothHaveMore)
                    {
                        var centreBegins = new int[]
                        {
                            assocs[0][assocsPos[0]].Begin(1),
                            assocs[1][assocsPos[1]].Begin(0)
                        };
                        // Without overlap, the change with the smaller centre start goes first;
                        // otherwise list 1's change goes first.
                        if (centreBegins[0] < centreBegins[1])
                        {
                            hasMore[1] = false;
                        }
                        else
                        {
                            hasMore[0] = false;
                        }
                    }

                    if (hasMore[0])
                    {
                        // A one-sided change becomes an action tagged 0 or 2 for its source file,
                        // with its begin and count in that file and in the centre.
                        list.Add(new ThreeWayMergeAction(0, assocs[0][assocsPos[0]].Begin(0), assocs[0][assocsPos[0]].Count(0), assocs[0][assocsPos[0]].Begin(1), assocs[0][assocsPos[0]].Count(1)));
                        assocsPos[0]++;
                    }
                    else if (hasMore[1])
                    {
                        list.Add(new ThreeWayMergeAction(2, assocs[1][assocsPos[1]].Begin(1), assocs[1][assocsPos[1]].Count(1), assocs[1][assocsPos[1]].Begin(0), assocs[1][assocsPos[1]].Count(0)));
                        assocsPos[1]++;
                    }
                }
            }

            return list.ToArray();
        }

        public override string ToString()
        {
            // Lists the associations of the first pair, then the second, on separate lines.
            return $"First pair: {m_bufferPairs[0].Associations}\nSecond pair: {m_bufferPairs[1].Associations}";
        }
    }
}
