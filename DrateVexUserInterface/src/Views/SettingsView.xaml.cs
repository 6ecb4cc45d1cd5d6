using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Excel;
using System.Windows;
using System.Windows.Controls;
using DrateVex.UserInterface.ViewModels;

namespace DrateVex.UserInterface.Views
{
    //<summary>Represents an implementation of a <see cref="SettingsView" />.</summary>
    public partial class SettingsView : MetroWindow
    {
        /// <summary>Gets or sets a property of <see cref="SettingsView" />.</summary>
        public SettingsViewModel Vm { get; set; }

        /// <summary>Initializes a new instance of the <see cref="SettingsView" /> class.</summary>
        public SettingsView(Microsoft.Office.Interop.Excel.Application application)
        {
            Vm = new SettingsViewModel(application);
            DataContext = Vm;
            // Only sets the close action when the view model has not provided one, so a preset
            // action is kept.
            if (Vm.CloseAction == null) Vm.CloseAction = Close;
            InitializeComponent();
            Loaded += (sender, args) =>
            {
                // Registered on load so dialogs opened from LoadedCommand can locate this window.
                DialogParticipation.SetRegister(this, DataContext);
                ((BaseViewModel)DataContext).LoadedCommand.Execute(this);
            };
            
            // Drops the registration when the window unloads.
            Unloaded += (sender, args) => DialogParticipation.SetRegister(this, null);
        }

        /// <summary>
        /// Wired to the Checked event of radioButton3 in the markup; removing it requires removing
        /// that attribute too.
        /// </summary>
        private void radioButton3_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
