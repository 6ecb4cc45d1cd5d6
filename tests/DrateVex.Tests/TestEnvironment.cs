using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DrateVex.Core;
using DrateVex.Core.EntityLogic;
using DrateVex.Core.EntityLogic.Annotations;
using DrateVex.Core.InternalDatabase;
using DrateVex.Core.Helpers;
using Evnovo.Api.Http;
using Evnovo.Api.Model.Annotations;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Office.Interop.Excel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace DrateVex.Tests
{
    /// <summary>
    /// Points the application data folder and the Evnovo stand-in at a temporary folder, and puts
    /// the shipped Log.config where Logger looks for it, before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "DrateVex.Tests");

        [ModuleInitializer]
        internal static void Initialize()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("EVNOVO_STANDIN_DIR", Path.Combine(Root, "standin"));
            var programFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\DrateVex";
            Directory.CreateDirectory(programFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.config"), programFolder + "\\Log.config", true);
            Directory.CreateDirectory(Path.Combine(Root, "appdata", "DrateVex"));
        }

        /// <summary>A fresh copy of the sample service and an empty local database, logged in as its user.</summary>
        public static ApiRequest Login()
        {
            File.Delete(ServiceData.FilePath(GlobalContext.TestApiUrl));
            File.Delete(Database.BuildDefaultPath("demo"));
            var api = new ApiRequest("dana@evnovo.example", "demo-password", GlobalContext.ApiRequesterId, GlobalContext.ApiVersion, GlobalContext.TestApiUrl, NullLogger.Instance);
            api.Login().Wait();
            GlobalContext.ApiRequest = api;
            return api;
        }

        /// <summary>Resyncs every project, as the add-in's download does once the projects are ticked.</summary>
        public static void ResyncAll(CancelationToken abort = null)
        {
            var sync = new SyncLogic(GlobalContext.ApiRequest, abort ?? new CancelationToken());
            sync.FullResyncDatabase(x => { }).Wait();
            using (var db = OpenDatabase())
            {
                sync.FullResyncDatabase(x => { }, db.Projects.FindAll().Select(x => x.Id).ToArray()).Wait();
            }
        }

        public static Database OpenDatabase() => new Database(Database.BuildDefaultPath("demo"));

        /// <summary>The sheet "evnovo - points&amp;forms" of a new workbook, with the given header row.</summary>
        public static Worksheet NewSheet(string[] headers)
        {
            Worksheet sheet = new Application().Workbooks.Add().Worksheets.First();
            sheet.Name = SheetNames.Main;
            object[,] row = new object[1, headers.Length];
            for (int i = 0; i < headers.Length; i++) row[0, i] = headers[i];
            sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, headers.Length]].Value2 = row;
            return sheet;
        }

        /// <summary>Downloads every local point and form into the sheet, as DownloadViewModel does.</summary>
        public static void Download(Worksheet sheet, Database db, NoteBaseLogic logic)
        {
            int numColumns = logic.ColumnCount();
            var entities = db.Notes.FindAll().Cast<NoteBase>().Concat(db.Forms.FindAll()).ToList();
            object[,] result = new DownloadModule<NoteBase>(GlobalContext.ApiRequest, db, logic, x => { })
                .UpsertInSheet(Excel.GetRange(sheet, 1, 1, -1, numColumns).Value2, entities);
            Excel.GetRange(sheet, 2, 1, result.GetLength(0), numColumns).Value2 = result;
        }

        /// <summary>The sheet's row (1-based) as a 0-based array of its cells.</summary>
        public static object[] Row(Worksheet sheet, int row, int numColumns = 24)
        {
            object[,] values = Excel.GetRange(sheet, row, 1, 1, numColumns).Value2;
            return Enumerable.Range(1, numColumns).Select(x => values[1, x]).ToArray();
        }
    }
}
