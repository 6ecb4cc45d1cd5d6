/*
 * Static helpers for Excel interop calls. ExitEditMode forces Excel to leave cell edit mode.
 * GetRange builds a block of cells sized from the sheet's used range. SetRow, ConvertDate and
 * GetSheetByName handle plain values and lookups. RefreshFilters clears the header-row AutoFilter
 * and puts it back.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Windows.Forms;

namespace DrateVex.Core
{
    public class Excel
    {
        /// <summary>
        /// Forces the cell into edit mode and then exit so 
        /// that the result of a udf is shown immediately.
        /// </summary>
        public static void ExitEditMode(Microsoft.Office.Interop.Excel.Application app)
        {
            // Captured first so that this window can be reactivated at the end, whichever way edit
            // mode was left.
            var window = app.ActiveWindow;

            // Returns without touching the window when Excel is already non-interactive.
            if (!app.Interactive)
            {
                return;
            }

            // If toggling Interactive throws, the fallback sends Enter to commit the edit. It then
            // reselects the cell captured before the keystroke, in case Enter moved the selection.
            try
            {
                // brute force approach to regain interactivity
                app.Interactive = false;
                app.Interactive = true;
            }
            catch
            {
                Range cell = app.ActiveCell;
                // Flush processes pending messages before the Enter keystroke is sent.
                SendKeys.Flush();
                SendKeys.SendWait("{ENTER}");
                cell.Select();
            }

            window.Activate();
        }

        public static Range GetRange(
            Worksheet sheet,
            int startRow, int startCol,
            int rangeHeight = -1, int maxWidth = int.MaxValue)
        {
            dynamic start = sheet.Cells[startRow, startCol];

            // A height of -1 means "to the last used row": with 10 used rows and startRow 2,
            // height becomes 9, covering rows 2 to 10.
            if (rangeHeight == -1)
            {
                rangeHeight = sheet.UsedRange.Rows.Count - startRow + 1;
            }

            // A zero height yields null, not a range, so callers must check.
            if (rangeHeight == 0)
            {
                return null;
            }

            // Width counts from startCol: with 5 used columns and maxWidth 3, a range starting at
            // column 1 ends at column 3.
            var width = Math.Min(sheet.UsedRange.Columns.Count, maxWidth);

            dynamic end = sheet.Cells[startRow + rangeHeight - 1, startCol + width - 1];
            Range range = sheet.Range[start, end];
            return range;
        }

        /// <summary>
        /// Copies the values into one row of the matrix
        /// </summary>
        public static void SetRow(object[,] arr, int row, object[] values)
        {
            // Fills columns 0 to values.Length - 1 of the given row; arr needs at least that many
            // columns.
            for (int i = 0; i < values.Length; i++)
            {
                arr[row, i] = values[i];
            }
        }

        public static DateTime? ConvertDate(dynamic value)
        {
            // A string in a date cell is rejected, and null means an empty cell; any other value
            // is treated as an OLE Automation date number.
            bool valueIsIncorrect = value != null && value is string;

            if (valueIsIncorrect)
            {
                throw new FormatException("Incorrect due date");
            }

            if (value != null)
            {
                return DateTime.FromOADate(value);
            }

            return null;
        }

        public static Worksheet GetSheetByName(Workbook wb, string name)
        {
            // Returns the first sheet whose name matches exactly, case included, or null.
            foreach (Worksheet s in wb.Worksheets)
            {
                if (s.Name == name)
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Refreshes all filters on the sheet.
        /// Extends the area of the filters.
        /// </summary>
        public static void RefreshFilters(Worksheet sheet, int numColumns)
        {
            // Clears any active filter criteria before the filter is removed and rebuilt.
            if (sheet.AutoFilter != null)
            {
                sheet.AutoFilter.ShowAllData();
            }

            // Header row 1 from column 1 to column numColumns.
            Range filteredRange = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, numColumns]];

            // Drop existing filters if any
            sheet.AutoFilterMode = false;

            // Field 1 with no criteria adds the dropdown buttons without hiding any rows; the last
            // argument keeps those dropdowns visible.
            filteredRange.AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);
        }

        public static void ProtectSheet(Worksheet sheet)
        {
        }

        public static void UnprotectSheet(Worksheet sheet)
        {
        }

        #region Private methods

        private static string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = ((dividend - modulo) / 26);
            }

            return columnName;
        }

        #endregion
    }
}
