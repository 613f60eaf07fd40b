using System;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public static class DocumentScannerFactory
    {

        /// <summary>
        /// Factory method to create an abstraction object which represents each file extension to scan. 
        /// </summary>
        /// <param name="fileExtension"></param>
        /// <returns></returns>
        public static IDocumentScanner Create(string fileExtension)
        {
            if (string.IsNullOrEmpty(fileExtension))
            {
                return null;
            }

            switch (fileExtension.ToLower())
            {
                case (".docx"):
                    return new WordDocumentScanner();
                case (".aspx"):
                    return new ASPXDocumentScanner();

            }

            throw new InvalidOperationException(string.Format("File extension {0} is not scannable.", fileExtension));
        }
    }
}
