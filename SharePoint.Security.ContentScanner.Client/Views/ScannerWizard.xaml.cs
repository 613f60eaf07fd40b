/*
 * The code-behind of the wizard page only builds the page from its XAML through
 * InitializeComponent and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security;

using SharePoint.Security.ContentScanner.Engine.Analyzers;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using SharePoint.Security.ContentScanner.Client.ViewModels;
using log4net;

namespace SharePoint.Security.ContentScanner.Client.Views
{
    public partial class ScannerWizard : Page
    {
        public ScannerWizard()
        {
            this.InitializeComponent();
        }
    }
}
