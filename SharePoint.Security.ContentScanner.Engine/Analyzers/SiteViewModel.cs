using System.ComponentModel;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    /// <summary>
    /// A node of the sites tree: a site with its sub sites, whether it is ticked for scanning and
    /// whether the user may change that (recovery turns it off for sites already scanned).
    /// </summary>
    public class SiteViewModel : INotifyPropertyChanged
    {
        private bool isSelected;
        private bool isUserEnabled = true;

        public SiteViewModel()
        {
            Subsites = new CustomObservableCollection<SiteViewModel>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string SitePath { get; set; }

        public CustomObservableCollection<SiteViewModel> Subsites { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsUserEnabled
        {
            get { return isUserEnabled; }
            set
            {
                isUserEnabled = value;
                OnPropertyChanged("IsUserEnabled");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
