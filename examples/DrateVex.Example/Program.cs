/*
 * Runs the download and upload paths end to end from the console. It needs the email and password
 * as its first two arguments; with fewer, indexing args throws. The settings choose the test or
 * production API URL, and a failed login ends the run with exit code 1. A new workbook's first
 * sheet gets the SheetNames.Main name and the column headers. The sheet is then filled from the
 * synced database, edited and uploaded back, with the database kept open across both steps.
 */
using System;
using System.Linq;
using DrateVex.Core;
using DrateVex.Core.EntityLogic;
using DrateVex.Core.EntityLogic.Annotations;
using DrateVex.Core.Helpers;
using DrateVex.Core.InternalDatabase;
using DrateVex.Core.Models;
using Evnovo.Api.Http;
using Evnovo.Api.Model.Annotations;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Office.Interop.Excel;

namespace DrateVex.Example
{
    /// <summary>
    /// Does Excel's and the ribbon's part on a machine without them: logs in to the Evnovo
    /// stand-in, downloads every project's points and forms into a stand-in sheet, edits the sheet
    /// and uploads it, as the add-in's windows do.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GlobalContext.Settings = Settings.Load();
            var apiUrl = GlobalContext.Settings.IsProductionEnvironment ? GlobalContext.ProductionApiUrl : GlobalContext.TestApiUrl;
            var api = GlobalContext.ApiRequest = new ApiRequest(args[0], args[1], GlobalContext.ApiRequesterId, GlobalContext.ApiVersion, apiUrl, NullLogger.Instance);
            // A null user means the login failed, and nothing after this point runs.
            if (api.Login().Result == null)
            {
                Console.WriteLine("Username and/or Password are incorrect!");
                return 1;
            }

            Worksheet sheet = new Application().Workbooks.Add().Worksheets.First();
            sheet.Name = SheetNames.Main;
            var logic = new NoteBaseLogic(api, GlobalContext.Settings.LinkToCategoriesYes);
            int numColumns = logic.ColumnCount();
            // A single header row: SetRow fills row 0 of this 0-based array, which lands in sheet
            // row 1.
            object[,] headers = new object[1, numColumns];
            Excel.SetRow(headers, 0, logic.ColumnHeaders());
            sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, numColumns]].Value2 = headers;

            using (var db = new Database(Database.BuildDefaultPath(api.CurrentUser.Alias)))
            {
                var sync = new SyncLogic(api, new CancelationToken());
                // The first pass, with no project ids, fills db.Projects. The second pass can then
                // sync the content of every project, as the download window's two steps do.
                sync.FullResyncDatabase(x => { }).Wait();
                sync.FullResyncDatabase(x => { }, db.Projects.FindAll().Select(x => x.Id).ToArray()).Wait();

                var entities = db.Notes.FindAll().Cast<NoteBase>().Concat(db.Forms.FindAll()).ToList();
                // The whole sheet, headers included, goes in. The merged rows come back and are
                // written from row 2, as in the download window.
                object[,] newData = new DownloadModule<NoteBase>(api, db, logic, x => { }).UpsertInSheet(Excel.GetRange(sheet, 1, 1, -1, numColumns).Value2, entities);
                Excel.GetRange(sheet, 2, 1, newData.GetLength(0), numColumns).Value2 = newData;
                Print("Downloaded:", sheet, numColumns);

                // Edit the first row's subject and add a point in the list of the first point row.
                int rows = Excel.GetRange(sheet, 1, 1).Rows.Count;
                // Row 2 is the first row under the headers. The Col constants are 0-based, hence
                // the +1 for Excel's 1-based Cells.
                sheet.Cells[2, NoteBaseLogic.ColSubject + 1].Value2 = sheet.Cells[2, NoteBaseLogic.ColSubject + 1].Value2 + " (edited)";
                // Searches rows 2 to rows. For example, with rows = 5, Enumerable.Range(2, 4)
                // gives 2, 3, 4 and 5. First throws InvalidOperationException when no row has the
                // type Point.
                int point = Enumerable.Range(2, rows - 1).First(x => sheet.Cells[x, NoteBaseLogic.ColType + 1].Value2 == "Point");
                object[,] newRow = new object[1, numColumns];
                // The values follow column order. The type is Point; project, list and status are
                // copied from the found row; the subject is new; and the first three columns stay
                // empty.
                Excel.SetRow(newRow, 0, new object[] { null, null, null, "Point", sheet.Cells[point, NoteBaseLogic.ColProject + 1].Value2, sheet.Cells[point, NoteBaseLogic.ColMeeting + 1].Value2, null, null, null, null, "New point from the example", sheet.Cells[point, NoteBaseLogic.ColStatus + 1].Value2 });
                // Written just below the last counted row, so it lands at row rows + 1.
                Excel.GetRange(sheet, rows + 1, 1, 1, numColumns).Value2 = newRow;

                Range range = Excel.GetRange(sheet, 1, 1, -1, numColumns);
                object[,] existingData = range.Value2;
                var upload = new UploadModule<NoteBase>(api, db, logic, x => { });
                upload.UploadToEvnovo(new CancelationToken(), existingData);
                // UploadToEvnovo works on the array, so writing the array back moves whatever it
                // changed onto the sheet.
                range.Value2 = existingData;

                Console.WriteLine($"{upload.CreatedEntities} created {upload.UpdatedEntities} updated {upload.Errors.Count} errors");
                foreach (var error in upload.Errors)
                {
                    Console.WriteLine($"Error on line {error.Line}: {error.Error.Message}");
                }
                Print("Uploaded:", sheet, numColumns);
            }
            return 0;
        }

        /// <summary>Prints the sheet's rows: id, version, code, type, project, list and subject.</summary>
        private static void Print(string title, Worksheet sheet, int numColumns)
        {
            Console.WriteLine(title);
            object[,] values = Excel.GetRange(sheet, 1, 1, -1, numColumns).Value2;
            for (int row = 1; row <= values.GetLength(0); row++)
            {
                // Value2 arrays are 1-based, so both row and column start at 1. The filter keeps
                // columns 1 to 6 plus the subject column. For example, if ColSubject were 10,
                // Range(1, 11) gives 1 to 11 and the filter keeps 1 to 6 and 11.
                Console.WriteLine(string.Join(" | ", Enumerable.Range(1, NoteBaseLogic.ColSubject + 1).Where(x => x < 7 || x == NoteBaseLogic.ColSubject + 1).Select(x => values[row, x])));
            }
        }
    }
}
