/*
 * Backs the settings window with two commands. Save blanks the stored email and password when
 * remember is off, persists the shared Settings, confirms, and closes the window. Dump requires a
 * logged-in client and asks for a folder. A background task then opens the current user's local
 * LiteDB database and writes eleven collections to one JSON file each, updating LoadingText as it
 * goes. Errors from that task surface at its await and are shown in a dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using DrateVex.Core;
using DrateVex.Core.Models;
using DrateVex.UserInterface.Utils;
using Evnovo.Api.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evnovo.Api.Model.Annotations;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using LiteDB;
using Evnovo.Api.Model;

namespace DrateVex.UserInterface.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private Microsoft.Office.Interop.Excel.Application ExcelApp;
        public Settings Settings => GlobalContext.Settings;

        public SettingsViewModel(Microsoft.Office.Interop.Excel.Application application) : base(false)
        {
            IsBusy = true;
            ExcelApp = application;
            IsBusy = false;
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RelayCommand(param => SaveSettings(), param => true);
            }
        }

        public ICommand DumpCommand
        {
            get
            {
                return new RelayCommand(param => DumpLocalDatabase(), param => true);
            }
        }

        private async void SaveSettings()
        {
            IsBusy = true;
            if (GlobalContext.Settings.IsRemember == false)
            {
                GlobalContext.Settings.Email = string.Empty;
                GlobalContext.Settings.Password = string.Empty;
            }
            Settings.Save(GlobalContext.Settings);

            IsBusy = false;
            await _dialogCoordinator.ShowMessageAsync(this,
           "",
           $"Settings are saved!");

            this.CloseAction();
        }

        /// <summary>
        /// Without a client the user is told to log in and the window closes. Cancelling the folder
        /// dialog returns with nothing written.
        /// </summary>
        private async void DumpLocalDatabase()
        {
            if (GlobalContext.ApiRequest == null)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "", $"Please login first!");
                this.CloseAction();
                return;
            }
            using (var folderDialog = new FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    var dumpDirectory = folderDialog.SelectedPath;
                    IsBusy = true;
                    LoadingText = "Dumping..";
                    // The database reads and file writes run on a task rather than directly in
                    // this handler, and the handler awaits the task below.
                    var dump = Task.Factory.StartNew(() =>
                    {
                        // The database path is built from the current user's alias, so the dump
                        // covers that user's local data.
                        using (var db = new Database(Database.BuildDefaultPath(GlobalContext.ApiRequest.CurrentUser.Alias)))
                        {
                            // Notes have Comments and NoteDocuments cleared before serializing, so
                            // those are left out of the output. The other collections pass an
                            // empty preprocess.
                            dumpEntityList(dumpDirectory, db.Notes, x =>
                           {
                               x.Comments = null;
                               x.NoteDocuments = null;
                           });
                            dumpEntityList(dumpDirectory, db.Forms, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.Meetings, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.Users, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.Projects, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.ProjectStatuses, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.FormTemplates, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.IssueTypes, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.Chapters, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.ParentCells, x =>
                           {
                           });
                            dumpEntityList(dumpDirectory, db.SubCells, x =>
                           {
                           });
                        }
                        // This runs only if every dump completes. An exception skips it and is
                        // shown at the await below.
                        IsBusy = false;
                    });
                    try
                    {
                        // An exception from any dump step is rethrown here. Files from collections
                        // dumped earlier stay in the folder.
                        await dump;
                    }
                    catch (Exception e)
                    {
                        IsBusy = false;
                        await OpenDialog("Error", e.Message);
                        return;
                    }
                    // Success is reported without closing the window.
                    await _dialogCoordinator.ShowMessageAsync(this, "", $"Dump succeeded");
                }
            }

        }

        /// <summary>
        /// Writes one collection to a file named after the last dot-separated segment of the type's
        /// full name, e.g. A.B.Note gives Note.json. File.CreateText overwrites any existing file
        /// of that name.
        /// </summary>
        private void dumpEntityList<T>(string directoryPath, ILiteCollection<T> collection, Action<T> preprocess) where T : Entity
        {
            Type classType = typeof(T);
            var fullName = classType.ToString();
            var splitted = fullName.Split(new string[] { "." }, StringSplitOptions.None);
            var className = splitted[splitted.Length - 1];

            var processedCounter = 0;
            using (StreamWriter file = File.CreateText(Path.Combine(directoryPath, $"{className}.json")))
            {
                JsonSerializer serializer = new JsonSerializer();
                // Only entities whose EntityCreationDate is strictly later than midnight today
                // minus 720 days are loaded. The result is materialized with ToList so it can be
                // preprocessed and then serialized as one list.
                var result = collection.Find(x => x.EntityCreationDate > DateTime.Today.AddDays(-720)).ToList();

                foreach (var i in result)
                {
                    preprocess(i);
                    processedCounter++;
                    // Progress text changes every 100 items, e.g. 250 items give updates at 100
                    // and 200, followed by the save message.
                    if (processedCounter % 100 == 0)
                    {
                        LoadingText = $"{className} : {processedCounter} processed";
                    }
                }
                LoadingText = $"{className} : Save to file";
                // The preprocessed list is written as a single JSON array, so every selected
                // entity is held in memory at once.
                serializer.Serialize(file, result);
            }
        }
    }
}
