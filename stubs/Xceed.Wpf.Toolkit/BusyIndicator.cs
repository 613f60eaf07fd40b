/*
 * Stand-in for the WPF toolkit's busy indicator, which no registry here serves: a ContentControl
 * that keeps its content disabled while IsBusy is set. BusyContent is kept but not drawn.
 */
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        private bool isBusy;

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                IsEnabled = !value;
            }
        }

        public object BusyContent { get; set; }
    }
}
