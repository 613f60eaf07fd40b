/*
 * Stand-in for the SharePoint client object model (see ClientContext.cs): the webs, lists, files
 * and role assignments the engine reads, filled from a web.xml such as
 *   <Web Title="Team Site">
 *     <Web Name="hr" />
 *     <List Title="Documents" Folder="Shared Documents" Hidden="false">
 *       <File Name="plan.docx"><Role Member="Team Members" Name="Contribute" /></File>
 *     </List>
 *   </Web>
 * Objects handed out before ExecuteQuery (GetByTitle, GetFileByServerRelativeUrl) are filled in
 * place by it, or make it fail when the web lacks them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Reading a property that was never loaded gives null or a default in this stub, unlike the
    /// real client library, which throws PropertyOrFieldNotInitializedException. The catch for that
    /// exception in Helper.GetSites is therefore never reached with this stub.
    /// </summary>
    public abstract class ClientObject
    {
        public ClientRuntimeContext Context { get; internal set; }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private List<T> items = new List<T>();

        /// <summary>
        /// An unloaded collection counts 0 and enumerates empty here, whereas the real library
        /// throws CollectionNotInitializedException.
        /// </summary>
        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } }

        internal void Fill(IEnumerable<T> newItems)
        {
            items = newItems.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class WebCollection : ClientObjectCollection<Web> { }
    public class FileCollection : ClientObjectCollection<File> { }
    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment> { }
    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition> { }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal readonly List<List> Requested = new List<List>();

        /// <summary>
        /// Returns a new List on every call, holding only the title, until ExecuteQuery fills it.
        /// If the web has no list with that title, ExecuteQuery throws ServerException, much as the
        /// real server reports a missing list.
        /// </summary>
        public List GetByTitle(string title)
        {
            var list = new List { Title = title };
            Requested.Add(list);
            return list;
        }
    }

    public class Web : ClientObject
    {
        private readonly List<File> requestedFiles = new List<File>();

        public Web()
        {
            Webs = new WebCollection();
            Lists = new ListCollection();
        }

        public string Title { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public WebCollection Webs { get; private set; }
        public ListCollection Lists { get; private set; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            var file = new File { Context = Context, ServerRelativeUrl = serverRelativeUrl };
            requestedFiles.Add(file);
            return file;
        }

        internal void Fill(XElement xml, string url)
        {
            Title = (string)xml.Attribute("Title");
            Url = url;
            ServerRelativeUrl = Uri.UnescapeDataString(new Uri(url).AbsolutePath).TrimEnd('/');
            Webs.Fill(xml.Elements("Web").Select(w => new Web
            {
                Context = Context,
                Url = url.TrimEnd('/') + "/" + (string)w.Attribute("Name"),
                ServerRelativeUrl = ServerRelativeUrl + "/" + (string)w.Attribute("Name")
            }));
            var lists = xml.Elements("List").ToList();
            Lists.Fill(lists.Select(l => new List().Fill(l, this)));

            foreach (var list in Lists.Requested)
            {
                var listXml = lists.FirstOrDefault(l => string.Equals((string)l.Attribute("Title"), list.Title, StringComparison.OrdinalIgnoreCase));
                if (listXml == null)
                {
                    throw new ServerException(string.Format("List '{0}' does not exist at site with URL '{1}'.", list.Title, url));
                }
                list.Fill(listXml, this);
            }

            foreach (var file in requestedFiles)
            {
                var found = Lists.SelectMany(l => l.RootFolder.Files)
                    .FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, file.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    throw new ServerException("File Not Found.");
                }
                file.Name = found.Name;
                file.ListItemAllFields.RoleAssignments.Fill(found.ListItemAllFields.RoleAssignments);
            }
        }
    }

    public class List : ClientObject
    {
        public List()
        {
            RootFolder = new Folder();
        }

        public string Title { get; internal set; }
        public bool Hidden { get; private set; }
        public Folder RootFolder { get; private set; }

        internal List Fill(XElement xml, Web web)
        {
            Context = web.Context;
            Title = (string)xml.Attribute("Title");
            Hidden = (bool?)xml.Attribute("Hidden") ?? false;
            var folder = web.ServerRelativeUrl + "/" + (string)xml.Attribute("Folder");
            RootFolder.Files.Fill(xml.Elements("File").Select(f => new File { Context = Context }.Fill(f, folder)));
            return this;
        }
    }

    public class Folder : ClientObject
    {
        public Folder()
        {
            Files = new FileCollection();
        }

        public FileCollection Files { get; private set; }
    }

    public class File : ClientObject
    {
        public File()
        {
            ListItemAllFields = new ListItem();
        }

        public string Name { get; internal set; }
        public string ServerRelativeUrl { get; internal set; }
        public ListItem ListItemAllFields { get; private set; }

        internal File Fill(XElement xml, string folderServerRelativeUrl)
        {
            Name = (string)xml.Attribute("Name");
            ServerRelativeUrl = folderServerRelativeUrl + "/" + Name;
            ListItemAllFields.RoleAssignments.Fill(xml.Elements("Role")
                .GroupBy(r => (string)r.Attribute("Member"))
                .Select(g => new RoleAssignment(g.Key, g.Select(r => (string)r.Attribute("Name")))));
            return this;
        }
    }

    public class ListItem : ClientObject
    {
        public ListItem()
        {
            RoleAssignments = new RoleAssignmentCollection();
        }

        public RoleAssignmentCollection RoleAssignments { get; private set; }
    }

    public class RoleAssignment : ClientObject
    {
        internal RoleAssignment(string member, IEnumerable<string> roles)
        {
            Member = new Principal { Title = member };
            RoleDefinitionBindings = new RoleDefinitionBindingCollection();
            RoleDefinitionBindings.Fill(roles.Select(r => new RoleDefinition { Name = r }));
        }

        public Principal Member { get; private set; }
        public RoleDefinitionBindingCollection RoleDefinitionBindings { get; private set; }
    }

    public class Principal : ClientObject
    {
        public string Title { get; internal set; }
    }

    public class RoleDefinition : ClientObject
    {
        public string Name { get; internal set; }
    }
}
