using MahApps.Metro.Controls;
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
        }
    }
}
