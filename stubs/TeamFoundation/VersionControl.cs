/*
 * Stand-in for Microsoft's version-control client (namespace
 * Microsoft.TeamFoundation.VersionControl.Client), which cannot be had here: the types and members
 * that TFSConnector calls, working against the in-process server of Server.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// Version-control client types that work on the in-process server state: each query first
    /// turns its path into a server path through the workspace mappings, then a VersionSpec
    /// resolves it to a changeset number, and the server's item records are read at that number.
    /// Changes to items, changesets and labels go straight into the shared server lists and are
    /// kept only for the life of the process.
    /// </summary>
    public enum RecursionType { None, Full }
    public enum DeletedState { NonDeleted }
    public enum ItemType { Any, Folder, File }
    [Flags] public enum GetOptions { None = 0, Overwrite = 1, GetAll = 2 }
    public enum LockLevel { None }
    [Flags] public enum MergeOptions { None = 0, ForceMerge = 1 }
    public enum LabelChildOption { Fail }
    public enum Resolution { None, AcceptMerge }
    [Flags] public enum CheckinEvaluationOptions { All = 7 }
    [Flags] internal enum ChangeType { None = 0, Add = 1, Edit = 2, Delete = 4, Branch = 8, Merge = 16 }
    public enum WorkItemCheckinAction { Associate, Resolve }

    public class VersionControlException : Exception
    {
        public VersionControlException(string message) : base(message) { }
    }

    public class ItemExistsException : VersionControlException
    {
        public ItemExistsException(string message) : base(message) { }
    }

    public class ItemNotFoundException : VersionControlException
    {
        public ItemNotFoundException(string message) : base(message) { }
    }

    public class MappingConflictException : VersionControlException
    {
        public MappingConflictException(string message) : base(message) { }
    }

    public class NoMergeRelationshipException : VersionControlException
    {
        public NoMergeRelationshipException(string message) : base(message) { }
    }

    public class ItemNotCheckedOutException : VersionControlException
    {
        public ItemNotCheckedOutException(string message) : base(message) { }
    }

    /// <summary>
    /// A version of the server's items; Resolve gives the changeset at which an item is read, or
    /// null when the item is not part of that version.
    /// </summary>
    public abstract class VersionSpec
    {
        public static readonly VersionSpec Latest = new LatestVersionSpec();

        public abstract string DisplayString { get; }

        internal abstract int? Resolve(TfsServer server, string serverPath);
    }

    internal class LatestVersionSpec : VersionSpec
    {
        public override string DisplayString { get { return "T"; } }

        internal override int? Resolve(TfsServer server, string serverPath)
        {
            return server.Latest;
        }
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        private readonly int changesetId;

        public ChangesetVersionSpec(int changesetId)
        {
            this.changesetId = changesetId;
        }

        public override string DisplayString { get { return "C" + changesetId; } }

        internal override int? Resolve(TfsServer server, string serverPath)
        {
            return changesetId;
        }
    }

    public class LabelVersionSpec : VersionSpec
    {
        private readonly string label;
        private readonly string scope;

        public LabelVersionSpec(string label, string scope)
        {
            this.label = label;
            this.scope = scope;
        }

        public override string DisplayString { get { return "L" + label + "@" + scope; } }

        internal override int? Resolve(TfsServer server, string serverPath)
        {
            var found = server.LabelsIn(scope).FirstOrDefault(data => Paths.Same(data.Name, label));
            if (found == null)
                throw new VersionControlException("No label " + label);
            int cs;
            return found.Items.TryGetValue(serverPath, out cs) ? cs : (int?)null;
        }
    }

    public class ItemSpec
    {
        public ItemSpec(string item, RecursionType recursionType)
        {
            Item = item;
            RecursionType = recursionType;
        }

        internal string Item { get; private set; }
        internal RecursionType RecursionType { get; private set; }

        public static ItemSpec[] FromStrings(string[] items, RecursionType recursion)
        {
            return items.Select(item => new ItemSpec(item, recursion)).ToArray();
        }
    }

    public class LabelItemSpec
    {
        /// <summary>
        /// The exclude argument is ignored in this stub, unlike the real LabelItemSpec, which keeps
        /// it in its Exclude property.
        /// </summary>
        public LabelItemSpec(ItemSpec itemSpec, VersionSpec version, bool exclude)
        {
            ItemSpec = itemSpec;
            Version = version;
        }

        internal ItemSpec ItemSpec { get; private set; }
        internal VersionSpec Version { get; private set; }
    }

    public class Item
    {
        internal byte[] Content;

        public string ServerItem { get; internal set; }
        public int ItemId { get; internal set; }

        public void DownloadFile(string localFileName)
        {
            Paths.WriteFile(localFileName, Content);
        }

        public Stream DownloadFile()
        {
            return new MemoryStream(Content ?? new byte[0], false);
        }
    }

    public class ExtendedItem
    {
        public string LocalItem { get; internal set; }
        public string SourceServerItem { get; internal set; }
        public int ItemId { get; internal set; }
    }

    public class PendingChange
    {
        internal int BaseVersion;
        internal bool IsFolder;
        internal string MergeKey;

        public string ServerItem { get; internal set; }
        public string LocalItem { get; internal set; }
        internal ChangeType ChangeType;
    }

    public class PendingSet
    {
        public string OwnerName { get; internal set; }
        public PendingChange[] PendingChanges { get; internal set; }
    }

    public class GetStatus
    {
        public int NumOperations { get; internal set; }
        public int NumUpdated { get; internal set; }
        public int NumFailures { get; internal set; }
    }

    public class WorkingFolder
    {
        public WorkingFolder(string serverItem, string localItem)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
        }

        internal string ServerItem { get; private set; }
        internal string LocalItem { get; private set; }
    }

    public class TeamProject
    {
        internal string Name { get; set; }
        /// <summary>
        /// An administrator's setting of the team project.
        /// </summary>
        public bool ExclusiveCheckout { get; set; }
        public bool GetLatestOnCheckout { get; set; }
    }

    public class Changeset
    {
        private readonly ChangesetData data;

        internal Changeset(ChangesetData data)
        {
            this.data = data;
            Comment = data.Comment;
        }

        public int ChangesetId { get { return data.Id; } }
        public string Owner { get { return data.Owner; } }
        public WorkItem[] WorkItems { get { return data.WorkItems.ToArray(); } }
        public string Comment { get; set; }

        /// <summary>
        /// Stores a changed comment on the server.
        /// </summary>
        public void Update()
        {
            data.Comment = Comment;
        }
    }

    public class VersionControlLabel
    {
        internal LabelData Data;

        public VersionControlLabel(VersionControlServer server, string name, string owner, string scope, string comment)
        {
            Data = new LabelData { Name = name, Owner = owner ?? server.AuthorizedUser, Scope = scope, Comment = comment };
        }

        internal VersionControlLabel(LabelData data)
        {
            Data = data;
        }

        public string Name { get { return Data.Name; } }
        public string Scope { get { return Data.Scope; } }
        public string Comment { get { return Data.Comment; } }
    }

    public class BranchRelative
    {
        public Item BranchToItem { get; internal set; }
    }

    public class BranchHistoryTreeItem
    {
        public BranchRelative Relative { get; internal set; }
        public ICollection Children { get; internal set; }
    }

    public class WorkItemCheckinInfo
    {
        public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction checkinAction)
        {
            WorkItem = workItem;
            CheckinAction = checkinAction;
        }

        internal WorkItem WorkItem { get; private set; }
        internal WorkItemCheckinAction CheckinAction { get; private set; }
    }

    public class CheckinNote
    {
    }

    public class PolicyOverrideInfo
    {
    }

    public class CheckinConflict
    {
        public string ServerItem { get; internal set; }
    }

    public class CheckinEvaluationResult
    {
        public CheckinConflict[] Conflicts { get; internal set; }
    }

    public class ContentMergeSummary
    {
        public int TotalConflicting { get; internal set; }
    }

    public class Conflict
    {
        /// <summary>
        /// The item whose pending change is in conflict.
        /// </summary>
        internal string TargetItem;
        /// <summary>
        /// For a check-in conflict, the version the pending change is based on once resolved.
        /// </summary>
        internal int? ResolvedBase;

        public string BaseServerItem { get; internal set; }
        public int BaseVersion { get; internal set; }
        public string TheirServerItem { get; internal set; }
        public int TheirVersion { get; internal set; }
        public string SourceLocalItem { get; internal set; }
        public string MergedFileName { get; internal set; }
        public ContentMergeSummary ContentMergeSummary { get; internal set; }
        public Resolution Resolution { get; set; }
        public bool IsResolved { get; internal set; }
    }

    public class VersionControlServer
    {
        internal readonly TfsServer Server;

        internal VersionControlServer(TfsServer server)
        {
            Server = server;
        }

        public string AuthorizedUser
        {
            // This stub gives the Windows identity of the running process, unlike the real
            // AuthorizedUser, which is the account the server authenticated for the connection.
            get { return WindowsIdentity.GetCurrent().Name; }
        }

        public Workspace GetWorkspace(string workspaceName, string workspaceOwner)
        {
            var workspace = Server.Workspaces.FirstOrDefault(ws => Paths.Same(ws.Name, workspaceName) && Paths.Same(ws.OwnerName, workspaceOwner));
            if (workspace == null)
                throw new VersionControlException("No workspace " + workspaceName + ";" + workspaceOwner);
            return workspace;
        }

        public Workspace CreateWorkspace(string name, string owner)
        {
            var workspace = new Workspace(this, name, owner);
            Server.Workspaces.Add(workspace);
            return workspace;
        }

        public TeamProject GetTeamProject(string name)
        {
            var projectName = Server.ProjectNames().FirstOrDefault(project => Paths.Same(project, name));
            if (projectName == null)
                throw new VersionControlException("No team project " + name);
            TeamProject teamProject;
            if (!Server.TeamProjects.TryGetValue(projectName, out teamProject))
                Server.TeamProjects[projectName] = teamProject = new TeamProject { Name = projectName };
            return teamProject;
        }

        public bool ServerItemExists(string path, VersionSpec version, DeletedState deletedState, ItemType itemType)
        {
            var serverPath = Server.ToServer(path, null);
            return serverPath != null && Server.Exists(serverPath, version.Resolve(Server, serverPath), itemType);
        }

        public Item GetItem(string path, VersionSpec version)
        {
            var serverPath = Server.ToServer(path, null);
            var item = serverPath == null ? null : Server.Find(serverPath);
            var found = item == null ? null : itemAt(item, version.Resolve(Server, serverPath));
            if (found == null)
                throw new ItemNotFoundException("No item " + path);
            return found;
        }

        public Item GetItem(int itemId, int changesetId)
        {
            var item = Server.FindById(itemId);
            var found = item == null ? null : itemAt(item, changesetId);
            if (found == null)
                throw new ItemNotFoundException("No item " + itemId);
            return found;
        }

        private static Item itemAt(ItemRecord item, int? cs)
        {
            var version = item.At(cs);
            if (version == null || version.Deleted)
                return null;
            return new Item { ServerItem = item.Path, ItemId = item.Id, Content = version.Content };
        }

        /// <summary>
        /// One pending set a workspace, in the order the workspaces were created, with its
        /// pending changes under the paths.
        /// </summary>
        public PendingSet[] GetPendingSets(string[] items, RecursionType recursion)
        {
            var serverPaths = items.Select(item => Server.ToServer(item, null)).Where(item => item != null).ToList();
            var sets = new List<PendingSet>();
            foreach (var workspace in Server.Workspaces)
            {
                var changes = workspace.Pending.Where(change => serverPaths.Any(path => Paths.IsUnder(change.ServerItem, path, recursion))).ToArray();
                if (changes.Length > 0)
                    sets.Add(new PendingSet { OwnerName = workspace.OwnerName, PendingChanges = changes });
            }
            return sets.ToArray();
        }

        /// <summary>
        /// The changesets that touched the item, or an item below it with Full recursion, newest
        /// first.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            var serverPath = Server.ToServer(path, null);
            if (serverPath == null)
                throw new ItemNotFoundException("No item " + path);
            // Only path, recursion and maxCount take effect in this stub. The version, deletionId,
            // user, versionFrom, versionTo, includeChanges and slotMode arguments are ignored,
            // unlike the real QueryHistory, which filters by user and by the version range.
            return Server.Changesets.Where(changeset => changeset.Paths.Any(item => Paths.IsUnder(item, serverPath, recursion)))
                .Reverse().Take(maxCount).Select(changeset => new Changeset(changeset)).ToArray();
        }

        public Changeset GetChangeset(int changesetId)
        {
            if (changesetId < 1 || changesetId > Server.Latest)
                throw new VersionControlException("No changeset " + changesetId);
            return new Changeset(Server.Changesets[changesetId - 1]);
        }

        public ExtendedItem[][] GetExtendedItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType)
        {
            return itemSpecs.Select(spec => ExtendedItems(Server, spec, itemType, null)).ToArray();
        }

        internal static ExtendedItem[] ExtendedItems(TfsServer server, ItemSpec spec, ItemType itemType, Workspace workspace)
        {
            var serverPath = server.ToServer(spec.Item, workspace);
            if (serverPath == null)
                return new ExtendedItem[0];
            var items = server.Under(serverPath, spec.RecursionType, server.Latest).Where(item => item.Is(itemType))
                .Select(item => new ExtendedItem { SourceServerItem = item.Path, ItemId = item.Id, LocalItem = workspace == null ? null : workspace.MapToLocal(item.Path) })
                .ToList();
            if (workspace != null)
                items.AddRange(workspace.Pending.Where(change => change.ChangeType == ChangeType.Add && Paths.IsUnder(change.ServerItem, serverPath, spec.RecursionType)
                        && Paths.IsOfType(change.IsFolder, itemType) && !items.Any(item => Paths.Same(item.SourceServerItem, change.ServerItem)))
                    .Select(change => new ExtendedItem { SourceServerItem = change.ServerItem, LocalItem = change.LocalItem }));
            return items.ToArray();
        }

        /// <summary>
        /// Copies the source tree at that version into one new changeset and records the branch.
        /// </summary>
        public int CreateBranch(string sourcePath, string targetPath, VersionSpec version)
        {
            var source = Server.ToServer(sourcePath, null);
            var target = Server.ToServer(targetPath, null);
            if (Server.Exists(target, Server.Latest, ItemType.Any))
                throw new ItemExistsException(target + " exists");
            var cs = version.Resolve(Server, source);
            var items = Server.Under(source, RecursionType.Full, cs);
            if (items.Count == 0)
                throw new ItemNotFoundException("No item " + source);
            var changeset = Server.NewChangeset(AuthorizedUser, null);
            Server.AddParents(target, changeset);
            foreach (var item in items)
            {
                var path = target + item.Path.Substring(source.Length);
                Server.AddVersion(path, item.IsFolder, item.At(cs).Content, changeset.Id, false);
                changeset.Paths.Add(path);
            }
            Server.Branches.Add(new BranchRecord { Source = source, Target = target, Changeset = changeset.Id });
            return changeset.Id;
        }

        /// <summary>
        /// [i][0] is the node of the i-th item asked for; its Children are the nodes of the
        /// branches made from it, recursively.
        /// </summary>
        public BranchHistoryTreeItem[][] GetBranchHistory(ItemSpec[] itemSpecs, VersionSpec version)
        {
            return itemSpecs.Select(spec => new[] { branchNode(Server.ToServer(spec.Item, null)) }).ToArray();
        }

        private BranchHistoryTreeItem branchNode(string serverPath)
        {
            var children = Server.Branches.Where(branch => Paths.Same(branch.Source, serverPath)).Select(branch => branchNode(branch.Target)).ToList();
            return new BranchHistoryTreeItem { Relative = new BranchRelative { BranchToItem = new Item { ServerItem = serverPath } }, Children = children };
        }

        public VersionControlLabel[] QueryLabels(string labelName, string labelScope, string owner, bool includeItems)
        {
            return Server.LabelsIn(labelScope).Where(label => (labelName == null || Paths.Same(label.Name, labelName)) && (owner == null || Paths.Same(label.Owner, owner)))
                .Select(label => new VersionControlLabel(label)).ToArray();
        }

        /// <summary>
        /// An empty scope means the team project root of the labelled items; a second label of the
        /// same name in the same scope is refused.
        /// </summary>
        public void CreateLabel(VersionControlLabel label, LabelItemSpec[] items, LabelChildOption option)
        {
            var data = label.Data;
            var paths = items.Select(spec => Server.ToServer(spec.ItemSpec.Item, null)).ToList();
            if (paths.Any(path => path == null))
                throw new ItemNotFoundException("An item to label is not mapped");
            var scope = string.IsNullOrEmpty(data.Scope) ? Paths.ProjectRoot(paths[0]) : Paths.Server(data.Scope);
            // This stub refuses a second label of the same name in the same scope and ignores the
            // LabelChildOption. The real CreateLabel updates the existing label instead and
            // returns LabelResult values.
            if (Server.Labels.Any(other => Paths.Same(other.Name, data.Name) && Paths.Same(other.Scope, scope)))
                throw new VersionControlException("Label " + data.Name + " exists in " + scope);
            var labelData = new LabelData { Name = data.Name, Owner = data.Owner, Comment = data.Comment, Scope = scope };
            for (int index = 0; index < items.Length; index++)
            {
                var cs = items[index].Version.Resolve(Server, paths[index]);
                foreach (var item in Server.Under(paths[index], items[index].ItemSpec.RecursionType, cs))
                    labelData.Items[item.Path] = item.At(cs).Changeset;
            }
            Server.Labels.Add(labelData);
            label.Data = labelData;
        }

        public void DeleteLabel(string labelName, string labelScope)
        {
            var label = Server.LabelsIn(labelScope).FirstOrDefault(data => Paths.Same(data.Name, labelName));
            if (label == null)
                throw new VersionControlException("No label " + labelName);
            Server.Labels.Remove(label);
        }
    }
}
