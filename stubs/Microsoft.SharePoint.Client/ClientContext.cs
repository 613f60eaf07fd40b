/*
 * Stand-in for the SharePoint client object model, which no registry here serves: only the members
 * the engine calls. ExecuteQuery GETs <context url>/web.xml from the stand-in server
 * (stubs/SharePointServer) with the context's Credentials and fills the context's Web from it, so
 * Load and LoadQuery only name what the caller reads afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
        }

        public string Url { get; private set; }
        public ICredentials Credentials { get; set; }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
        }

        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            return clientObjects;
        }

        public virtual void ExecuteQuery()
        {
        }

        public void Dispose()
        {
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
            Web = new Web { Context = this };
        }

        public Web Web { get; private set; }

        public override void ExecuteQuery()
        {
            var request = WebRequest.Create(Url.TrimEnd('/') + "/web.xml");
            request.Credentials = Credentials;
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                Web.Fill(XElement.Load(stream), Url);
            }
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
    }

    public static class ClientObjectQueryableExtension
    {
        public static IQueryable<T> Include<T>(this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            return clientObjects.AsQueryable();
        }
    }
}
