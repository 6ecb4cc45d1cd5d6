/*
 * Merges a list of entities into a sheet held as a two-dimensional array, and also filters rows
 * out of a sheet. UpsertInSheet checks the header row first. ReadSheet then indexes the existing
 * rows by the Guid in their first column and finds where the data ends. UpsertData copies the
 * sheet and writes each entity over its matched row or after the last filled one. GuidRowMapping
 * and NextFreeRow carry ReadSheet's results to UpsertData, so the read must come first.
 */
using Evnovo.Api.Http;
using Evnovo.Api.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DrateVex.Core.EntityLogic
{
    public class DownloadModule<T> where T : Entity
    {
        EntityLogicInterface<T> EntityInterface;
        Action<string> ProgressCallback;
        Database Database;
        ApiRequest ApiInstance;

        /// <summary>
        /// Maps each entity id to the sheet row it was found in; if a Guid appears twice, the later
        /// row wins.
        /// </summary>
        Dictionary<Guid, int> GuidRowMapping;
        /// <summary>
        /// Holds one past the last row with any value, so blank rows between filled ones are not
        /// reused. UpsertData hands this row to each entity that has no row and then advances it.
        /// </summary>
        int NextFreeRow = 0;
        int NumColumns = 0;

        public DownloadModule(ApiRequest apiInstance, Database database, EntityLogicInterface<T> entityInterface, Action<string> progressCallback)
        {
            this.ApiInstance = apiInstance;
            this.GuidRowMapping = new Dictionary<Guid, int>();
            this.Database = database;
            this.EntityInterface = entityInterface;
            this.ProgressCallback = progressCallback;
            // The column count is read once here and fixes the width of every row read and
            // written.
            this.NumColumns = this.EntityInterface.ColumnCount();
            this.NextFreeRow = 0;
        }

        /// <summary>
        /// The input is addressed from index 1, with the header in row 1. The steps must run in
        /// this order because UpsertData relies on the row index that ReadSheet builds.
        /// </summary>
        public object[,] UpsertInSheet(object[,] sheetContent, List<T> newData)
        {
            ProgressCallback("3. Check headers");
            if (CheckSheet(sheetContent))
            {
                ProgressCallback("3. Read data");
                ReadSheet(sheetContent);

                ProgressCallback("3. Insert in sheet");
                return UpsertData(sheetContent, newData);
            }
            else
            {
                throw new Exception(Translation.SHEET_NOT_COMPATIBLE);
            }
        }

        /// <summary>
        /// Rows with no value at all are dropped without being converted. Every other row is turned
        /// into an entity and kept only if the predicate returns false, and the kept rows are
        /// packed together. For example, with five rows where the second is empty and the fourth is
        /// marked for deletion, three rows come back.
        /// </summary>
        public object[,] CleanSheet(object[,] sheetContent, Func<T, bool> checkIfMustDelete)
        {
            ProgressCallback("4. Clean data");
            var newRows = new List<object[]>();

            for (int ind_row = 0; ind_row <= sheetContent.GetLength(0) - 1; ind_row++)
            {
                var rowValues = Enumerable.Range(0, sheetContent.GetLength(1)).Select(x => sheetContent[ind_row, x]).ToArray();
                if (rowValues.Where(v => v != null).Count() > 0)
                {
                    var toDelete = EntityInterface.FromExcelRow(Database, rowValues);
                    if (!checkIfMustDelete(toDelete))
                    {
                        // Keep nonempty rows that must not be deleted
                        newRows.Add(rowValues);
                    }
                }
            }

            var newContent = new object[newRows.Count, sheetContent.GetLength(1)];

            for (int ind_row = 0; ind_row < newRows.Count; ind_row++)
            {
                var row = newRows[ind_row];
                for (int ind_col = 0; ind_col < row.Length; ind_col++) newContent[ind_row, ind_col] = row[ind_col];
            }

            return newContent;
        }

        /// <summary>
        /// Every sheet column must match the expected header in order; a sheet wider or narrower
        /// than the header list fails.
        /// </summary>
        bool CheckSheet(object[,] sheetContent)
        {
            var headerColumns = EntityInterface.ColumnHeaders();
            if (sheetContent.GetLength(1) < headerColumns.Count()) return false;

            for (int ind_col = 0; ind_col < sheetContent.GetLength(1); ind_col++)
            {
                // Sheet column ind_col + 1 of header row 1 is compared with header ind_col. The
                // dynamic cast lets the cell be compared by its run-time type.
                if (ind_col >= headerColumns.Count() || (dynamic)sheetContent[1, ind_col + 1] != headerColumns[ind_col])
                {
                    return false;
                }
            }

            return true;
        }

        void ReadSheet(object[,] sheetContent)
        {
            // Starting at 2 means that, in a sheet holding only the header, the first new entity
            // goes right after it.
            NextFreeRow = 2;

            for (int ind_row = 2; ind_row <= sheetContent.GetLength(0); ind_row++)
            {
                dynamic[] row = new dynamic[NumColumns];

                for (int ind_col = 0; ind_col < NumColumns; ind_col++)
                {
                    row[ind_col] = sheetContent[ind_row, ind_col + 1];
                }

                // A null first cell becomes an empty string, which fails to parse, so rows without
                // an id stay unmapped.
                if (Guid.TryParse(row[0] ?? "", out Guid entityId))
                {
                    GuidRowMapping[entityId] = ind_row;
                }

                // For a sheet with rows 2 to 6 and values only in rows 2 and 4, NextFreeRow ends
                // at 5.
                if (row.ToList().FirstOrDefault((x) => x != null) != null)
                {
                    NextFreeRow = ind_row + 1;
                }
            }
        }

        object[,] UpsertData(object[,] sheetContent, List<T> newData)
        {
            // A fully filled sheet of 10 rows gives NextFreeRow 11. Three unmatched entities then
            // take rows 11 to 13, stored at indexes 9 to 11, in an array of max(14, 10) = 14 rows.
            var newContent = new object[Math.Max(NextFreeRow + newData.Count(), sheetContent.GetLength(0)), NumColumns];

            ProgressCallback("3. Insert in sheet: Read existing");
            for (int ind_row = 2; ind_row <= sheetContent.GetLength(0); ind_row++)
            {
                for (int ind_col = 1; ind_col <= sheetContent.GetLength(1); ind_col++)
                {
                    // Sheet row r lands at index r - 2, so the header row is not copied.
                    newContent[ind_row - 2, ind_col - 1] = sheetContent[ind_row, ind_col];
                }
            }

            ProgressCallback("3. Insert in sheet: Add new");
            var total = newData.Count();
            for (int ind_row = 0; ind_row < total; ind_row++)
            {
                var element = newData[ind_row];
                // Reports progress on every 50th entity, starting with the first.
                if (ind_row % 50 == 0) { ProgressCallback($"3. Insert in sheet: Add new ({ind_row} / {total})"); }

                // Called on each entity before it is converted to a row.
                EntityInterface.LocalPathToLoad(Database, element);

                var row = GuidRowMapping.GetValueOrDefault(element.Id, -1);

                if (row == -1)
                {
                    row = NextFreeRow++;
                }

                Excel.SetRow(newContent, row - 2, EntityInterface.ToExcelRow(Database, element));

                // Each written entry of the caller's list is replaced with default(T).
                newData[ind_row] = default(T);
            }
            return newContent;
        }

    }
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns defaultValue when the dictionary or the key is null or the key is absent.
        /// UpsertData passes -1 to mark an entity that has no existing row.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(
            this IDictionary<TKey, TValue> dic,
            TKey key,
            TValue defaultValue = default(TValue))
        {
            TValue value;
            return dic != null && key != null && dic.TryGetValue(key, out value)
                ? value
                : defaultValue;
        }
    }
}
