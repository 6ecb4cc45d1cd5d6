/*
 * Uploads the rows of the workbook's main sheet as NoteBase entities through an upload dialog. On
 * load it rebuilds the user's local database with a full resync. It then reads the sheet, resyncs
 * again for only the projects named in the sheet, uploads the rows on a worker task, writes the
 * changed array back to the sheet and shows the results in dialogs. Closing the view protects the
 * sheet again and disposes the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using DrateVex.Core;
using DrateVex.Core.EntityLogic.Annotations;
using Evnovo.Api.Model.Annotations;
using Evnovo.Api.Http.Utils;
using DrateVex.Core.InternalDatabase;
using DrateVex.Core.SheetLogic;
using DrateVex.Core.SheetLogic.Modules;
using DrateVex.Core.EntityLogic;
using Evnovo.Api.Model.Projects;

namespace DrateVex.UserInterface.ViewModels
{
    public class UploadViewModel : BaseViewModel
    {

        /// <summary>
        /// Excel instance whose active workbook is read on load and again on close.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application ExcelApp;
        /// <summary>
        /// Replaced by a new instance before the second resync, and disposed in BeforeCloseAction.
        /// </summary>
        public Database Db { get; private set; }

        /// <summary>
        /// Passes requireLogged to the base view model, and the code below reads
        /// GlobalContext.ApiRequest.CurrentUser.Alias to find the database path.
        /// </summary>
        public UploadViewModel(Microsoft.Office.Interop.Excel.Application application) : base(requireLogged: true) 
        {
            ExcelApp = application;
        }
        /// <summary>
        /// Declared async void, so callers cannot await it, and exceptions not caught in the try
        /// blocks below go unobserved. Every error path returns after its dialog without calling
        /// CloseAction.
        /// </summary>
        public override async void LoadedAction(object param)
        {
            IsBusy = true;
            LoadingText = "Uploading data: Refresh project list";

            // first, refresh database

            try
            {
                Db = new Database(Database.BuildDefaultPath(GlobalContext.ApiRequest.CurrentUser.Alias));
                SyncLogic syncLogic = new SyncLogic(GlobalContext.ApiRequest, AbortToken);
                // LoadingTextSetLoadingProjects ignores its text argument, so this stage always
                // shows the same fixed message.
                await syncLogic.FullResyncDatabase(this.LoadingTextSetLoadingProjects);
            }
            catch (ApiException e)
            {
                await OpenDialog("API error", e.Code);
                return;
            }
            catch (Exception e)
            {
                await OpenDialog("Error", e.Message);
                return;
            }

            // A cancel during the first sync stops here, before the sheet is touched or
            // unprotected.
            if (AbortToken.Cancel) { return; }

            // upload sheet

            Worksheet exportSheet = Excel.GetSheetByName(ExcelApp.ActiveWorkbook, SheetNames.Main);

            if (exportSheet != null)
            {
                LoadingText = "Uploading data: Start";

                // A second handle on the same per-user path, separate from Db. The UploadModule
                // below receives this one.
                using (Database db = new Database(Database.BuildDefaultPath(GlobalContext.ApiRequest.CurrentUser.Alias)))
                {
                    NoteBaseLogic logic = new NoteBaseLogic(GlobalContext.ApiRequest, GlobalContext.Settings.LinkToCategoriesYes);
                    // Unprotected so the filters can be refreshed and the upload results written
                    // back. BeforeCloseAction protects it again.
                    Excel.UnprotectSheet(exportSheet);
                    Excel.RefreshFilters(exportSheet, logic.ColumnCount());

                    LoadingText = "Uploading data: Read existing values";

                    Range rg = Excel.GetRange(exportSheet, 1, 1, -1, logic.ColumnCount());

                    // Row 1 is part of the array, which is why the project loop starts at row 2.
                    object[,] existingData = rg.Value2;

                    HashSet<string> projectNames = new HashSet<string>();

                    for (int i = 2; i <= existingData.GetLength(0); i++)
                    {
                        // Value2 read from a multi-cell range is a 1-based array; the loop reads
                        // from row 2 to the last row.
                        // Column 5 holds the project name, and duplicates collapse in the set.
                        projectNames.Add((dynamic)existingData[i, 5]);
                    }

                    // Uses the Db from the first sync. Sheet names that match no local project are
                    // left out.
                    Guid[] projects = Db.Projects.Find(x => projectNames.Contains(x.Name)).Select(x => x.Id).ToArray();

                    LoadingText = "Uploading data: Resync";
                    try
                    {
                        // Db is disposed before a new handle is opened on the same path.
                        Db.Dispose();
                        Db = new Database(Database.BuildDefaultPath(GlobalContext.ApiRequest.CurrentUser.Alias));
                        SyncLogic syncLogic = new SyncLogic(GlobalContext.ApiRequest, AbortToken);
                        // Passing the project ids restricts this resync to the projects named in
                        // the sheet.
                        await syncLogic.FullResyncDatabase(this.LoadingTextSetResync, projects);
                    }
                    catch (ApiException e)
                    {
                        await OpenDialog("API error", e.Code);
                        return;
                    }
                    catch (Exception e)
                    {
                        await OpenDialog("Error", e.Message);
                        return;
                    }

                    LoadingText = "Uploading data: Upload";

                    UploadModule<NoteBase> upload = new UploadModule<NoteBase>(GlobalContext.ApiRequest, db, logic, this.LoadingTextSetUpload);

                    try
                    {
                        // Runs on a worker task so the UI thread can keep updating LoadingText.
                        // UploadToEvnovo receives existingData, which is written back to the sheet
                        // in one assignment on the next line.
                        await Task.Run(() => upload.UploadToEvnovo(AbortToken, existingData));
                        rg.Value2 = existingData;
                    } 
                    catch (Exception e2)
                    {
                        await OpenDialog("ERROR", e2.Message);
                        return;
                    }

                    // After a user cancel, every result dialog is skipped and the view closes
                    // directly.
                    if (!AbortToken.Cancel)
                    {
                        // Aborted comes from the module itself, as opposed to the user's
                        // AbortToken. The dialog text links it to a high error count.
                        if (upload.Aborted)
                        {
                            await OpenDialog("Upload aborted", "Your upload has been aborted due to the high number of errors");
                        }
                        else
                        {
                            await OpenDialog("Upload succeeded", "Your upload succeeded!");
                        }

                        await OpenDialog("Summary", $"{upload.CreatedEntities} created {upload.UpdatedEntities} updated {upload.Errors.Count} errors");

                        // Shows one dialog per error in turn, so the user must dismiss each one.
                        foreach (UploadModuleError error in upload.Errors)
                        {
                            await OpenDialog($"Error on line {error.Line}", error.Error.Message);
                        }
                    }
                }
            }
            else
            {
                await OpenDialog(Translation.ABORTED, Translation.SHEET_NOT_FOUND);
            }

            CloseAction.Invoke();
        }

        /// <summary>
        /// Re-protects the sheet that LoadedAction unprotected.
        /// </summary>
        public override void BeforeCloseAction(object param)
        {
            Worksheet exportSheet = Excel.GetSheetByName(ExcelApp.ActiveWorkbook, SheetNames.Main);
            Excel.ProtectSheet(exportSheet);



            // close database!
            Db?.Dispose();
        }

        /// <summary>
        /// Ignores the text argument, unlike the other two callbacks, which pass their text
        /// through.
        /// </summary>
        private void LoadingTextSetLoadingProjects(string text) => LoadingText = "Loading projects....";

        private void LoadingTextSetResync(string text) => LoadingText = text;

        private void LoadingTextSetUpload(string x) => LoadingText = x;
    }
}
