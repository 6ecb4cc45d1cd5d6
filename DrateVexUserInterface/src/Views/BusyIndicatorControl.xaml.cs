/*
 * Code-behind for the busy-indicator control; its constructor only loads the content defined in
 * its XAML.
 */
using System.Windows.Controls;

namespace DrateVex.UserInterface.Views
{   
    /// <summary>
    /// Interaction logic for BusyIndicatorControl.xaml
    /// </summary>
    public partial class BusyIndicatorControl : UserControl 
    {
        public BusyIndicatorControl()
        {
            this.InitializeComponent();
        }
    }
   
}
