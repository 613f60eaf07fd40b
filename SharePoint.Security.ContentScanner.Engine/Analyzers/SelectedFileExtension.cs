/*
 * Holds one file extension string as a simple settable property.
 */
using System.Runtime.CompilerServices;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public class SelectedFileExtension
    {
        public string FileExtension
        {
            get;
            set;
        }

    }
}
