/*
 * Builds a window around a DownloadViewModel created from the Excel application. The view model
 * gets the window's Close method and its named controls, runs its loaded command when the window
 * loads, and runs its before-close command when closing starts.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Excel;
using System.Windows;
using DrateVex.UserInterface.ViewModels;

namespace DrateVex.UserInterface.Views
{
    //<summary>Represents an implementation of a <see cref="DownloadView" />.</summary>
    public partial class DownloadView : MetroWindow
    {
        /// <summary>Gets or sets a property of <see cref="DownloadView" />.</summary>
        public DownloadViewModel Vm { get; set; }

        /// <summary>Initializes a new instance of the <see cref="DownloadView" /> class.</summary>
        public DownloadView(Microsoft.Office.Interop.Excel.Application application)
        {
            Vm = new DownloadViewModel(application);
            DataContext = Vm;
            Vm.CloseAction = Close;
            InitializeComponent();
            // Named controls exist only after InitializeComponent, so these assignments must come
            // after it.
            Vm.NextButton = NextButton;
            Vm.MeetingList = MeetingList;
            Vm.ProjectList = ProjectList;
            Loaded += (sender, args) =>
            {
                
                // Registering the view model lets it show MahApps dialogs in this window; Unloaded
                // clears that registration.
                DialogParticipation.SetRegister(this, DataContext);
                ((BaseViewModel)DataContext).LoadedCommand.Execute(this);
            };
            Closing += (sender, args) =>
            {
                ((BaseViewModel)DataContext).BeforeCloseCommand.Execute(this);
            };
            Unloaded += (sender, args) => DialogParticipation.SetRegister(this, null);
        }
    }
}
