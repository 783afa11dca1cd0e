/*
 * Keeps one process-wide registry of open source-control connections. ConnectedTfsInformation
 * holds a connection's server, project, branch, workspace and ERP settings and derives server
 * paths from ProjectName. ConnectedTfs is a lazily created single instance: AddClient,
 * RemoveClient and Clear edit its list, and Exist tests whether a server, project and branch are
 * already registered.
 */
using System.Collections.Generic;

namespace selsanex.TFSConnector
{
    public class ConnectedTfsInformation
    {
        public string ServerUrl { get; set; }
        public string ServerName { get; set; }
        /// <summary>
        /// For ProjectName "Foo" this gives "$/Foo/MAIN", rebuilt on every read so it follows later
        /// ProjectName changes.
        /// </summary>
        public string ServerBranchBasePath { get { return "$/" + ProjectName + "/" + "MAIN"; } }
        public string ServerProjectName { get { return "$/" + ProjectName; } }
        public string ProjectName { get; set; }
        public string ProjektSubfolder { get; set; }
        public string WorkspacePath { get; set; }
        public string BranchLocalPath { get; set; }
        public string BranchServerPath { get; set; }
        public string LanguagePath { get; set; }
        public int LanguageID { get; set; }
        public Microsoft.TeamFoundation.VersionControl.Client.VersionSpec ActualVersionSpec { get; set; }
        public bool ExclusiveCheckout { get; set; }
        public string NAVServer { get; set; }
        public string NAVDatabase { get; set; }
        public string NAVCompany { get; set; }
    }

    public class ConnectedTfs
    {
        private static readonly object m_lock = new object();
        /// <summary>
        /// Volatile so the unlocked first check in GetInstance reads a fully published reference.
        /// </summary>
        private static volatile ConnectedTfs _instance;
        private readonly List<ConnectedTfsInformation> connectedClientsList = new List<ConnectedTfsInformation>();

        private ConnectedTfs()
        { }

        public static ConnectedTfs GetInstance()
        {
            if (_instance == null)
            {
                lock (m_lock)
                {
                    // Checked again inside the lock because another thread may have created the
                    // instance while this one waited.
                    if (_instance == null)
                    {
                        _instance = new ConnectedTfs();
                    }
                }
            }
            return _instance;
        }

        public void AddClient(ConnectedTfsInformation cTfsInfo)
        {
            if (cTfsInfo == null)
            {
                return;
            }

            // Duplicates are accepted; Exist can be checked first.
            connectedClientsList.Add(cTfsInfo);
        }

        public void RemoveClient(ConnectedTfsInformation cTfsInfo)
        {
            if (cTfsInfo == null)
            {
                return;
            }
            // Matches by reference, since ConnectedTfsInformation does not override Equals, and
            // removes only the first match.
            connectedClientsList.Remove(cTfsInfo);
        }

        public void ChangeBranch(ConnectedTfsInformation cTfsInfo)
        {
            var client = connectedClientsList.Find(tempnci => tempnci.ServerUrl == cTfsInfo.ServerUrl && tempnci.ProjectName == cTfsInfo.ProjectName);
            if (client == null)
            {
                return;
            }
            client.BranchServerPath = cTfsInfo.BranchServerPath;
            client.BranchLocalPath = cTfsInfo.BranchLocalPath;
        }

        public bool Exist(string serverUrl, string projectName, string workingPath)
        {
            // workingPath is compared with BranchServerPath; all three strings must match exactly,
            // case included.
            return connectedClientsList.Exists(tempnci => tempnci.ServerUrl == serverUrl && tempnci.ProjectName == projectName && tempnci.BranchServerPath == workingPath);
        }

        public void Clear()
        {
            connectedClientsList.Clear();
        }
    }
}
