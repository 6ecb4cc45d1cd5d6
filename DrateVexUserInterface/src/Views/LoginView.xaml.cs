using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;

namespace DrateVex.UserInterface.Views
{
    //<summary>Represents an implementation of a <see cref="LoginView" />.</summary>
    public partial class LoginView : MetroWindow
    {
        /// <summary>Gets or sets a property of <see cref="LoginView" />.</summary>
        public ViewModels.LoginViewModel Vm { get; set; }

        /// <summary>Initializes a new instance of the <see cref="LoginView" /> class.</summary>
        public LoginView()
        {
            Vm = new ViewModels.LoginViewModel();
            DataContext = Vm;
            // Keeps any close action the view model already set; otherwise closing falls back to
            // this window's Close.
            if (Vm.CloseAction == null) Vm.CloseAction = Close;
            InitializeComponent();
            PasswordBox.Password = Vm.Settings.Password ?? "";
            Loaded += (sender, args) => DialogParticipation.SetRegister(this, DataContext);
            Unloaded += (sender, args) => DialogParticipation.SetRegister(this, null);
        }

        /// <summary>A PasswordBox has no bindable text, so its text is handed to the settings here.</summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Vm.Settings.Password = PasswordBox.Password;
        }
    }
}
