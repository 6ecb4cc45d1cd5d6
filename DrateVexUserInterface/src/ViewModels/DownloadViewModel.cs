/*
 * Drives the download window through three steps that share one local database. On load it resyncs
 * the database and fills ProjectList from its projects. The first Next resyncs the ticked projects
 * and fills MeetingList with their lists. The second Next merges the notes and forms of the
 * selected lists into the Main sheet and closes the window. Every sync goes through Resync, which
 * opens the database on first use and keeps it in Db until BeforeCloseAction disposes it.
 * ProjectList, MeetingList and NextButton must be set before LoadedAction runs, because each step
 * reads them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;
using DrateVex.Core;
using DrateVex.Core.EntityLogic;
using DrateVex.Core.EntityLogic.Annotations;
using DrateVex.Core.InternalDatabase;
using DrateVex.UserInterface.Utils;
using Evnovo.Api.Http.Utils;
using Evnovo.Api.Model.Annotations;

namespace DrateVex.UserInterface.ViewModels
{
    /// <summary>
    /// Lists the projects, then the lists of the ticked projects, then downloads the points and
    /// forms of the chosen lists into the sheet.
    /// </summary>
    public class DownloadViewModel : BaseViewModel
    {
        private Microsoft.Office.Interop.Excel.Application ExcelApp;
        /// <summary>
        /// Null until the first Resync creates it; later Resyncs reuse the same instance.
        /// </summary>
        public Database Db { get; private set; }

        public System.Windows.Controls.Button NextButton { get; set; }
        public ListView ProjectList { get; set; }
        public ListView MeetingList { get; set; }

        public DownloadViewModel(Microsoft.Office.Interop.Excel.Application application) : base(requireLogged: true)
        {
            ExcelApp = application;
        }

        public override async void LoadedAction(object param)
        {
            IsBusy = true;
            LoadingText = "Downloading data: Refresh project list";
            // Called with no project ids. A failed or cancelled resync leaves ProjectList
            // unfilled, and Resync has already shown any error.
            if (await Resync())
            {
                // Kept as a List so that ListMeetings can cast ItemsSource back and read each
                // item's Selected flag.
                ProjectList.ItemsSource = Db.Projects.FindAll().Select(x => new ProjectListItem { Name = x.Name, Id = x.Id }).ToList();
                IsBusy = false;
            }
        }

        /// <summary>
        /// The first Next lists the lists of the ticked projects, the second downloads the chosen
        /// lists.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                // A new command is built each time the property is read, and its can-execute check
                // always answers true.
                return new RelayCommand(async param =>
                {
                    // MeetingList.ItemsSource stays null until ListMeetings fills it, so it tells
                    // which of the two steps this press is.
                    if (MeetingList.ItemsSource == null)
                    {
                        await ListMeetings();
                    }
                    else
                    {
                        await Download();
                    }
                }, param => true);
            }
        }

        private async Task ListMeetings()
        {
            IsBusy = true;
            // If nothing is ticked the array is empty, and the meeting filter below matches
            // nothing.
            Guid[] projectIds = ((List<ProjectListItem>)ProjectList.ItemsSource).Where(x => x.Selected).Select(x => x.Id).ToArray();
            if (await Resync(projectIds))
            {
                // Include loads each meeting's project, which both the filter and ColA read. The
                // Guid is stored as a string and parsed back in Download.
                MeetingList.ItemsSource = Db.Meetings.Include(x => x.Project).Find(x => projectIds.Contains(x.Project.Id))
                    .Select(x => new MeetingListItem { ColA = x.Project.Name, ColB = x.Title, Id = x.Id.ToString() }).ToList();
                NextButton.Content = "Download";
                IsBusy = false;
            }
        }

        private async Task Download()
        {
            // Checked before any work starts: without the Main sheet the window reports the abort
            // and closes with nothing downloaded.
            Worksheet sheet = Excel.GetSheetByName(ExcelApp.ActiveWorkbook, SheetNames.Main);
            if (sheet == null)
            {
                await OpenDialog(Translation.ABORTED, Translation.SHEET_NOT_FOUND);
                CloseAction.Invoke();
                return;
            }

            IsBusy = true;
            LoadingText = "Downloading data: Start";
            // Only the rows selected in MeetingList count, not every meeting that was listed.
            List<Guid> meetingIds = MeetingList.SelectedItems.Cast<MeetingListItem>().Select(x => Guid.Parse(x.Id)).ToList();
            NoteBaseLogic logic = new NoteBaseLogic(GlobalContext.ApiRequest, GlobalContext.Settings.LinkToCategoriesYes);
            int numColumns = logic.ColumnCount();
            // Notes and forms are both typed as NoteBase so that one DownloadModule merges them
            // together. The Meeting.Id filter runs in memory after FindAll.
            List<NoteBase> entities = Db.Notes.FindAll().Where(x => meetingIds.Contains(x.Meeting.Id)).Cast<NoteBase>()
                .Concat(Db.Forms.FindAll().Where(x => meetingIds.Contains(x.Meeting.Id))).ToList();
            DownloadModule<NoteBase> download = new DownloadModule<NoteBase>(GlobalContext.ApiRequest, Db, logic, x => LoadingText = x);

            try
            {
                // The sheet is read and written on this thread; only the merge runs on a worker.
                object[,] existingData = Excel.GetRange(sheet, 1, 1, -1, numColumns).Value2;
                object[,] newData = await Task.Run(() => download.UpsertInSheet(existingData, entities));
                // The merged rows are written starting at row 2, so row 1 is never overwritten,
                // even though the read above started at row 1.
                Excel.GetRange(sheet, 2, 1, newData.GetLength(0), numColumns).Value2 = newData;
                Excel.RefreshFilters(sheet, numColumns);
                await OpenDialog("Download succeeded", $"{entities.Count} points and forms downloaded");
            }
            catch (Exception e)
            {
                await OpenDialog("ERROR", e.Message);
            }

            // Reached after both success and error, so the window closes either way once the
            // awaited dialog completes.
            CloseAction.Invoke();
        }

        /// <summary>
        /// Brings the local database up to date; errors are shown and give false.
        /// </summary>
        private async Task<bool> Resync(params Guid[] projectIds)
        {
            try
            {
                // The database path is built from the current user's alias. The ?? keeps the first
                // database opened for all later calls.
                Db = Db ?? new Database(Database.BuildDefaultPath(GlobalContext.ApiRequest.CurrentUser.Alias));
                await new SyncLogic(GlobalContext.ApiRequest, AbortToken).FullResyncDatabase(x => LoadingText = x, projectIds);
                // A cancel during the sync counts as failure, so the callers leave their lists as
                // they were.
                return !AbortToken.Cancel;
            }
            catch (ApiException e)
            {
                // For an API error only its code is shown, not its message.
                await OpenDialog("API error", e.Code);
            }
            catch (Exception e)
            {
                await OpenDialog("Error", e.Message);
            }
            return false;
        }

        public override void BeforeCloseAction(object param)
        {
            // close database!
            Db?.Dispose();
        }
    }
}
