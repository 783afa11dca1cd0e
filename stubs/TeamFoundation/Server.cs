/*
 * Stand-in for a Team Foundation server: the in-process version-control server behind the client
 * stand-in, one per server folder, its state (items and their versions, changesets, workspaces,
 * labels, branch and merge history, work-item states) kept in memory for the life of the process.
 * Server paths are $/Project/...; the team projects are the subfolders of the server folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    internal class ItemVersion
    {
        public int Changeset;
        public bool Deleted;
        public byte[] Content;
    }

    internal class ItemRecord
    {
        public int Id;
        public string Path;
        public bool IsFolder;
        public readonly List<ItemVersion> Versions = new List<ItemVersion>();

        /// <summary>
        /// The version in force at changeset cs, or null when the item did not exist yet.
        /// </summary>
        public ItemVersion At(int? cs)
        {
            return cs == null ? null : Versions.LastOrDefault(version => version.Changeset <= cs);
        }

        public bool ExistsAt(int? cs)
        {
            var version = At(cs);
            return version != null && !version.Deleted;
        }

        public bool Is(ItemType type)
        {
            return Paths.IsOfType(IsFolder, type);
        }
    }

    internal class ChangesetData
    {
        public int Id;
        public string Owner;
        public string Comment;
        public readonly List<string> Paths = new List<string>();
        public readonly List<WorkItem> WorkItems = new List<WorkItem>();
    }

    internal class BranchRecord
    {
        public string Source;
        public string Target;
        public int Changeset;
    }

    internal class LabelData
    {
        public string Name;
        public string Scope;
        public string Owner;
        public string Comment;
        public readonly Dictionary<string, int> Items = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class Paths
    {
        public static bool IsServer(string path)
        {
            return path.StartsWith("$");
        }

        public static string Server(string path)
        {
            path = path.Replace('\\', '/');
            return path.Length > 2 ? path.TrimEnd('/') : path;
        }

        public static string Local(string path)
        {
            return path.Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// The form in which the files are reached on this machine's disk.
        /// </summary>
        public static string Disk(string localPath)
        {
            return localPath.Replace('\\', '/');
        }

        /// <summary>
        /// Writes the content to the local file, making its folder.
        /// </summary>
        public static void WriteFile(string localPath, byte[] content)
        {
            var disk = Disk(localPath);
            var folder = Path.GetDirectoryName(disk);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllBytes(disk, content ?? new byte[0]);
        }

        public static bool IsOfType(bool isFolder, ItemType type)
        {
            return type == ItemType.Any || (type == ItemType.Folder) == isFolder;
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUnder(string path, string folder, RecursionType recursion)
        {
            if (Same(path, folder))
                return true;
            return recursion == RecursionType.Full && path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The team project root of a server path: $/Project.
        /// </summary>
        public static string ProjectRoot(string serverPath)
        {
            var parts = serverPath.Split('/');
            return parts.Length > 1 ? parts[0] + "/" + parts[1] : serverPath;
        }

        public static string Parent(string serverPath)
        {
            var index = serverPath.LastIndexOf('/');
            return index > 1 ? serverPath.Substring(0, index) : null;
        }
    }

    internal class TfsServer
    {
        private static readonly Dictionary<string, TfsServer> servers = new Dictionary<string, TfsServer>();

        public readonly string Folder;
        public readonly Dictionary<string, ItemRecord> Items = new Dictionary<string, ItemRecord>(StringComparer.OrdinalIgnoreCase);
        public readonly List<ChangesetData> Changesets = new List<ChangesetData>();
        public readonly List<Workspace> Workspaces = new List<Workspace>();
        public readonly List<LabelData> Labels = new List<LabelData>();
        public readonly List<BranchRecord> Branches = new List<BranchRecord>();
        public readonly Dictionary<string, int> MergePoints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, TeamProject> TeamProjects = new Dictionary<string, TeamProject>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<int, string> WorkItemStates = new Dictionary<int, string>();
        private int nextItemId = 1;

        private TfsServer(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// Every collection or store opened on the same folder shares one server.
        /// </summary>
        public static TfsServer Open(string folder)
        {
            folder = Path.GetFullPath(folder.Replace('\\', '/')).TrimEnd('/');
            lock (servers)
            {
                TfsServer server;
                if (!servers.TryGetValue(folder, out server))
                    servers[folder] = server = new TfsServer(folder);
                return server;
            }
        }

        public int Latest
        {
            get { return Changesets.Count; }
        }

        public IEnumerable<string> ProjectNames()
        {
            if (!Directory.Exists(Folder))
                return new string[0];
            return Directory.GetDirectories(Folder).Select(Path.GetFileName).OrderBy(name => name);
        }

        /// <summary>
        /// The item at a server path; a team project's root folder exists from the start.
        /// </summary>
        public ItemRecord Find(string serverPath)
        {
            ItemRecord item;
            if (Items.TryGetValue(serverPath, out item))
                return item;
            var parts = serverPath.Split('/');
            if (parts.Length == 2 && parts[0] == "$" && ProjectNames().Any(name => Paths.Same(name, parts[1])))
            {
                item = AddVersion(serverPath, true, null, 0, false);
                return item;
            }
            return null;
        }

        public ItemRecord FindById(int itemId)
        {
            return Items.Values.FirstOrDefault(item => item.Id == itemId);
        }

        public bool Exists(string serverPath, int? cs, ItemType type)
        {
            var item = Find(serverPath);
            return item != null && item.ExistsAt(cs) && item.Is(type);
        }

        /// <summary>
        /// The items under a folder that exist at changeset cs, ordered by path.
        /// </summary>
        public List<ItemRecord> Under(string serverPath, RecursionType recursion, int? cs)
        {
            Find(serverPath);
            return Items.Values.Where(item => Paths.IsUnder(item.Path, serverPath, recursion) && item.ExistsAt(cs))
                .OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public ItemRecord AddVersion(string serverPath, bool isFolder, byte[] content, int cs, bool deleted)
        {
            ItemRecord item;
            if (!Items.TryGetValue(serverPath, out item))
                Items[serverPath] = item = new ItemRecord { Id = nextItemId++, Path = serverPath, IsFolder = isFolder };
            item.Versions.Add(new ItemVersion { Changeset = cs, Content = content, Deleted = deleted });
            return item;
        }

        public ChangesetData NewChangeset(string owner, string comment)
        {
            var changeset = new ChangesetData { Id = Latest + 1, Owner = owner, Comment = comment };
            Changesets.Add(changeset);
            return changeset;
        }

        /// <summary>
        /// Adds, in that changeset, the parent folders of a new item that do not exist yet.
        /// </summary>
        public void AddParents(string serverPath, ChangesetData changeset)
        {
            for (var parent = Paths.Parent(serverPath); parent != null; parent = Paths.Parent(parent))
            {
                if (Exists(parent, changeset.Id, ItemType.Any))
                    break;
                AddVersion(parent, true, null, changeset.Id, false);
                changeset.Paths.Add(parent);
            }
        }

        public BranchRecord Relation(string a, string b)
        {
            return Branches.FirstOrDefault(branch => (Paths.Same(branch.Source, a) && Paths.Same(branch.Target, b)) || (Paths.Same(branch.Source, b) && Paths.Same(branch.Target, a)));
        }

        public static string MergeKey(string a, string b)
        {
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase) < 0 ? a + "|" + b : b + "|" + a;
        }

        /// <summary>
        /// Labels found by a scope: their own scope or a folder below it.
        /// </summary>
        public IEnumerable<LabelData> LabelsIn(string scope)
        {
            if (string.IsNullOrEmpty(scope))
                return Labels;
            scope = Paths.Server(scope);
            return Labels.Where(label => Paths.IsUnder(scope, label.Scope, RecursionType.Full));
        }

        /// <summary>
        /// A local path becomes a server path through the mappings of the workspaces on this
        /// machine, the given workspace first; null when none maps it.
        /// </summary>
        public string ToServer(string path, Workspace first)
        {
            if (Paths.IsServer(path))
                return Paths.Server(path);
            var workspaces = first == null ? Workspaces : new[] { first }.Concat(Workspaces);
            return workspaces.Select(workspace => workspace.MapToServer(path)).FirstOrDefault(item => item != null);
        }
    }
}
