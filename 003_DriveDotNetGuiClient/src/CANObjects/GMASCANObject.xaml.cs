/*
 * Code-behind for a WPF user control that adds no behavior beyond loading its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Command;

namespace DriveDotNetGuiClient.CANObjects
{
    /// <summary>
    /// Interaction logic for GMASCANObject.xaml
    /// </summary>
    public partial class GMASCANObject : UserControl
    {
        public GMASCANObject()
        {
            // Builds the elements declared in the XAML, so they exist before any use.
            InitializeComponent();
        }
    }
}
