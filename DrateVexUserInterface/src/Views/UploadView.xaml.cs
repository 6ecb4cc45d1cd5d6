using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Excel;
using System.Windows;
using DrateVex.UserInterface.ViewModels;

namespace DrateVex.UserInterface.Views
{
    //<summary>Represents an implementation of a <see cref="UploadView" />.</summary>
    public partial class UploadView : MetroWindow
    {
        /// <summary>Gets or sets a property of <see cref="UploadView" />.</summary>
        public UploadViewModel Vm { get; set; }

        /// <summary>Initializes a new instance of the <see cref="UploadView" /> class.</summary>
        public UploadView(Microsoft.Office.Interop.Excel.Application application)
        {
            // The view model is built before InitializeComponent so bindings in the markup resolve
            // against it when the window is constructed.
            Vm = new UploadViewModel(application);
            DataContext = Vm;
            // Lets the view model close this window without holding a reference to the view.
            Vm.CloseAction = Close;
            InitializeComponent();
            Loaded += (sender, args) =>
            {
                // Registers the view model as the dialog context only once the window is loaded,
                // so dialogs shown from LoadedCommand find this window.
                DialogParticipation.SetRegister(this, DataContext);
                ((BaseViewModel)DataContext).LoadedCommand.Execute(this);
            };
            Closing += (sender, args) =>
            {
                ((BaseViewModel)DataContext).BeforeCloseCommand.Execute(this);
            };
            // Clears the registration on unload so the view model no longer maps to a window that
            // is gone.
            Unloaded += (sender, args) => DialogParticipation.SetRegister(this, null);
        }
    }
}
