/*
 * Stand-in for Microsoft's Team Foundation client assembly (namespace Microsoft.TeamFoundation.Client),
 * which cannot be had here. The collection address names a folder on this machine; its services
 * talk to the in-process server kept for that folder (Server.cs). See stubs/README in README.md.
 */
using System;
using System.IO;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    public class TeamFoundationServiceException : Exception
    {
        public TeamFoundationServiceException(string message) : base(message) { }
    }

    public class TfsTeamProjectCollection : IDisposable
    {
        internal readonly TfsServer Server;

        public TfsTeamProjectCollection(Uri uri)
        {
            Server = TfsServer.Open(uri.IsFile ? uri.LocalPath : uri.OriginalString);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(VersionControlServer))
                return new VersionControlServer(Server);
            if (serviceType == typeof(WorkItemStore))
                return new WorkItemStore(this);
            return null;
        }

        /// <summary>
        /// Throws when the server folder does not exist.
        /// </summary>
        public void Authenticate()
        {
            if (!Directory.Exists(Server.Folder))
                throw new TeamFoundationServiceException("No server at " + Server.Folder);
        }

        /// <summary>
        /// Nothing to release: the server lives in this process, behind no connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
