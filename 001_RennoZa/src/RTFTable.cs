using System;
using System.Text;

namespace RennoZa
{
    /// <summary>
    /// RTF tables of n equal columns across the page: RTFHeader opens the table's group and defines the
    /// first row, RTFBetweenRows defines each next row, RTFRow writes a row's cells, RTFFooter ends the table
    /// (the caller closes the group).
    /// </summary>
    public class RTFTable
    {
        private const int PageWidth = 9360;

        /// <summary>
        /// Right cell edges are cumulative, computed as PageWidth * i / nColumns. The
        /// multiplication comes first so rounding never builds up: 7 columns give 1337, 2674 and so
        /// on, and the last edge is always exactly 9360. Zero columns write no cells.
        /// </summary>
        private static string RowDefinition(int nColumns)
        {
            StringBuilder lcRow = new StringBuilder("\\trowd\\trgaph108\\trleft-108");
            for (int i = 1; i <= nColumns; i++)
            {
                lcRow.Append("\\clbrdrt\\brdrs\\brdrw10\\clbrdrl\\brdrs\\brdrw10\\clbrdrb\\brdrs\\brdrw10\\clbrdrr\\brdrs\\brdrw10\\cellx" + (PageWidth * i / nColumns));
            }
            return lcRow.Append(" ").ToString();
        }

        public static string RTFHeader(int nColumns)
        {
            return "{" + RowDefinition(nColumns);
        }

        public static string RTFBetweenRows(int nColumns)
        {
            return RowDefinition(nColumns);
        }

        /// <summary>
        /// Cells past the end of aCells, or null cells, print empty. Entries beyond nColumns are
        /// ignored, so a row always has exactly nColumns \cell marks to match its row definition.
        /// </summary>
        public static string RTFRow(int nColumns, string[] aCells)
        {
            StringBuilder lcRow = new StringBuilder("\\pard\\intbl ");
            for (int i = 0; i < nColumns; i++)
            {
                lcRow.Append(i < aCells.Length && aCells[i] != null ? aCells[i] : "");
                lcRow.Append("\\cell ");
            }
            return lcRow.Append("\\row ").ToString();
        }

        public static string RTFFooter(int nColumns)
        {
            return "\\pard ";
        }
    }
}
