// Stand-in for DevExpress's spreadsheet (DevExpress.Spreadsheet): the workbook, over ClosedXML.
using System;
using ClosedXML.Excel;

namespace DevExpress.Office
{
    public enum DocumentUnit
    {
        Centimeter
    }
}

namespace DevExpress.Spreadsheet
{
    public class Workbook : IDisposable
    {
        private XLWorkbook mBook;

        /// <summary>
        /// Picture positions and sizes are given in this unit; centimetres are the one unit here.
        /// </summary>
        public DevExpress.Office.DocumentUnit Unit { get; set; }

        public WorksheetCollection Worksheets { get; private set; }

        /// <summary>
        /// Loads an .xlsx file; false when it cannot be read as one.
        /// </summary>
        public bool LoadDocument(string fileName)
        {
            try
            {
                mBook = new XLWorkbook(fileName);
                Worksheets = new WorksheetCollection(mBook);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SaveDocument(string fileName)
        {
            mBook.SaveAs(fileName);
        }

        public void Dispose()
        {
            if (mBook != null) mBook.Dispose();
        }
    }

    public class WorksheetCollection
    {
        private XLWorkbook mBook;

        internal WorksheetCollection(XLWorkbook book)
        {
            mBook = book;
        }

        public Worksheet this[int index]
        {
            get { return new Worksheet(mBook.Worksheet(index + 1)); }
        }
    }
}
