using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePoint.Security.ContentScanner.Tests
{
    /// <summary>
    /// A fresh working folder made the current directory, with the stand-in SharePoint server
    /// serving its "site" sub folder on a free port of this machine.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly HttpListener server;

        public TestSite()
        {
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "site"));
            Directory.CreateDirectory(Path.Combine(Folder, "ScanFiles"));
            Directory.SetCurrentDirectory(Folder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = SharePointServer.Program.Start(Path.Combine(Folder, "site"), Url + "/");
        }

        public string Folder { get; private set; }

        /// <summary>The server's root URL, without a trailing slash.</summary>
        public string Url { get; private set; }

        /// <summary>The full path of a file served at the given path, its folder made.</summary>
        public string SitePath(string path)
        {
            var full = Path.Combine(Folder, "site", path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        public void Write(string path, string text)
        {
            File.WriteAllText(SitePath(path), text);
        }

        /// <summary>Copies a file of the program's output folder into the working folder.</summary>
        public void CopyFromProgram(string path)
        {
            var target = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path), target);
        }

        public static List<string[]> ReadSheet(string workbook, string sheet)
        {
            using (var doc = SpreadsheetDocument.Open(workbook, false))
            {
                var id = doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == sheet).Id;
                var part = (WorksheetPart)doc.WorkbookPart.GetPartById(id);
                return part.Worksheet.Descendants<Row>().Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToArray()).ToList();
            }
        }

        public void Dispose()
        {
            server.Stop();
            server.Close();
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(Folder, true);
        }
    }
}
