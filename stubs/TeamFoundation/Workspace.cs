/*
 * Stand-in for the client's Workspace: mappings of server folders to local folders, the files got
 * into them, pending changes, check-ins, merges and conflicts, against the in-process server of
 * Server.cs. The local item of a server item is the mapped local folder, then \, then the rest of
 * the server path with \ for /, the Windows form in which TFSConnector builds its own paths; the
 * files are reached on disk with / (Paths.Disk).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiffPlex;
using DiffPlex.Chunkers;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class Workspace
    {
        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);
        private readonly VersionControlServer versionControl;
        private readonly TfsServer server;
        private readonly List<WorkingFolder> folders = new List<WorkingFolder>();
        internal readonly List<PendingChange> Pending = new List<PendingChange>();
        private readonly List<Conflict> conflicts = new List<Conflict>();
        /// <summary>
        /// The changeset of the version of each file item got into this workspace.
        /// </summary>
        private readonly Dictionary<string, int> localVersions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal Workspace(VersionControlServer versionControl, string name, string owner)
        {
            this.versionControl = versionControl;
            server = versionControl.Server;
            Name = name;
            OwnerName = owner;
        }

        internal string Name { get; private set; }
        internal string OwnerName { get; private set; }

        internal string MapToServer(string localPath)
        {
            var path = Paths.Local(localPath);
            foreach (var folder in folders.OrderByDescending(folder => folder.LocalItem.Length))
            {
                var local = Paths.Local(folder.LocalItem);
                if (path == local)
                    return Paths.Server(folder.ServerItem);
                if (path.StartsWith(local + "/"))
                    return Paths.Server(folder.ServerItem) + path.Substring(local.Length);
            }
            return null;
        }

        internal string MapToLocal(string serverPath)
        {
            var folder = folderFor(serverPath);
            if (folder == null)
                return null;
            var rest = serverPath.Substring(Paths.Server(folder.ServerItem).Length).TrimStart('/');
            return rest.Length == 0 ? folder.LocalItem : folder.LocalItem + "\\" + rest.Replace('/', '\\');
        }

        private WorkingFolder folderFor(string serverPath)
        {
            return folders.Where(folder => Paths.IsUnder(Paths.Server(serverPath), Paths.Server(folder.ServerItem), RecursionType.Full))
                .OrderByDescending(folder => folder.ServerItem.Length).FirstOrDefault();
        }

        private string toServer(string path)
        {
            return server.ToServer(path, this);
        }

        private PendingChange pendingOn(string serverPath)
        {
            return Pending.FirstOrDefault(change => Paths.Same(change.ServerItem, serverPath));
        }

        private int latestVersionOf(string serverPath)
        {
            var item = server.Find(serverPath);
            var version = item == null ? null : item.At(server.Latest);
            return version == null ? 0 : version.Changeset;
        }

        /// <summary>
        /// The version a new pending change is based on: the one got into this workspace, else
        /// the latest.
        /// </summary>
        private int baseVersionOf(string serverPath)
        {
            int got;
            return localVersions.TryGetValue(serverPath, out got) ? got : latestVersionOf(serverPath);
        }

        /// <summary>
        /// This stub's Refresh does nothing, whereas the real Workspace.Refresh reloads the
        /// workspace's cached properties and mappings from the server.
        /// </summary>
        public void Refresh()
        {
        }

        public bool IsServerPathMapped(string serverPath)
        {
            return folderFor(serverPath) != null;
        }

        /// <summary>
        /// Refused when the local folder or the server folder is already mapped in another
        /// workspace.
        /// </summary>
        public void CreateMapping(WorkingFolder workingFolder)
        {
            foreach (var other in server.Workspaces.Where(workspace => workspace != this))
            {
                if (other.folders.Any(folder => Paths.Local(folder.LocalItem) == Paths.Local(workingFolder.LocalItem) || Paths.Same(Paths.Server(folder.ServerItem), Paths.Server(workingFolder.ServerItem))))
                    throw new MappingConflictException(workingFolder.LocalItem + " is mapped in workspace " + other.Name);
            }
            folders.RemoveAll(folder => Paths.Same(Paths.Server(folder.ServerItem), Paths.Server(workingFolder.ServerItem)));
            folders.Add(workingFolder);
        }

        public void DeleteMapping(WorkingFolder workingFolder)
        {
            folders.Remove(workingFolder);
        }

        public WorkingFolder GetWorkingFolderForServerItem(string serverItem)
        {
            var folder = folderFor(serverItem);
            if (folder == null)
                throw new ItemNotFoundException(serverItem + " is not mapped");
            return folder;
        }

        public WorkingFolder GetWorkingFolderForLocalItem(string localItem)
        {
            return folderFor(GetServerItemForLocalItem(localItem));
        }

        public string TryGetServerItemForLocalItem(string localItem)
        {
            return MapToServer(localItem);
        }

        public string GetServerItemForLocalItem(string localItem)
        {
            var serverItem = MapToServer(localItem);
            if (serverItem == null)
                throw new ItemNotFoundException(localItem + " is not mapped");
            return serverItem;
        }

        public string GetLocalItemForServerItem(string serverItem)
        {
            var localItem = MapToLocal(Paths.Server(serverItem));
            if (localItem == null)
                throw new ItemNotFoundException(serverItem + " is not mapped");
            return localItem;
        }

        public GetStatus Get()
        {
            return Get(VersionSpec.Latest, GetOptions.None);
        }

        public GetStatus Get(VersionSpec versionSpec, GetOptions options)
        {
            return Get(folders.Select(folder => folder.ServerItem).ToArray(), versionSpec, RecursionType.Full, options);
        }

        /// <summary>
        /// Writes each mapped file item at that version to its local item and makes the folders;
        /// removes the local files of items that do not exist at that version. Items with a pending
        /// change are left alone, and without GetAll so are items already got at that version.
        /// </summary>
        public GetStatus Get(string[] items, VersionSpec version, RecursionType recursion, GetOptions options)
        {
            // Of the options only GetAll is read here, so Preview still writes and deletes local
            // files, whereas the real Get with Preview only reports what it would do and leaves
            // the disk alone.
            var status = new GetStatus();
            foreach (var path in items)
            {
                var serverPath = toServer(path);
                if (serverPath == null)
                {
                    status.NumFailures++;
                    continue;
                }
                var paths = server.Under(serverPath, recursion, server.Latest).Select(item => item.Path)
                    .Concat(localVersions.Keys.Where(item => Paths.IsUnder(item, serverPath, recursion)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var itemPath in paths)
                {
                    var localItem = MapToLocal(itemPath);
                    if (localItem == null || pendingOn(itemPath) != null)
                        continue;
                    var item = server.Find(itemPath);
                    var itemVersion = item == null ? null : item.At(version.Resolve(server, itemPath));
                    int got;
                    var isGot = localVersions.TryGetValue(itemPath, out got);
                    if (itemVersion != null && !itemVersion.Deleted)
                    {
                        if (item.IsFolder)
                        {
                            Directory.CreateDirectory(Paths.Disk(localItem));
                            continue;
                        }
                        if ((options & GetOptions.GetAll) == 0 && isGot && got == itemVersion.Changeset)
                            continue;
                        Paths.WriteFile(localItem, itemVersion.Content);
                        localVersions[itemPath] = itemVersion.Changeset;
                    }
                    else if (isGot)
                    {
                        localVersions.Remove(itemPath);
                        File.Delete(Paths.Disk(localItem));
                    }
                    else
                        continue;
                    status.NumOperations++;
                    status.NumUpdated++;
                }
            }
            return status;
        }

        public int PendAdd(string path)
        {
            return PendAdd(new[] { path }, false);
        }

        /// <summary>
        /// Pends the adds of files and folders that are not on the server yet; a folder with
        /// recursive also adds everything below it.
        /// </summary>
        public int PendAdd(string[] paths, bool recursive)
        {
            int count = 0;
            foreach (var path in paths)
            {
                var disk = Paths.Disk(path);
                var entries = new List<string> { disk };
                if (recursive && Directory.Exists(disk))
                    entries.AddRange(Directory.GetFileSystemEntries(disk, "*", SearchOption.AllDirectories).OrderBy(entry => entry));
                foreach (var entry in entries)
                {
                    var serverPath = toServer(entry);
                    var isFolder = Directory.Exists(entry);
                    if (serverPath == null || (!isFolder && !File.Exists(entry)) || pendingOn(serverPath) != null || server.Exists(serverPath, server.Latest, ItemType.Any))
                        continue;
                    Pending.Add(new PendingChange { ServerItem = serverPath, LocalItem = MapToLocal(serverPath), ChangeType = ChangeType.Add, IsFolder = isFolder });
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Pends edits, each based on the version got into this workspace.
        /// </summary>
        public int PendEdit(string[] paths)
        {
            int count = 0;
            foreach (var serverPath in paths.Select(toServer))
            {
                if (serverPath == null || !server.Exists(serverPath, server.Latest, ItemType.File))
                    throw new ItemNotFoundException("No file " + serverPath);
                if (pendingOn(serverPath) != null)
                    continue;
                Pending.Add(new PendingChange { ServerItem = serverPath, LocalItem = MapToLocal(serverPath), ChangeType = ChangeType.Edit, BaseVersion = baseVersionOf(serverPath) });
                count++;
            }
            return count;
        }

        public int PendDelete(string path, RecursionType recursion)
        {
            return PendDelete(new[] { path }, recursion);
        }

        /// <summary>
        /// Pends the deletes of the items under the paths and deletes their local files; returns
        /// how many it pended.
        /// </summary>
        public int PendDelete(string[] paths, RecursionType recursion)
        {
            int count = 0;
            foreach (var serverPath in paths.Select(toServer).Where(path => path != null))
            {
                foreach (var item in server.Under(serverPath, recursion, server.Latest).OrderByDescending(item => item.Path.Length))
                {
                    var existing = pendingOn(item.Path);
                    if (existing != null && existing.ChangeType == ChangeType.Delete)
                        continue;
                    Pending.Remove(existing);
                    var change = new PendingChange { ServerItem = item.Path, LocalItem = MapToLocal(item.Path), ChangeType = ChangeType.Delete, IsFolder = item.IsFolder, BaseVersion = baseVersionOf(item.Path) };
                    Pending.Add(change);
                    count++;
                    if (change.LocalItem == null)
                        continue;
                    var disk = Paths.Disk(change.LocalItem);
                    if (!item.IsFolder)
                        File.Delete(disk);
                    else if (Directory.Exists(disk) && !Directory.EnumerateFileSystemEntries(disk).Any())
                        Directory.Delete(disk);
                }
            }
            return count;
        }

        public int Undo(string[] paths)
        {
            return Undo(paths, RecursionType.None, true);
        }

        /// <summary>
        /// Drops the pending changes under the paths and their conflicts; with updateDisk the
        /// local file of an undone edit or delete is put back at its base version.
        /// </summary>
        public int Undo(string[] paths, RecursionType recursion, bool updateDisk)
        {
            var serverPaths = paths.Select(toServer).Where(path => path != null).ToList();
            var undone = Pending.Where(change => serverPaths.Any(path => Paths.IsUnder(change.ServerItem, path, recursion))).ToList();
            foreach (var change in undone)
            {
                Pending.Remove(change);
                conflicts.RemoveAll(conflict => Paths.Same(conflict.TargetItem, change.ServerItem));
                if (!updateDisk || change.LocalItem == null || (change.ChangeType & (ChangeType.Edit | ChangeType.Delete | ChangeType.Merge)) == 0)
                    continue;
                var item = server.Find(change.ServerItem);
                var version = item == null ? null : item.At(change.BaseVersion);
                if (version == null || version.Deleted)
                    continue;
                if (item.IsFolder)
                    Directory.CreateDirectory(Paths.Disk(change.LocalItem));
                else
                {
                    Paths.WriteFile(change.LocalItem, version.Content);
                    localVersions[change.ServerItem] = version.Changeset;
                }
            }
            return undone.Count;
        }

        public PendingChange[] GetPendingChanges()
        {
            return Pending.ToArray();
        }

        public PendingChange[] GetPendingChanges(string path)
        {
            return GetPendingChanges(path, RecursionType.None);
        }

        public PendingChange[] GetPendingChanges(string[] paths)
        {
            return paths.SelectMany(path => GetPendingChanges(path, RecursionType.None)).Distinct().ToArray();
        }

        public PendingChange[] GetPendingChanges(string path, RecursionType recursion)
        {
            var serverPath = toServer(path);
            return serverPath == null ? new PendingChange[0] : Pending.Where(change => Paths.IsUnder(change.ServerItem, serverPath, recursion)).ToArray();
        }

        public ExtendedItem[][] GetExtendedItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType)
        {
            // deletedState is ignored in this stub, whereas the real client uses it to filter
            // deleted items in or out of the results.
            return itemSpecs.Select(spec => VersionControlServer.ExtendedItems(server, spec, itemType, this)).ToArray();
        }

        /// <summary>
        /// The pending changes based on an older version than the latest are conflicts; each is
        /// recorded in this workspace.
        /// </summary>
        public CheckinEvaluationResult EvaluateCheckin(CheckinEvaluationOptions options, PendingChange[] allChanges, PendingChange[] changes,
            string comment, CheckinNote checkinNote, WorkItemCheckinInfo[] workItemChanges)
        {
            // Only conflicts are reported here, and the options, comment, check-in note and work
            // items are not looked at, whereas the real evaluation also checks check-in policies
            // and required check-in notes as the options ask.
            var found = new List<CheckinConflict>();
            foreach (var change in current(changes).Where(outdated))
            {
                if (!conflicts.Any(conflict => Paths.Same(conflict.TargetItem, change.ServerItem)))
                {
                    var theirs = latestVersionOf(change.ServerItem);
                    addConflict(change.ServerItem, change.ServerItem, change.BaseVersion, theirs, change.LocalItem).ResolvedBase = theirs;
                }
                found.Add(new CheckinConflict { ServerItem = change.ServerItem });
            }
            return new CheckinEvaluationResult { Conflicts = found.ToArray() };
        }

        private List<PendingChange> current(IEnumerable<PendingChange> changes)
        {
            return changes.Select(change => pendingOn(change.ServerItem)).Where(change => change != null).Distinct().ToList();
        }

        private bool outdated(PendingChange change)
        {
            return (change.ChangeType & (ChangeType.Add | ChangeType.Branch)) == 0 && latestVersionOf(change.ServerItem) > change.BaseVersion;
        }

        public int CheckIn(PendingChange[] changes, string comment)
        {
            return CheckIn(changes, comment, null, null, null);
        }

        /// <summary>
        /// Makes a new changeset from the local files of the pending changes; checks nothing in
        /// when a change is based on an older version than the latest.
        /// </summary>
        public int CheckIn(PendingChange[] changes, string comment, CheckinNote checkinNote, WorkItemCheckinInfo[] workItemChanges, PolicyOverrideInfo policyOverride)
        {
            // The check-in note and policy override are ignored in this stub, whereas the real
            // CheckIn checks them against the team project's check-in notes and policies.
            var list = current(changes);
            if (list.Count == 0)
                return 0;
            var stale = list.FirstOrDefault(outdated);
            if (stale != null)
                throw new VersionControlException(stale.ServerItem + " has been changed on the server; resolve the conflict first");
            var changeset = server.NewChangeset(OwnerName, comment);
            foreach (var change in list.OrderBy(change => change.ServerItem, StringComparer.OrdinalIgnoreCase))
            {
                if (change.ChangeType == ChangeType.Delete)
                {
                    server.AddVersion(change.ServerItem, change.IsFolder, null, changeset.Id, true);
                    localVersions.Remove(change.ServerItem);
                }
                else
                {
                    server.AddParents(change.ServerItem, changeset);
                    var content = change.IsFolder ? null : File.ReadAllBytes(Paths.Disk(change.LocalItem));
                    server.AddVersion(change.ServerItem, change.IsFolder, content, changeset.Id, false);
                    if (!change.IsFolder)
                        localVersions[change.ServerItem] = changeset.Id;
                }
                if (change.MergeKey != null)
                    server.MergePoints[change.MergeKey] = changeset.Id;
                changeset.Paths.Add(change.ServerItem);
                Pending.Remove(change);
                conflicts.RemoveAll(conflict => Paths.Same(conflict.TargetItem, change.ServerItem));
            }
            foreach (var info in workItemChanges ?? new WorkItemCheckinInfo[0])
            {
                changeset.WorkItems.Add(info.WorkItem);
                if (info.CheckinAction == WorkItemCheckinAction.Resolve)
                    server.WorkItemStates[info.WorkItem.Id] = info.WorkItem.State = "Resolved";
            }
            return changeset.Id;
        }

        /// <summary>
        /// Merges every file of source into target, which must have been branched from source or
        /// source from it: a missing target file is pended as a branch, an unchanged one since the
        /// last merge point (the branch point at first) takes the source's content, and one changed
        /// on both sides becomes a conflict.
        /// </summary>
        public GetStatus Merge(string sourcePath, string targetPath, VersionSpec versionFrom, VersionSpec versionTo, LockLevel lockLevel, RecursionType recursion, MergeOptions mergeOptions)
        {
            // versionFrom, versionTo, lockLevel and mergeOptions are ignored in this stub: the
            // source is always merged at its latest version, with no lock and no preview, whereas
            // the real Merge honors the version range, the lock and options such as NoMerge,
            // ForceMerge and Baseless.
            var source = toServer(sourcePath);
            var target = toServer(targetPath);
            var status = new GetStatus();
            var relation = source == null || target == null ? null : server.Relation(source, target);
            if (relation == null)
                throw new NoMergeRelationshipException("No merge relationship between " + sourcePath + " and " + targetPath);
            if (MapToLocal(target) == null)
            {
                status.NumFailures++;
                return status;
            }
            var key = TfsServer.MergeKey(source, target);
            int mergePoint;
            if (!server.MergePoints.TryGetValue(key, out mergePoint))
                mergePoint = relation.Changeset;
            var latest = server.Latest;
            foreach (var item in server.Under(source, recursion, latest).Where(item => !item.IsFolder))
            {
                var targetItemPath = target + item.Path.Substring(source.Length);
                if (pendingOn(targetItemPath) != null)
                    continue;
                var localItem = MapToLocal(targetItemPath);
                var sourceNow = item.At(latest).Content;
                var targetItem = server.Find(targetItemPath);
                if (targetItem == null || !targetItem.ExistsAt(latest))
                {
                    Paths.WriteFile(localItem, sourceNow);
                    Pending.Add(new PendingChange { ServerItem = targetItemPath, LocalItem = localItem, ChangeType = ChangeType.Branch, MergeKey = key });
                    status.NumOperations++;
                    continue;
                }
                if (sameContent(sourceNow, item.At(mergePoint)))
                    continue;
                var targetNow = targetItem.At(latest);
                var change = new PendingChange { ServerItem = targetItemPath, LocalItem = localItem, ChangeType = ChangeType.Merge | ChangeType.Edit, BaseVersion = targetNow.Changeset, MergeKey = key };
                Pending.Add(change);
                status.NumOperations++;
                if (sameContent(targetNow.Content, targetItem.At(mergePoint)))
                {
                    Paths.WriteFile(localItem, sourceNow);
                    continue;
                }
                if (!File.Exists(Paths.Disk(localItem)))
                    Paths.WriteFile(localItem, targetNow.Content);
                addConflict(targetItemPath, item.Path, mergePoint, latest, localItem);
            }
            return status;
        }

        /// <summary>
        /// Records a conflict on the target item between the versions of the other item, with a
        /// new temporary file for the merge result.
        /// </summary>
        private Conflict addConflict(string targetItem, string otherItem, int baseVersion, int theirVersion, string localItem)
        {
            var conflict = new Conflict
            {
                TargetItem = targetItem,
                BaseServerItem = otherItem,
                BaseVersion = baseVersion,
                TheirServerItem = otherItem,
                TheirVersion = theirVersion,
                SourceLocalItem = localItem,
                MergedFileName = Path.GetTempFileName(),
                ContentMergeSummary = new ContentMergeSummary()
            };
            conflicts.Add(conflict);
            return conflict;
        }

        private static bool sameContent(byte[] content, ItemVersion version)
        {
            return version != null && !version.Deleted && (version.Content ?? new byte[0]).SequenceEqual(content ?? new byte[0]);
        }

        public Conflict[] QueryConflicts(string[] paths, bool recursive)
        {
            var serverPaths = paths.Select(toServer).Where(path => path != null).ToList();
            return conflicts.Where(conflict => !conflict.IsResolved && serverPaths.Any(path => Paths.IsUnder(conflict.TargetItem, path, recursive ? RecursionType.Full : RecursionType.None))).ToArray();
        }

        /// <summary>
        /// Without UI: a three-way line merge of base, yours and theirs through DiffPlex, written
        /// to MergedFileName, the conflicting blocks counted in TotalConflicting. With UI: the
        /// merge tool configured for this machine's client, of which there is none here.
        /// </summary>
        public bool MergeContent(Conflict conflict, bool useExternalMergeTool)
        {
            if (useExternalMergeTool)
                return false;
            var baseText = latin1.GetString(versionControl.GetItem(conflict.BaseServerItem, new ChangesetVersionSpec(conflict.BaseVersion)).Content ?? new byte[0]);
            var theirText = latin1.GetString(versionControl.GetItem(conflict.TheirServerItem, new ChangesetVersionSpec(conflict.TheirVersion)).Content ?? new byte[0]);
            var yourText = latin1.GetString(File.ReadAllBytes(Paths.Disk(conflict.SourceLocalItem)));
            var result = ThreeWayDiffer.Instance.CreateMerge(baseText, yourText, theirText, false, false, LineChunker.Instance);
            var newLine = yourText.Contains("\r\n") ? "\r\n" : "\n";
            File.WriteAllBytes(conflict.MergedFileName, latin1.GetBytes(string.Join(newLine, result.MergedPieces)));
            conflict.ContentMergeSummary.TotalConflicting = result.ConflictBlocks.Count;
            return result.IsSuccessful;
        }

        /// <summary>
        /// With AcceptMerge the merged file becomes your local file, your change is based on their
        /// version, and the conflict is resolved.
        /// </summary>
        public void ResolveConflict(Conflict conflict)
        {
            // Any resolution other than AcceptMerge does nothing in this stub and leaves the
            // conflict open, whereas the real client also carries out AcceptYours, AcceptTheirs
            // and the other resolutions.
            if (conflict.Resolution != Resolution.AcceptMerge)
                return;
            File.Copy(conflict.MergedFileName, Paths.Disk(conflict.SourceLocalItem), true);
            var change = pendingOn(conflict.TargetItem);
            if (change != null && conflict.ResolvedBase != null)
                change.BaseVersion = conflict.ResolvedBase.Value;
            conflict.IsResolved = true;
            conflicts.Remove(conflict);
        }
    }
}
