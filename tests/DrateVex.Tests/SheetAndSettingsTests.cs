/*
 * Checks the sheet helpers of Excel against the in-memory stub: lookup by name, used ranges,
 * dates, filters and edit mode. It also checks the Settings file round trip, the logger writing to
 * its file and Launcher.Progress reporting each threshold. The settings and log tests use files
 * under the application data folder, which the test environment redirects.
 */
using System;
using System.IO;
using System.Linq;
using DrateVex.Core;
using DrateVex.Core.Common;
using DrateVex.Core.Models;
using DrateVex.UserInterface.Views;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace DrateVex.Tests
{
    public class SheetAndSettingsTests
    {
        [Fact]
        public void SheetHelpers()
        {
            var app = new Application();
            Workbook book = app.Workbooks.Add();
            Worksheet sheet = book.Worksheets.First();
            sheet.Name = SheetNames.Main;
            // A second sheet is added so that the lookup by name has more than one sheet to choose
            // from.
            book.Worksheets.Add();
            // This one value makes the used range reach row 50 and column 5, which the GetRange
            // calls below measure against.
            sheet.Cells[50, 5].Value2 = "last";
            Assert.Same(sheet, Excel.GetSheetByName(book, SheetNames.Main));
            Assert.Null(Excel.GetSheetByName(book, "EVNOVO - POINTS&FORMS"));

            var range = Excel.GetRange(sheet, 2, 1);
            // From row 2 to the last used row, 50, gives 49 rows, and the width is the 5 used
            // columns.
            Assert.Equal(new[] { 49, 5 }, new[] { range.Rows.Count, range.Columns.Count });
            range = Excel.GetRange(sheet, 2, 1, 3, 4);
            Assert.Equal(new[] { 3, 4 }, new[] { range.Rows.Count, range.Columns.Count });
            // A start below the last used row gives null rather than an empty range.
            Assert.Null(Excel.GetRange(sheet, 51, 1));

            // A double is taken as a date serial number. Null stays null, and text that is not a
            // number throws with this message.
            Assert.Equal(new DateTime(2026, 12, 14), Excel.ConvertDate(46370.0));
            Assert.Null(Excel.ConvertDate(null));
            Assert.Equal("Incorrect due date", Assert.Throws<FormatException>(() => Excel.ConvertDate("tomorrow")).Message);

            sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, 2]].AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);
            var filter = sheet.AutoFilter;
            // RefreshFilters must leave the filter mode on, with a new filter object in place of
            // the old one.
            Excel.RefreshFilters(sheet, 5);
            Assert.True(sheet.AutoFilterMode);
            Assert.NotSame(filter, sheet.AutoFilter);

            // ExitEditMode leaves Interactive as it found it, whether true or false.
            Excel.ExitEditMode(app);
            Assert.True(app.Interactive);
            app.Interactive = false;
            Excel.ExitEditMode(app);
            Assert.False(app.Interactive);
        }

        [Fact]
        public void SettingsSaveThenLoadGivesTheSavedValuesAndNoFileTheDefaults()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrateVex", "settings.xml");
            // With no settings file, Load must give the defaults.
            File.Delete(file);
            var defaults = Settings.Load();
            Assert.Equal(new[] { true, true, false, true, false, false }, new[] { defaults.IsRemember, defaults.IsProductionEnvironment, defaults.IsTestingEnvironment, defaults.LinkToCategoriesYes, defaults.LinkToCategoriesNo, defaults.DebugMode });

            Settings.Save(new Settings { Email = "dana@evnovo.example", Password = "secret", IsTestingEnvironment = true, LinkToCategoriesNo = true, DebugMode = true });
            // The password must not appear as plain text in the file, yet Load gives it back.
            Assert.DoesNotContain("secret", File.ReadAllText(file));
            var loaded = Settings.Load();
            // IsRemember and the production flag were not set on the saved object, and they come
            // back false, unlike the no-file defaults.
            Assert.Equal(new object[] { "dana@evnovo.example", "secret", false, false, true, false, true, true }, new object[] { loaded.Email, loaded.Password, loaded.IsRemember, loaded.IsProductionEnvironment, loaded.IsTestingEnvironment, loaded.LinkToCategoriesYes, loaded.LinkToCategoriesNo, loaded.DebugMode });
        }

        [Fact]
        public void AWriteLogLineReachesTheLogFile()
        {
            var line = "log line " + Guid.NewGuid();
            Logger.WriteLog(LogLevelL4N.Warn, line);
            var log = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\DrateVex\\LogData\\DrateVex.log";
            // ReadWrite sharing lets the file be read while the logger may still hold it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("WARN  DrateVex.Core.Common.Logger - " + line, reader.ReadToEnd());
            }
        }

        [Fact]
        public void ProgressReportsEachTargetOnceWhileThePercentageStaysOnIt()
        {
            var progress = new Launcher.Progress(1000);
            var reported = new System.Collections.Generic.List<int>();
            for (int i = 0; i < 1000; i++)
            {
                progress.Inc();
                // Check runs after every one of the 1000 steps, so a percentage stays on a target
                // over several calls, yet each target must be reported once.
                progress.Check(new[] { 25, 50, 100 }, reported.Add);
            }
            Assert.Equal(new[] { 25, 50, 100 }, reported);
        }
    }
}
