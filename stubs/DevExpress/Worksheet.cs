// Stand-in for DevExpress's spreadsheet (DevExpress.Spreadsheet): worksheets, cells, search and
// pictures, over ClosedXML. Row and column indexes are 0-based; picture geometry is in centimetres.
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace DevExpress.Spreadsheet
{
    public enum SearchBy
    {
        ByRows
    }

    public enum SearchIn
    {
        Values
    }

    public class SearchOptions
    {
        public SearchBy SearchBy { get; set; }
        public SearchIn SearchIn { get; set; }
        public bool MatchEntireCellContents { get; set; }
    }

    public class CellValue
    {
        private object mValue;

        private CellValue(object value)
        {
            mValue = value;
        }

        public static implicit operator CellValue(string value)
        {
            return value == null ? null : new CellValue(value);
        }

        public static implicit operator CellValue(DateTime value)
        {
            return new CellValue(value);
        }

        internal void WriteTo(IXLCell cell)
        {
            if (mValue is DateTime)
                cell.SetValue((DateTime)mValue);
            else
                cell.SetValue((string)mValue);
        }

        public override string ToString()
        {
            return mValue.ToString();
        }
    }

    public class Cell
    {
        private IXLCell mCell;

        internal Cell(IXLCell cell)
        {
            mCell = cell;
        }

        public int RowIndex
        {
            get { return mCell.Address.RowNumber - 1; }
        }

        public int ColumnIndex
        {
            get { return mCell.Address.ColumnNumber - 1; }
        }

        /// <summary>
        /// The cell's text; setting null empties the cell.
        /// </summary>
        public CellValue Value
        {
            // Reading gives the cell's displayed text as a string value, so a date comes back as
            // text. DevExpress differs: its CellValue keeps the cell's type.
            get { return mCell.GetFormattedString(); }
            set
            {
                if (value == null)
                    mCell.Clear(XLClearOptions.Contents);
                else
                    value.WriteTo(mCell);
            }
        }
    }

    public class CellRange
    {
        internal IXLRange Range;

        internal CellRange(IXLRange range)
        {
            Range = range;
        }

        /// <summary>
        /// The cells, row by row, whose text contains the given text.
        /// </summary>
        public IEnumerable<Cell> Search(string text)
        {
            return Search(text, new SearchOptions());
        }

        public IEnumerable<Cell> Search(string text, SearchOptions options)
        {
            return Range.CellsUsed()
                .Where(c => options.MatchEntireCellContents ? c.GetFormattedString() == text : c.GetFormattedString().Contains(text))
                .Select(c => new Cell(c))
                .ToList();
        }
    }

    public class Picture
    {
        public float Left { get; internal set; }
        public float Top { get; internal set; }
        public float Width { get; internal set; }
        public float Height { get; internal set; }
    }

    public class Row
    {
        private IXLWorksheet mSheet;
        private int mRow;

        internal Row(IXLWorksheet sheet, int row)
        {
            mSheet = sheet;
            mRow = row;
        }

        public Cell this[string column]
        {
            get { return new Cell(mSheet.Cell(mRow + 1, column)); }
        }
    }

    public class RowCollection
    {
        private IXLWorksheet mSheet;

        internal RowCollection(IXLWorksheet sheet)
        {
            mSheet = sheet;
        }

        public Row this[int index]
        {
            get { return new Row(mSheet, index); }
        }
    }

    public class WorksheetRangeProvider
    {
        private IXLWorksheet mSheet;

        internal WorksheetRangeProvider(IXLWorksheet sheet)
        {
            mSheet = sheet;
        }

        public CellRange FromLTRB(int leftColumnIndex, int topRowIndex, int rightColumnIndex, int bottomRowIndex)
        {
            return new CellRange(mSheet.Range(topRowIndex + 1, leftColumnIndex + 1, bottomRowIndex + 1, rightColumnIndex + 1));
        }
    }

    public class PictureCollection
    {
        // Screen pixels at 96 dpi, in centimetres.
        private const double CmPerPixel = 2.54 / 96;

        private IXLWorksheet mSheet;

        internal PictureCollection(IXLWorksheet sheet)
        {
            mSheet = sheet;
        }

        /// <summary>
        /// Places the picture at the range's top left cell and sizes it to fill the range, keeping
        /// its proportions when lockAspectRatio is set.
        /// </summary>
        public Picture AddPicture(string fileName, CellRange range, bool lockAspectRatio)
        {
            IXLRangeAddress a = range.Range.RangeAddress;
            double boxWidth = 0, boxHeight = 0;
            for (int c = a.FirstAddress.ColumnNumber; c <= a.LastAddress.ColumnNumber; c++) boxWidth += ColumnPixels(c);
            for (int r = a.FirstAddress.RowNumber; r <= a.LastAddress.RowNumber; r++) boxHeight += RowPixels(r);

            IXLPicture p = mSheet.AddPicture(fileName).MoveTo(mSheet.Cell(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber));
            double sx = boxWidth / p.OriginalWidth;
            double sy = boxHeight / p.OriginalHeight;
            if (lockAspectRatio) sx = sy = Math.Min(sx, sy);
            p.WithSize((int)Math.Round(p.OriginalWidth * sx), (int)Math.Round(p.OriginalHeight * sy));

            double left = 0, top = 0;
            for (int c = 1; c < a.FirstAddress.ColumnNumber; c++) left += ColumnPixels(c);
            for (int r = 1; r < a.FirstAddress.RowNumber; r++) top += RowPixels(r);
            return new Picture
            {
                Left = (float)(left * CmPerPixel),
                Top = (float)(top * CmPerPixel),
                Width = (float)(p.Width * CmPerPixel),
                Height = (float)(p.Height * CmPerPixel)
            };
        }

        /// <summary>
        /// Places the picture at the given position, anchored to the cell under its top left corner.
        /// </summary>
        public Picture AddPicture(string fileName, float left, float top, float width, float height)
        {
            // Positions and sizes are always read as centimetres in this stub, whatever
            // Workbook.Unit is set to. DevExpress measures them in the workbook's Unit.
            double x = left / CmPerPixel, y = top / CmPerPixel;
            int column = 1, row = 1;
            for (; x >= ColumnPixels(column); column++) x -= ColumnPixels(column);
            for (; y >= RowPixels(row); row++) y -= RowPixels(row);
            mSheet.AddPicture(fileName)
                .MoveTo(mSheet.Cell(row, column), (int)x, (int)y)
                .WithSize((int)Math.Round(width / CmPerPixel), (int)Math.Round(height / CmPerPixel));
            return new Picture { Left = left, Top = top, Width = width, Height = height };
        }

        // Column widths are in characters of the default font, 7 pixels each plus 5 of padding.
        private double ColumnPixels(int column)
        {
            return mSheet.Column(column).Width * 7 + 5;
        }

        // Row heights are in points.
        private double RowPixels(int row)
        {
            return mSheet.Row(row).Height * 96 / 72;
        }
    }

    public class Worksheet
    {
        private IXLWorksheet mSheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            mSheet = sheet;
            Rows = new RowCollection(sheet);
            Range = new WorksheetRangeProvider(sheet);
            Pictures = new PictureCollection(sheet);
        }

        public RowCollection Rows { get; private set; }
        public WorksheetRangeProvider Range { get; private set; }
        public PictureCollection Pictures { get; private set; }

        public Cell this[int rowIndex, int columnIndex]
        {
            get { return new Cell(mSheet.Cell(rowIndex + 1, columnIndex + 1)); }
        }

        public CellRange GetUsedRange()
        {
            return new CellRange(mSheet.RangeUsed());
        }
    }
}
