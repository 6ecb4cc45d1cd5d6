// Stand-in for MahApps.Metro off Windows: the members that DrateVex's windows use, so that they
// build here. A message dialog is a plain message box. See README.md.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public interface IDialogCoordinator
    {
        Task ShowMessageAsync(object context, string title, string message);
    }

    public class DialogCoordinator : IDialogCoordinator
    {
        public static readonly IDialogCoordinator Instance = new DialogCoordinator();

        public Task ShowMessageAsync(object context, string title, string message)
        {
            MessageBox.Show(message, title);
            return Task.CompletedTask;
        }
    }

    public static class DialogParticipation
    {
        public static readonly DependencyProperty RegisterProperty = DependencyProperty.RegisterAttached("Register", typeof(object), typeof(DialogParticipation));

        public static void SetRegister(DependencyObject element, object context)
        {
            element.SetValue(RegisterProperty, context);
        }
    }
}
