/*
 * Holds the styling a report uses as four parallel arrays, one entry per style slot: foreground
 * colour, background colour, font name and font size, each array with four entries. The properties
 * return the arrays themselves, so writing into one changes these options.
 */
namespace Ixmetia.Merge.Foundation
{
    public class ReportOptions
    {
        private int[] m_foregrounds;

        private int[] m_backgrounds;

        private string[] m_fonts;

        private int[] m_fontSizes;

        /// <summary>
        /// Every slot starts with the same foreground, font and size; only the background values
        /// differ between slots.
        /// </summary>
        public ReportOptions()
        {
            m_foregrounds = new int[]
            {
                0,
                0,
                0,
                0
            };
            m_backgrounds = new int[]
            {
                16777215,
                15984344,
                13756623,
                14339558
            };
            m_fonts = new string[]
            {
                "Courier",
                "Courier",
                "Courier",
                "Courier"
            };
            m_fontSizes = new int[]
            {
                10,
                10,
                10,
                10
            };
        }

        public int[] ForegroundColors
        {
            get
            {
                return m_foregrounds;
            }
        }

        public int[] BackgroundColors
        {
            get
            {
                return m_backgrounds;
            }
        }

        public string[] Fonts
        {
            get
            {
                return m_fonts;
            }
        }

        public int[] FontSizes
        {
            get
            {
                return m_fontSizes;
            }
        }
    }
}
