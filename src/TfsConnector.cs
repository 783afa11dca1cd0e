/*
 * Wraps one team source-control connection for a desktop client. Connect authenticates against a
 * project collection, maps a fixed-name workspace onto the local work folder, and prepares a MAIN
 * branch folder and a shared language file; it returns itself only when every step succeeds. After
 * that, GetLatest fills a per-branch cache of extended item information. Most lookup, history and
 * stream methods read that cache, and the add, remove, undo, check-in and check-out methods
 * refresh it when they finish. Conflicts from merges and check-ins go through one loop that
 * auto-merges, falls back to an interactive or external merge tool, and asks the user whether to
 * keep going. Nearly every public method catches all exceptions and reports failure as null, false
 * or a result enum instead of throwing.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Common;

#endregion

namespace selsanex.TFSConnector
{
    /// <summary>
    /// Holds one server connection, one workspace and one item cache. Every member other than
    /// Connect assumes Connect has returned this instance, because the server, workspace and
    /// code-page tables are only set there.
    /// </summary>
    public class TfsConnector : IDisposable
    {
        /// <summary>
        /// Delegate type for check-in notifications that receive the checked-in artifacts; no
        /// member of this class raises it.
        /// </summary>
        public delegate void OnCheckinHandler(List<CheckInArtifact> artifacts);

        /// <summary>
        /// Project collection opened by connectToServer; it is also used to open a new work-item
        /// store whenever a check-in links work items.
        /// </summary>
        private TfsTeamProjectCollection _tfsTeamProjectCollection;
        /// <summary>
        /// Work-item store taken from the collection's services; GetWorkItems queries it.
        /// </summary>
        private WorkItemStore workItemStore;
        private VersionControlServer _vcs;
        /// <summary>
        /// Text shown in front of the conflict count when conflict resolution starts.
        /// </summary>
        private string _messageConflict;
        /// <summary>
        /// Question asked each time a conflict stays unresolved; answering No cancels the remaining
        /// conflicts.
        /// </summary>
        private string _messageConflictNotResolved;
        /// <summary>
        /// Question asked after the external merge tool exits; only Yes copies the edited result
        /// into the merged file.
        /// </summary>
        private string _messageQuestionConflictResolved;
        private string _messageWarning;
        /// <summary>
        /// Executable started for internal conflict solving. ExternalMergeParameter is its argument
        /// template, where %1, %2 and %3 are replaced by the quoted base, their and yours file
        /// paths.
        /// </summary>
        private string ExternalMerger;
        private string ExternalMergeParameter;
        /// <summary>
        /// Workspace found or created by getWorkspace; every pending-change, get and check-in call
        /// goes through it.
        /// </summary>
        private Workspace _workspace;

        /// <summary>
        /// Cache of file items keyed by local branch path. It stays null until the first GetLatest
        /// call creates it, so the lookups that read it depend on GetLatest having run.
        /// </summary>
        private List<ExtendedItemsBranch> _extendedItemsBranch;
        /// <summary>
        /// Connection settings built in Connect; SetWorkingFolder and the label methods later
        /// change its branch paths and version spec.
        /// </summary>
        private ConnectedTfsInformation cTfsInfo;
        private ResultCheckWorkSpace workSpaceResult;
        /// <summary>
        /// Byte tables of 256 entries each, built by createTables, that translate OEM byte values
        /// to ANSI and back; entries that do not survive a round trip are paired with each other.
        /// </summary>
        private byte[] _oem2AnsiTable;
        private byte[] _ansi2OemTable;
        public ConnectedTfsInformation CTfsInfo { get { return cTfsInfo; } }

        /// <summary>
        /// Last snapshot of which owners have pending changes on which server item under the
        /// current branch; HasPendingChangesChanged replaces it only when a new query differs.
        /// </summary>
        private List<PendingChangesByUser> _pendingChangesByUser = new List<PendingChangesByUser>();

        /// <summary>
        /// Win32 conversion of an OEM code-page buffer to the ANSI code page; createTables runs it
        /// over an identity table to learn the result for every byte value.
        /// </summary>
        [DllImport("user32", EntryPoint = "OemToCharBuffA")]
        public static extern int OemToCharBuff(byte[] source, byte[] dest, int bytesize);

        /// <summary>
        /// Win32 conversion in the other direction, from the ANSI code page to OEM, used the same
        /// way on the second table.
        /// </summary>
        [DllImport("user32", EntryPoint = "CharToOemBuffA")]
        public static extern int CharToOemBuff(byte[] source, byte[] dest, int bytesize);

        /// <summary>
        /// Runs the setup steps in a fixed order, each needing the one before: server connection,
        /// project lookup, workspace mapping, code-page tables, project check-out settings, MAIN
        /// folder and language check. Any failure sets resultInit and returns null. On success
        /// resultInit keeps whatever value the caller passed in, and the method returns this
        /// instance.
        /// </summary>
        public TfsConnector Connect(
          ref ResultInit resultInit,
          string tpcAddress,
          string serverName,
          string repName,
          string workspacePath,
          string messageConflict,
          string messageConflictNotResolved,
          string messageQuestionConflictResolved,
          string messageWarning,
          int language,
          string externalMerger,
          string externMergeParamter)
        {
            ExternalMergeParameter = externMergeParamter;
            ExternalMerger = externalMerger;
            // Derived paths: with workspacePath C:\Work and repName Proj, the language file is
            // C:\Work\Language.txt, the branch server path is $/Proj/MAIN and the branch local
            // path is C:\Work\MAIN. Work starts on the latest version.
            cTfsInfo = new ConnectedTfsInformation()
            {
                ServerUrl = tpcAddress,
                ServerName = serverName,
                ProjectName = repName,
                WorkspacePath = workspacePath,
                LanguagePath = workspacePath + @"\Language.txt",
                BranchServerPath = "$/" + repName + "/MAIN",
                BranchLocalPath = workspacePath + @"\MAIN",
                ActualVersionSpec = VersionSpec.Latest,
                LanguageID = language
            };
            _messageConflict = messageConflict;
            _messageConflictNotResolved = messageConflictNotResolved;
            _messageQuestionConflictResolved = messageQuestionConflictResolved;
            _messageWarning = messageWarning;
            // The project check below relies on the collection that connectToServer sets.
            if (!connectToServer(cTfsInfo.ServerUrl))
            {
                resultInit = ResultInit.ServerConnectionError;
                return null;
            }
            if (!existTfsProjects2008(cTfsInfo.ProjectName))
            {
                resultInit = ResultInit.ProjectConnectionError;
                return null;
            }
            // MappingConflict arises when the project or the work folder is already mapped
            // elsewhere; it is reported to the caller the same way as an existing mapping.
            workSpaceResult = getWorkspace();
            switch (workSpaceResult)
            {
                case ResultCheckWorkSpace.WorkspaceExist:
                    resultInit = ResultInit.WorkfolderIsMapped;
                    return null;
                case ResultCheckWorkSpace.MappingConflict:
                    resultInit = ResultInit.WorkfolderIsMapped;
                    return null;
                case ResultCheckWorkSpace.Error:
                    resultInit = ResultInit.UnknownError;
                    return null;
                default:
                    // Only a successful workspace outcome reaches this branch. The tables must
                    // exist before any conflict solving converts files.
                    createTables();
                    // False here means turning on get-latest-on-checkout for the team project
                    // threw an exception.
                    if (!getTeamProjectIsExclusiveCheckout())
                    {
                        resultInit = ResultInit.ProjectAllowMultipleCheckout;
                        return null;
                    }
                    // Makes sure the MAIN branch folder exists on the server before the language
                    // file is checked.
                    createMainPath();
                    // One language ID on the server applies to every client. A client with a
                    // different ID is rejected, and the first client to connect creates the file
                    // with its own ID.
                    ResultCheckLanguage languageResult = checkLanguage(language);
                    switch (languageResult)
                    {
                        case ResultCheckLanguage.LanguageUnequal:
                            resultInit = ResultInit.WrongClientLanguage;
                            return null;
                        case ResultCheckLanguage.NotExistOnServer:
                            if (!createLanguageOnTFS(language))
                            {
                                resultInit = ResultInit.LanguageCreationError;
                                return null;
                            }
                            break;
                        case ResultCheckLanguage.Error:
                            resultInit = ResultInit.UnknownError;
                            return null;
                    }
                    break;
            }
            return this;
        }

        /// <summary>
        /// Fills both tables with identity values and converts them in place through the Win32
        /// calls, so entry i holds the converted value of byte i. The loop then walks both tables
        /// down from 255. oemIndex stops at an OEM value whose trip to ANSI and back does not
        /// return itself, and ansiIndex stops at such an ANSI value. The two are then paired so
        /// that each maps to the other. Pairing continues until oemIndex reaches 0, and entry 0 is
        /// never changed.
        /// </summary>
        private void createTables()
        {
            _oem2AnsiTable = new byte[256];
            _ansi2OemTable = new byte[256];
            for (int index = 0; index < 256; ++index)
            {
                _oem2AnsiTable[index] = (byte)index;
                _ansi2OemTable[index] = (byte)index;
            }
            OemToCharBuff(_oem2AnsiTable, _oem2AnsiTable, _oem2AnsiTable.Length);
            CharToOemBuff(_ansi2OemTable, _ansi2OemTable, _ansi2OemTable.Length);
            int oemIndex = byte.MaxValue;
            int ansiIndex = byte.MaxValue;
            while (true)
            {
                // Skips values that already round-trip; the oemIndex != 0 guard keeps the index
                // from going below zero.
                while (_ansi2OemTable[_oem2AnsiTable[oemIndex]] == oemIndex && oemIndex != 0)
                    --oemIndex;
                while (_oem2AnsiTable[_ansi2OemTable[ansiIndex]] == ansiIndex && ansiIndex != 0)
                    --ansiIndex;
                if (oemIndex != 0)
                {
                    // Example: if OEM value oemIndex and ANSI value ansiIndex both fail the round
                    // trip, afterwards oemIndex converts to ansiIndex and ansiIndex converts back to
                    // oemIndex.
                    _oem2AnsiTable[oemIndex] = (byte)ansiIndex;
                    _ansi2OemTable[ansiIndex] = (byte)oemIndex;
                    --oemIndex;
                    --ansiIndex;
                }
                else
                    break;
            }
        }

        public byte[] UnicodeToOem(string str)
        {
            return GetByteFromString(str);
        }

        public string OemToUnicode(byte[] oem)
        {
            return GetStringFromByte(oem);
        }

        /// <summary>
        /// Encodes the string with Encoding.Default, the system ANSI code page on .NET Framework,
        /// then maps each byte through the ANSI-to-OEM table. createTables must have run first.
        /// </summary>
        public byte[] GetByteFromString(string value)
        {
            byte[] bytes = Encoding.Default.GetBytes(value);
            for (int index = 0; index < bytes.Length; ++index)
                bytes[index] = _ansi2OemTable[bytes[index]];
            return bytes;
        }

        /// <summary>
        /// Rewrites the caller's array in place to ANSI bytes before decoding, so the buffer no
        /// longer holds OEM data afterwards.
        /// </summary>
        public string GetStringFromByte(byte[] oem)
        {
            for (int index = 0; index < oem.Length; ++index)
                oem[index] = _oem2AnsiTable[oem[index]];
            return Encoding.Default.GetString(oem);
        }

        /// <summary>
        /// Changes the tool used by later conflict solving; nothing is checked until the tool is
        /// started.
        /// </summary>
        public void SetExternalMergeTool(string externalMerger, string externMergeParamter)
        {
            ExternalMerger = externalMerger;
            ExternalMergeParameter = externMergeParamter;
        }

        /// <summary>
        /// Prepares three text files for an external three-way merge. The base and their versions
        /// are downloaded at the conflict's changeset versions, and yours is a copy of the local
        /// file. Each file is read as OEM bytes and rewritten as ANSI text for the tool. The user
        /// edits the yours copy in the tool, and after confirmation that copy is converted back to
        /// OEM bytes and written to the conflict's merged file name. The temp files are deleted
        /// at the end.
        /// </summary>
        private ResultConflictSolve solveConflictIntern(Conflict conflict)
        {
            string baseTempFileName = Path.GetTempFileName();
            FileInfo baseTempFileInfo = new FileInfo(baseTempFileName);
            // The prefixed name sits next to the file GetTempFileName created, so it stays unique
            // through the temp name while showing the file's role.
            string basePath = Path.Combine(baseTempFileInfo.DirectoryName, "Base - " + baseTempFileInfo.Name);
            _vcs.GetItem(conflict.BaseServerItem, new ChangesetVersionSpec(conflict.BaseVersion)).DownloadFile(basePath);
            File.WriteAllText(basePath, OemToUnicode(File.ReadAllBytes(basePath)), Encoding.Default);
            string theirTempFileName = Path.GetTempFileName();
            FileInfo theirTempFileInfo = new FileInfo(theirTempFileName);
            string theirPath = Path.Combine(theirTempFileInfo.DirectoryName, "Their - " + theirTempFileInfo.Name);
            _vcs.GetItem(conflict.TheirServerItem, new ChangesetVersionSpec(conflict.TheirVersion)).DownloadFile(theirPath);
            File.WriteAllText(theirPath, OemToUnicode(File.ReadAllBytes(theirPath)), Encoding.Default);
            string yoursTempFileName = Path.GetTempFileName();
            FileInfo yoursTempFileInfo = new FileInfo(yoursTempFileName);
            string yoursPath = Path.Combine(yoursTempFileInfo.DirectoryName, "Yours - " + yoursTempFileInfo.Name);
            // Yours is copied from the local file rather than downloaded, so local edits not yet
            // checked in are part of the merge.
            File.Copy(conflict.SourceLocalItem, yoursPath, true);
            File.WriteAllText(yoursPath, OemToUnicode(File.ReadAllBytes(yoursPath)), Encoding.Default);
            try
            {
                try
                {
                    // Example: the template "%1 %2 %3" becomes the base, their and yours paths, each
                    // wrapped in quotes. Waiting for exit keeps the confirmation dialog from appearing
                    // while the tool is still open. When Process.Start returns null because no new
                    // process was started, there is nothing to wait for.
                    Process process = Process.Start(this.ExternalMerger, ExternalMergeParameter.Replace("%1", "\"" + basePath + "\"").Replace("%2", "\"" + theirPath + "\"").Replace("%3", "\"" + yoursPath + "\""));
                    if (process != null)
                        process.WaitForExit();
                }
                catch
                {
                    // Any failure to start the tool, such as an empty or missing executable path, is
                    // reported as the tool not being configured.
                    return ResultConflictSolve.ExternalToolError;
                }
                // Answering No leaves the merged file untouched, so the caller's loop still sees the
                // conflict as unresolved.
                if (DialogResult.Yes != MessageBox.Show(this._messageQuestionConflictResolved, _messageWarning, MessageBoxButtons.YesNo))
                    return ResultConflictSolve.NotSolved;
                // The edited yours copy is the merge result; it is converted back to OEM bytes before
                // it replaces the merged file.
                File.WriteAllBytes(conflict.MergedFileName, UnicodeToOem(File.ReadAllText(yoursPath, Encoding.Default)));
                return ResultConflictSolve.Saved;
            }
            finally
            {
                // The empty temp files and the prefixed copies are all removed, whatever the outcome.
                foreach (string tempFile in new[] { baseTempFileName, basePath, theirTempFileName, theirPath, yoursTempFileName, yoursPath })
                    File.Delete(tempFile);
            }
        }

        public ResultMerge MergeCheckIn(string[] target, bool solveConflictInternal)
        {
            return MergeCheckIn(target, solveConflictInternal, true);
        }

        /// <summary>
        /// Resolves conflicts already recorded in the workspace for the given paths, without
        /// starting a merge itself; CheckInItems passes it the server items from check-in
        /// evaluation. With resolveConflicts false it does nothing and returns OK. Each conflict is
        /// retried until it is resolved or the user chooses to stop, and stopping ends the loop and
        /// returns Canceled.
        /// </summary>
        public ResultMerge MergeCheckIn(string[] target, bool solveConflictInternal, bool resolveConflicts)
        {
            try
            {
                bool canceled = false;
                List<Conflict> conflictList = new List<Conflict>();
                if (resolveConflicts)
                {
                    // Recursive query, so conflicts anywhere below each path are included.
                    conflictList.AddRange(_workspace.QueryConflicts(target, true));
                    MessageBox.Show(this._messageConflict + conflictList.Count);
                    foreach (Conflict conflict in conflictList)
                    {
                        do
                        {
                            bool mergeSafe = false;
                            // First tries an automatic content merge with no UI; the summary then
                            // tells how many regions still conflict.
                            _workspace.MergeContent(conflict, false);
                            // Zero conflicting regions means the automatic result can be accepted
                            // as it is.
                            if (conflict.ContentMergeSummary.TotalConflicting == 0)
                                mergeSafe = true;
                            else if (!solveConflictInternal)
                            {
                                // Otherwise the client's own interactive merge opens, and true
                                // means the user completed it.
                                if (_workspace.MergeContent(conflict, true))
                                    mergeSafe = true;
                            }
                            else
                            {
                                // A tool failure leaves the method at once: conflicts handled so
                                // far stay resolved and the rest stay open.
                                switch (solveConflictIntern(conflict))
                                {
                                    case ResultConflictSolve.ExternalToolError:
                                        return ResultMerge.ExternalNotConfigured;
                                    case ResultConflictSolve.Saved:
                                        mergeSafe = true;
                                        break;
                                }
                            }
                            if (mergeSafe)
                            {
                                // AcceptMerge takes the merged content produced by whichever step
                                // above succeeded.
                                conflict.Resolution = Resolution.AcceptMerge;
                                _workspace.ResolveConflict(conflict);
                            }
                            // No sets canceled. Yes repeats the loop for the same conflict,
                            // starting again with the automatic merge.
                            if (!conflict.IsResolved && DialogResult.No == MessageBox.Show(this._messageConflictNotResolved, _messageWarning, MessageBoxButtons.YesNo))
                                canceled = true;
                        }
                        while (!conflict.IsResolved && !canceled);
                        if (canceled)
                            break;
                    }
                }
                if (!canceled)
                    return ResultMerge.OK;
                return ResultMerge.Canceled;
            }
            catch (NoMergeRelationshipException ex)
            {
                // Raised when the paths have no branch relationship; it gets its own result so
                // callers can tell it apart from other errors.
                return ResultMerge.NoMergeRelationShip;
            }
            catch
            {
                // Any other exception becomes Error.
                return ResultMerge.Error;
            }
        }

        public ResultMerge Merge(string source, string target, bool solveConflictInternal)
        {
            return Merge(source, target, solveConflictInternal, true);
        }

        /// <summary>
        /// Pends a forced, full-depth merge from source to target, then resolves conflicts on both
        /// paths with the same loop as MergeCheckIn. The merged changes stay pending and are not
        /// checked in. ForceMerge merges changes again even when the merge history says they were
        /// already merged.
        /// </summary>
        public ResultMerge Merge(string source, string target, bool solveConflictInternal, bool resolveConflicts)
        {
            try
            {
                bool canceled = false;
                // Failures reported by the merge itself stop the method before any conflict
                // handling.
                if (_workspace.Merge(source, target, null, null, LockLevel.None, RecursionType.Full, MergeOptions.ForceMerge).NumFailures > 0)
                    return ResultMerge.MergeFailure;
                List<Conflict> conflictList = new List<Conflict>();
                if (resolveConflicts)
                {
                    // Conflicts are looked up under both source and target.
                    conflictList.AddRange(_workspace.QueryConflicts(new[] { source, target }, true));
                    MessageBox.Show(this._messageConflict + conflictList.Count);
                    foreach (Conflict conflict in conflictList)
                    {
                        do
                        {
                            bool mergeSafe = false;
                            _workspace.MergeContent(conflict, false);
                            if (conflict.ContentMergeSummary.TotalConflicting == 0)
                                mergeSafe = true;
                            else if (!solveConflictInternal)
                            {
                                if (_workspace.MergeContent(conflict, true))
                                    mergeSafe = true;
                            }
                            else
                            {
                                switch (solveConflictIntern(conflict))
                                {
                                    case ResultConflictSolve.ExternalToolError:
                                        return ResultMerge.ExternalNotConfigured;
                                    case ResultConflictSolve.Saved:
                                        mergeSafe = true;
                                        break;
                                }
                            }
                            if (mergeSafe)
                            {
                                conflict.Resolution = Resolution.AcceptMerge;
                                _workspace.ResolveConflict(conflict);
                            }
                            if (!conflict.IsResolved && DialogResult.No == MessageBox.Show(this._messageConflictNotResolved, _messageWarning, MessageBoxButtons.YesNo))
                                canceled = true;
                        }
                        while (!conflict.IsResolved && !canceled);
                        if (canceled)
                            break;
                    }
                }
                if (!canceled)
                    return ResultMerge.OK;
                return ResultMerge.Canceled;
            }
            catch (NoMergeRelationshipException ex)
            {
                // No branch relationship between source and target gets its own result.
                return ResultMerge.NoMergeRelationShip;
            }
            catch
            {
                return ResultMerge.Error;
            }
        }

        public ResultMerge MergeAndCheckin(string source, string target, bool solveConflictInternal)
        {
            return MergeAndCheckin(source, target, solveConflictInternal, true);
        }

        /// <summary>
        /// Runs the same merge and conflict loop as Merge, then finishes the job. On cancel it
        /// undoes every pending change under target. Otherwise it checks in all pending changes
        /// under target with the comment MERGE followed by the current time. It returns Completed
        /// rather than OK, so callers can tell a checked-in merge from a pending one.
        /// </summary>
        public ResultMerge MergeAndCheckin(string source, string target, bool solveConflictInternal, bool resolveConflicts)
        {
            try
            {
                bool canceled = false;
                if (_workspace.Merge(source, target, null, null, LockLevel.None, RecursionType.Full, MergeOptions.ForceMerge).NumFailures > 0)
                    return ResultMerge.MergeFailure;
                List<Conflict> conflictList = new List<Conflict>();
                if (resolveConflicts)
                {
                    conflictList.AddRange(_workspace.QueryConflicts(new[] { source, target }, true));
                    MessageBox.Show(this._messageConflict + conflictList.Count);
                    foreach (Conflict conflict in conflictList)
                    {
                        do
                        {
                            bool mergeSafe = false;
                            _workspace.MergeContent(conflict, false);
                            if (conflict.ContentMergeSummary.TotalConflicting == 0)
                                mergeSafe = true;
                            else if (!solveConflictInternal)
                            {
                                if (_workspace.MergeContent(conflict, true))
                                    mergeSafe = true;
                            }
                            else
                            {
                                switch (solveConflictIntern(conflict))
                                {
                                    case ResultConflictSolve.ExternalToolError:
                                        return ResultMerge.ExternalNotConfigured;
                                    case ResultConflictSolve.Saved:
                                        mergeSafe = true;
                                        break;
                                }
                            }
                            if (mergeSafe)
                            {
                                conflict.Resolution = Resolution.AcceptMerge;
                                _workspace.ResolveConflict(conflict);
                            }
                            if (!conflict.IsResolved && DialogResult.No == MessageBox.Show(this._messageConflictNotResolved, _messageWarning, MessageBoxButtons.YesNo))
                                canceled = true;
                        }
                        while (!conflict.IsResolved && !canceled);
                        if (canceled)
                            break;
                    }
                }
                if (canceled)
                {
                    // Recursive undo drops the partial merge so target goes back to its state
                    // before this call; true also updates the local files.
                    _workspace.Undo(new string[1] { target }, RecursionType.Full, true);
                    return ResultMerge.Canceled;
                }
                // Only changes under target are checked in; pending work elsewhere in the
                // workspace stays pending.
                PendingChange[] pendingChanges = _workspace.GetPendingChanges(target, RecursionType.Full).ToArray();
                if (pendingChanges.Length > 0)
                    _workspace.CheckIn(pendingChanges, "MERGE " + DateTime.Now);
                return ResultMerge.Completed;
            }
            catch (NoMergeRelationshipException)
            {
                return ResultMerge.NoMergeRelationShip;
            }
            catch
            {
                return ResultMerge.Error;
            }
        }

        /// <summary>
        /// Looks up one file by exact local path among the cached items of the current branch.
        /// String equality is case-sensitive, so a path that differs only in case or separators is
        /// not found.
        /// </summary>
        public ExtendedItem GetItemInfo(string filepath)
        {
            try
            {
                var itemsInfo = _extendedItemsBranch.FirstOrDefault(extendedItemsBranch => extendedItemsBranch.BranchPath == cTfsInfo.BranchLocalPath);
                if (itemsInfo == null) return null;
                return itemsInfo.ExtendedItems.FirstOrDefault(extendedItem => filepath == extendedItem.LocalItem);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Queries every owner's pending sets under the current local branch and groups them by
        /// server item, appending each owner name followed by a semicolon. Example: if owners A and
        /// B both have changes on one item, that entry's user string becomes "A;B;". The new list
        /// replaces the snapshot only when SequenceEqual, using PendingChangesByUser's own
        /// equality, finds a difference. Any exception leaves the snapshot as it was and reports no
        /// change.
        /// </summary>
        public bool HasPendingChangesChanged()
        {
            try
            {
                var pendingByUsers = new List<PendingChangesByUser>();
                var pendingChanges = _vcs.GetPendingSets(new string[1] { CTfsInfo.BranchLocalPath }, RecursionType.Full);
                foreach (var set in pendingChanges)
                {
                    foreach (var pending in set.PendingChanges)
                    {
                        // A linear search per change, so grouping time grows with the square of
                        // the number of changed items.
                        var cu = pendingByUsers.FirstOrDefault(pcu => pcu.ServerPath == pending.ServerItem);
                        if (cu == null)
                        {
                            pendingByUsers.Add(new PendingChangesByUser(set.OwnerName + ";", pending.ServerItem));
                        }
                        else
                        {
                            cu.User = cu.User + set.OwnerName + ";";
                        }
                    }
                }
                if (!_pendingChangesByUser.SequenceEqual(pendingByUsers))
                {
                    _pendingChangesByUser = pendingByUsers;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// navObjectType is used as a subfolder name under the current local branch; returns all
        /// owners' pending sets there, or null on any error.
        /// </summary>
        public PendingSet[] GetPendingByNavType(string navObjectType)
        {
            try
            {
                return _vcs.GetPendingSets(new[] { cTfsInfo.BranchLocalPath + "\\" + navObjectType }, RecursionType.Full);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refreshes the snapshot, then returns the stored list itself. A later change assigns a
        /// new list rather than editing the one the caller holds.
        /// </summary>
        public List<PendingChangesByUser> GetPendingChangesByUser()
        {
            try
            {
                HasPendingChangesChanged();
                return _pendingChangesByUser;
            }
            catch
            {
                return null;
            }
        }

        public List<PendingChangesByUser> GetPendingChangesByUserAndNavType(string navObjectType)
        {
            try
            {
                HasPendingChangesChanged();
                // Keeps entries whose server path starts with the branch server path, a slash and
                // the type; for example, branch $/Proj/MAIN and type Table keep paths beginning
                // with $/Proj/MAIN/Table.
                return _pendingChangesByUser.Where(pcUser => pcUser.ServerPath.StartsWith(cTfsInfo.BranchServerPath + "/" + navObjectType)).ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pending sets of all owners under the current branch, unlike GetMyPendingChanges, which
        /// reads only this workspace.
        /// </summary>
        public PendingSet[] GetPendingChanges()
        {
            try
            {
                return _vcs.GetPendingSets(new string[1] { cTfsInfo.BranchLocalPath }, RecursionType.Full);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every pending change in this workspace, across all mapped folders.
        /// </summary>
        public PendingChange[] GetMyPendingChanges()
        {
            try
            {
                return _workspace.GetPendingChanges();
            }
            catch
            {
                return null;
            }
        }

        public PendingChange[] GetMyPendingByNavType(string navObjectType)
        {
            try
            {
                return _workspace.GetPendingChanges(cTfsInfo.BranchLocalPath + "\\" + navObjectType, RecursionType.Full);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when this workspace has at least one pending change on the path; errors count as
        /// none.
        /// </summary>
        public bool HasPendingChanges(string filepath)
        {
            try
            {
                var myPendingChanges = _workspace.GetPendingChanges(filepath);
                return myPendingChanges.Count() != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the number of pending changes equals the number of paths given; for
        /// example, three paths with pending changes on only two of them gives false.
        /// </summary>
        public bool HasPendingChanges(string[] filepaths)
        {
            try
            {
                var myPendingChanges = _workspace.GetPendingChanges(filepaths);
                return filepaths.Count() == myPendingChanges.Count();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs the branch cache; a missing entry for the current branch returns null rather than
        /// an empty array.
        /// </summary>
        public ExtendedItem[] GetItemInfoByNavTypeAndRangeID(string navObjectType, int firstID, int lastID)
        {
            try
            {
                ExtendedItemsBranch extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                List<ExtendedItem> extendedItemsResult = new List<ExtendedItem>();
                if (extendedItemsBranch != null)
                {
                    // Keeps cached items whose local path contains the branch path plus the type
                    // folder, then keeps those whose number lies in the inclusive range. With
                    // firstID 10 and lastID 20, items numbered 10 and 20 are kept and 21 is not.
                    extendedItemsResult.AddRange(from extendedItem in extendedItemsBranch.ExtendedItems
                                                 where extendedItem.LocalItem != null
                                                 where extendedItem.LocalItem.Contains(cTfsInfo.BranchLocalPath + "\\" + navObjectType)
                                                 let info = new FileInfo(extendedItem.LocalItem)
                                                 // The number comes from StringNumeric applied to the
                                                 // file name with its extension text removed. If
                                                 // int.Parse cannot read NumericString, it throws and
                                                 // the whole method returns null.
                                                 let sn = StringNumeric.GetStringNumeric(info.Name.Replace(info.Extension, string.Empty))
                                                 let id = int.Parse(sn.NumericString)
                                                 where firstID <= id && lastID >= id
                                                 select extendedItem);
                    return extendedItemsResult.ToArray();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same folder filter as the range overload, without the number test; Contains matches the
        /// folder text anywhere in the local path.
        /// </summary>
        public ExtendedItem[] GetItemInfoByNavType(string navObjectType)
        {
            try
            {
                ExtendedItemsBranch extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                if (extendedItemsBranch != null)
                    return extendedItemsBranch.ExtendedItems
                        .Where(extendedItem => extendedItem.LocalItem != null && extendedItem.LocalItem.Contains(cTfsInfo.BranchLocalPath + "\\" + navObjectType))
                        .ToArray();
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This overload has no catch: it reads the cache directly and needs GetLatest to have
        /// created it. Returns a new array from ToArray, or null when the current branch has no
        /// cache entry.
        /// </summary>
        public ExtendedItem[] GetActualExtendedItems()
        {
            var extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => { return _eib.BranchPath == cTfsInfo.BranchLocalPath; });
            return extendedItemsBranch != null ? extendedItemsBranch.ExtendedItems.ToArray() : null;
        }

        /// <summary>
        /// Keeps the input order and drops paths that have no cached item, so the result can be
        /// shorter than filePaths.
        /// </summary>
        public ExtendedItem[] GetItemInfo(IEnumerable<string> filePaths)
        {
            try
            {
                var extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                if (extendedItemsBranch == null) return null;
                return filePaths.Select(str => extendedItemsBranch.ExtendedItems.FirstOrDefault(item => item.LocalItem == str)).Where(item2 => item2 != null).ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks that the path exists as a file at the latest version, then gets it as of the
        /// changeset; Overwrite replaces a writable local copy. A file deleted in the latest
        /// version returns false even if it existed in that changeset.
        /// </summary>
        public bool GetSpecificVersion(string filePath, Changeset changeset)
        {
            try
            {
                if (!_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)) return false;
                var spec = new ChangesetVersionSpec(changeset.ChangesetId);
                _workspace.Get(new string[1] { filePath }, spec, RecursionType.Full, GetOptions.GetAll | GetOptions.Overwrite);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches only files already in the branch cache. The content is the latest server
        /// version, downloaded into a stream without touching the local file.
        /// </summary>
        public Stream GetLatestVersionStream(string filePath)
        {
            try
            {
                var extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                if (extendedItemsBranch == null) return null;
                var item = extendedItemsBranch.ExtendedItems.FirstOrDefault(extendedItem => filePath == extendedItem.LocalItem);
                if (item == null) return null;
                var actualTfsItem = _vcs.GetItem(filePath, VersionSpec.Latest);
                return actualTfsItem.DownloadFile();

            }
            catch
            {
                ;
            }
            return null;
        }

        /// <summary>
        /// Maps the local path to its server item and gets that item at the latest version. GetAll
        /// downloads it even when the workspace records it as current.
        /// </summary>
        public bool GetLatestVersion(string filePath)
        {
            try
            {
                if (!_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)) return false;
                var serverItem = _workspace.TryGetServerItemForLocalItem(filePath);
                _workspace.Get(new[] { serverItem }, VersionSpec.Latest, RecursionType.Full, GetOptions.GetAll);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the file up in the branch cache, then downloads it by item ID rather than by path,
        /// as of the given changeset, into a stream.
        /// </summary>
        public Stream GetSpecificVersionStream(string filePath, Changeset changeset)
        {
            try
            {
                var extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                if (extendedItemsBranch == null) return null;
                var item = extendedItemsBranch.ExtendedItems.FirstOrDefault(extendedItem => filePath == extendedItem.LocalItem);
                if (item == null) return null;
                var actualTfsItem = _vcs.GetItem(item.ItemId, changeset.ChangesetId);
                return actualTfsItem.DownloadFile();

            }
            catch
            {
                ;
            }
            return null;
        }

        /// <summary>
        /// Returns the full history of the path, counted from the latest version, with changes
        /// included and a maximum count of int.MaxValue. A path that does not exist as a file now
        /// returns null, as does any error.
        /// </summary>
        public List<Changeset> GetItemHistory(string filePath)
        {
            try
            {
                if (!_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)) return null;
                var itemHistories = _vcs.QueryHistory(filePath, VersionSpec.Latest, 0, RecursionType.Full, string.Empty,
                  null, VersionSpec.Latest, int.MaxValue, true, false);
                return itemHistories.Cast<Changeset>().ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes a server folder and checks the deletion in. It then refreshes the cache for the
        /// current branch and drops any cache entry stored under branchPath. The folder is got
        /// first so the workspace holds its items before the delete is pended.
        /// </summary>
        public ResultBranch DeleteBranch(string branchPath)
        {
            try
            {
                if (!_vcs.ServerItemExists(branchPath,
                  VersionSpec.Latest,
                  DeletedState.NonDeleted,
                  ItemType.Folder))
                {
                    return ResultBranch.MappingError;
                }

                _workspace.Get(new[] { branchPath }, VersionSpec.Latest, RecursionType.Full, GetOptions.None);
                int deleteCount = _workspace.PendDelete(branchPath, RecursionType.Full);
                // PendDelete returns how many deletes it pended; zero means nothing under the path
                // could be deleted.
                if (deleteCount == 0)
                {
                    return ResultBranch.CanNotDelete;
                }

                PendingChange[] pendingChanges = _workspace.GetPendingChanges(branchPath, RecursionType.Full);
                if (pendingChanges.Length > 0)
                {
                    _workspace.CheckIn(pendingChanges, "REMOVE_BRANCH");
                }
                var extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                if (extendedItemsBranch != null)
                {
                    extendedItemsBranch.ExtendedItems = _workspace.GetExtendedItems(ItemSpec.FromStrings(new[] { cTfsInfo.BranchLocalPath },
                            RecursionType.Full),
                        DeletedState.NonDeleted,
                        ItemType.File)[0];
                }
                // The cache is keyed by local path, so this removal only finds an entry when
                // branchPath is given in that form.
                extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == branchPath);
                if (extendedItemsBranch != null)
                    _extendedItemsBranch.Remove(extendedItemsBranch);
                return ResultBranch.OK;

            }
            catch (ItemExistsException)
            {
                // Exception types from the client library are mapped to distinct results so
                // callers can react to each.
                return ResultBranch.ItemExist;
            }
            catch (ItemNotFoundException)
            {
                return ResultBranch.ItemNotExist;
            }
            catch
            {
                return ResultBranch.Error;
            }
        }

        /// <summary>
        /// Returns the folder's own extended information, without recursion. GetExtendedItems
        /// returns one array per item spec, so [0] is this folder's list and its first entry is the
        /// folder itself.
        /// </summary>
        public ExtendedItem GetBranchServerItemInfo(string branchPath)
        {
            try
            {

                var itemSpec = new ItemSpec(branchPath, RecursionType.None);
                var itemSpecs = new[] { itemSpec };
                var folderItems = _vcs.GetExtendedItems(itemSpecs, DeletedState.NonDeleted, ItemType.Folder)[0];
                return folderItems.Count() > 0 ? folderItems[0] : null;

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// CreateBranch commits on the server in one step and returns the new changeset ID. The
        /// comment is then written onto that changeset and saved with Update.
        /// </summary>
        public ResultBranch CreateBranchWithComment(string sourcePath, string targetPath, string comment)
        {
            try
            {
                if (!_vcs.ServerItemExists(sourcePath,
                        VersionSpec.Latest,
                        DeletedState.NonDeleted,
                        ItemType.Folder))
                {
                    return ResultBranch.MappingError;
                }
                int changesetId = _vcs.CreateBranch(sourcePath, targetPath, VersionSpec.Latest);
                Changeset changeset = _vcs.GetChangeset(changesetId);
                changeset.Comment = comment;
                changeset.Update();
                return ResultBranch.OK;
            }
            catch (ItemExistsException)
            {
                return ResultBranch.ItemExist;
            }
            catch (ItemNotFoundException)
            {
                return ResultBranch.ItemNotExist;
            }
            catch
            {
                return ResultBranch.Error;
            }
        }

        /// <summary>
        /// Reads the branch history tree of the branch base path. [0][0] is the root node for the
        /// one item requested, and its children are the branches made from it.
        /// </summary>
        public ICollection GetItemBranches()
        {
            try
            {
                ItemSpec[] itemSpecs = new ItemSpec[]
                                          {
                                              new ItemSpec(cTfsInfo.ServerBranchBasePath, RecursionType.None)
                                          };
                BranchHistoryTreeItem[][] branchHistory = _vcs.GetBranchHistory(itemSpecs, VersionSpec.Latest);
                return branchHistory[0][0].Children;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Labels whose scope is the current branch server path plus a slash, with their items
        /// included; name and owner are not filtered.
        /// </summary>
        public List<VersionControlLabel> GetLabels()
        {
            try
            {
                VersionControlLabel[] vscLabels = _vcs.QueryLabels(null, cTfsInfo.BranchServerPath + "/", null, true);
                return vscLabels.ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only resets the spec; files on disk stay at the label version until the next GetLatest
        /// gets them.
        /// </summary>
        public void SetWorkOnLatest()
        {
            cTfsInfo.ActualVersionSpec = VersionSpec.Latest;
        }

        /// <summary>
        /// Gets the whole workspace at the given version with overwrite, and refreshes the branch
        /// cache only when the get performed operations. The spec is stored before the get, so it
        /// stays set even when the get throws and false is returned. While the spec is not Latest,
        /// GetLatest(bool) skips its get step.
        /// </summary>
        public bool SetWorkOnLabelVersion(VersionSpec spec)
        {
            if (spec == null) return false;
            try
            {
                cTfsInfo.ActualVersionSpec = spec;
                var stat = _workspace.Get(cTfsInfo.ActualVersionSpec, GetOptions.GetAll | GetOptions.Overwrite);
                if (stat.NumOperations > 0)
                {
                    var extendedItemsBranch = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                    if (extendedItemsBranch != null)
                        extendedItemsBranch.ExtendedItems = _workspace.GetExtendedItems(ItemSpec.FromStrings(new[] { cTfsInfo.BranchLocalPath },
                            RecursionType.Full),
                        DeletedState.NonDeleted,
                        ItemType.File)[0];
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Switches the current branch, taking the local path from the workspace mapping. For an
        /// unmapped folder the lookup throws and false is returned, with BranchServerPath already
        /// changed. The new branch gets its cache entry on the next GetLatest.
        /// </summary>
        public bool SetWorkingFolder(string workingServFolder)
        {
            try
            {
                cTfsInfo.BranchServerPath = workingServFolder;
                cTfsInfo.BranchLocalPath = _workspace.GetLocalItemForServerItem(workingServFolder);
                cTfsInfo.ActualVersionSpec = VersionSpec.Latest;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Labels everything under the current local branch at the latest version, with no scope.
        /// LabelChildOption.Fail makes the call fail rather than alter existing label items.
        /// </summary>
        public bool CreateLabelAllLatest(string label, string comment)
        {
            try
            {
                var lbl = new VersionControlLabel(_vcs, label, null, string.Empty, comment);

                var lblspec = new ItemSpec(cTfsInfo.BranchLocalPath, RecursionType.Full);
                var lblitemSpecs = new LabelItemSpec[1];
                lblitemSpecs[0] = new LabelItemSpec(lblspec, VersionSpec.Latest, false);
                _vcs.CreateLabel(lbl, lblitemSpecs, LabelChildOption.Fail);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the label by name within the current branch server path. When the deleted
        /// label's spec has the same DisplayString as the spec in use, work goes back to the
        /// latest version.
        /// </summary>
        public bool DeleteLabel(VersionControlLabel label)
        {
            try
            {
                _vcs.DeleteLabel(label.Name, cTfsInfo.BranchServerPath);
                var labelVersionSpec = new LabelVersionSpec(label.Name, label.Scope);
                if (labelVersionSpec.DisplayString == cTfsInfo.ActualVersionSpec.DisplayString)
                    cTfsInfo.ActualVersionSpec = VersionSpec.Latest;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses empty input and any path that already exists as a file on the server, so a
        /// partly new list adds nothing. Adds are pended recursively and checked in only when the
        /// project uses exclusive check-out; otherwise they stay pending. Work items are linked by
        /// ID with their check-in action, each loaded from a new work-item store. The branch cache
        /// is refreshed afterwards.
        /// </summary>
        public bool AddItems(IEnumerable<string> filePaths, string comment, Dictionary<int, WorkItemCheckinAction> workItems = null)
        {
            try
            {
                if (filePaths == null || filePaths.Count() == 0) return false;
                if (filePaths.Any(filePath => _vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)))
                    return false;
                _workspace.PendAdd(filePaths.ToArray(), true);
                if (CTfsInfo.ExclusiveCheckout)
                {
                    var myPendingChanges = _workspace.GetPendingChanges(filePaths.ToArray());
                    if (workItems != null)
                    {
                        var wis = new WorkItemStore(this._tfsTeamProjectCollection);
                        var witci = workItems.Select(keyValuePair => new WorkItemCheckinInfo(wis.GetWorkItem(keyValuePair.Key), keyValuePair.Value)).ToList();
                        if (myPendingChanges.Length > 0)
                            _workspace.CheckIn(myPendingChanges, comment, null, witci.ToArray(), null);
                    }
                    else
                    {
                        if (myPendingChanges.Length > 0)
                        {
                            _workspace.CheckIn(myPendingChanges, comment);
                        }
                    }
                }
                GetLatest(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works like AddItems in reverse: every path must already exist on the server. Deletes are
        /// pended recursively and checked in only under exclusive check-out, then the cache is
        /// refreshed.
        /// </summary>
        public bool RemoveItems(IEnumerable<string> filePaths, string comment, Dictionary<int, WorkItemCheckinAction> workItems = null)
        {
            try
            {
                if (filePaths == null || filePaths.Count() == 0) return false;
                if (filePaths.Any(filePath => !_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)))
                    return false;
                _workspace.PendDelete(filePaths.ToArray(), RecursionType.Full);
                var myPendingChanges = _workspace.GetPendingChanges(filePaths.ToArray());
                if (CTfsInfo.ExclusiveCheckout)
                {
                    if (workItems != null)
                    {
                        var wis = new WorkItemStore(this._tfsTeamProjectCollection);
                        var witci = workItems.Select(keyValuePair => new WorkItemCheckinInfo(wis.GetWorkItem(keyValuePair.Key), keyValuePair.Value)).ToList();
                        if (myPendingChanges.Length > 0)
                            _workspace.CheckIn(myPendingChanges, comment, null, witci.ToArray(), null);
                    }
                    else
                    {
                        if (myPendingChanges.Length > 0)
                        {
                            _workspace.CheckIn(myPendingChanges, comment);
                        }
                    }
                }

                GetLatest(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes only when at least one path has a pending change, then refreshes the cache;
        /// returns true even when there was nothing to undo.
        /// </summary>
        public bool UndoItems(IEnumerable<string> filePaths)
        {
            try
            {
                if (filePaths == null || filePaths.Count() == 0) return false;
                var myPendingChanges = _workspace.GetPendingChanges(filePaths.ToArray());
                if (myPendingChanges.Length > 0)
                {
                    _workspace.Undo(filePaths.ToArray());
                }
                GetLatest(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks in this workspace's pending changes on the given paths. Under exclusive
        /// check-out, every path must already exist on the server. The changes are evaluated first,
        /// and any conflicts go through MergeCheckIn on their server items. Any result other than
        /// OK stops with MergeBreak before anything is checked in. Paths with no pending changes go
        /// straight to the cache refresh and still report Complete.
        /// </summary>
        public ResultCheckIn CheckInItems(IEnumerable<string> filePaths, string comment, bool solveConflictInternal, Dictionary<int, WorkItemCheckinAction> workItems = null)
        {
            try
            {
                if (filePaths == null || filePaths.Count() == 0) return ResultCheckIn.NoSourcesFounded;
                if (CTfsInfo.ExclusiveCheckout)
                {
                    if (filePaths.Any(filePath => !_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)))
                        return ResultCheckIn.ItemsNotCheckedOut;
                }
                var myPendingChanges = _workspace.GetPendingChanges(filePaths.ToArray());
                if (workItems != null)
                {
                    var wis = new WorkItemStore(this._tfsTeamProjectCollection);
                    var witci = workItems.Select(keyValuePair => new WorkItemCheckinInfo(wis.GetWorkItem(keyValuePair.Key), keyValuePair.Value)).ToList();
                    if (myPendingChanges.Length > 0)
                    {
                        // CheckinEvaluationOptions.All covers notes, policies and conflicts; only
                        // the conflicts are acted on here.
                        var evr = _workspace.EvaluateCheckin(CheckinEvaluationOptions.All, null, myPendingChanges, comment, null, witci.ToArray());
                        if (evr.Conflicts.Count() > 0)
                        {
                            var itemsToMerge = evr.Conflicts.Select(conflict => { return conflict.ServerItem; }).ToList();
                            var result = MergeCheckIn(itemsToMerge.ToArray(), solveConflictInternal);
                            if (result != ResultMerge.OK) return ResultCheckIn.MergeBreak;
                        }
                        _workspace.CheckIn(myPendingChanges, comment, null, witci.ToArray(), null);
                    }
                }
                else
                {
                    if (myPendingChanges.Length > 0)
                    {
                        var evr = _workspace.EvaluateCheckin(CheckinEvaluationOptions.All, null, myPendingChanges, comment, null, null);
                        if (evr.Conflicts.Count() > 0)
                        {
                            var itemsToMerge = evr.Conflicts.Select(conflict => { return conflict.ServerItem; }).ToList();
                            var result = MergeCheckIn(itemsToMerge.ToArray(), solveConflictInternal);
                            if (result != ResultMerge.OK) return ResultCheckIn.MergeBreak;
                        }
                        _workspace.CheckIn(myPendingChanges, comment);
                    }
                }

                GetLatest(true);
                return ResultCheckIn.Complete;
            }
            catch
            {
                return ResultCheckIn.Error;
            }
        }

        /// <summary>
        /// Pends edits on paths that all exist on the server, then refreshes the cache. Any
        /// failure, including the check-out exception, returns false.
        /// </summary>
        public bool CheckOutItems(IEnumerable<string> filePaths)
        {
            try
            {
                if (filePaths == null || filePaths.Count() == 0) return false;
                if (filePaths.Any(filePath => !_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File)))
                    return false;
                _workspace.PendEdit(filePaths.ToArray());
                GetLatest(true);
                return true;
            }
            catch (ItemNotCheckedOutException e)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        public List<WorkItem> GetWorkItems(string type, string state)
        {
            try
            {
                var resultItems = new List<WorkItem>();

                var strQuery = "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = @project";
                var workItemCollection = workItemStore.Query(strQuery, new Hashtable { { "project", cTfsInfo.ProjectName } });
                foreach (WorkItem item in workItemCollection)
                {
                    if ((string.IsNullOrEmpty(type) || item.Type.Name == type) && (string.IsNullOrEmpty(state) || item.State == state))
                    {
                        resultItems.Add(item);
                    }
                }
                return resultItems;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the collection and takes its version control and work-item services before
        /// authenticating. Any exception, such as a malformed address in the Uri constructor,
        /// returns false.
        /// </summary>
        private bool connectToServer(string tpcAddress)
        {
            try
            {
                cTfsInfo.ServerUrl = tpcAddress;
                _tfsTeamProjectCollection = new TfsTeamProjectCollection(new Uri(tpcAddress));
                _vcs = (VersionControlServer)_tfsTeamProjectCollection.GetService(typeof(VersionControlServer));
                workItemStore = (WorkItemStore)_tfsTeamProjectCollection.GetService(typeof(WorkItemStore));
                _tfsTeamProjectCollection.Authenticate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the project up by exact name in a separate work-item store opened from the server
        /// URL; it needs connectToServer to have set the collection first.
        /// </summary>
        private bool existTfsProjects2008(string projectName)
        {
            try
            {
                if (_tfsTeamProjectCollection == null) return false;
                var store = new WorkItemStore(cTfsInfo.ServerUrl);
                return store.Projects.Cast<Project>().Any(pr => pr.Name == projectName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refreshes the workspace information and forces a full overwrite get of one path; unlike
        /// the bool overload, it does not touch the cache.
        /// </summary>
        public bool GetLatest(string branchPath)
        {
            try
            {
                _workspace.Refresh();
                _workspace.Get(new[] { branchPath }, VersionSpec.Latest, RecursionType.Full, GetOptions.GetAll | GetOptions.Overwrite);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the branch cache in step with the server. The first call for the current local
        /// branch gets the whole workspace and stores the branch's file items. It then re-gets
        /// files whose local copy is missing, gets the branch folder if it still does not exist,
        /// and returns Updated. Later calls get the branch only while working on Latest. They
        /// rebuild the cache when items were never loaded, when the get updated something, or when
        /// updateItems forces it; otherwise they return None.
        /// </summary>
        public ResultGetLatest GetLatest(bool updateItems = false)
        {
            try
            {
                if (_extendedItemsBranch == null)
                {
                    _extendedItemsBranch = new List<ExtendedItemsBranch>();
                }
                // Refresh reloads the workspace mappings from the server before anything is got.
                _workspace.Refresh();

                var exItemsBran = _extendedItemsBranch.FirstOrDefault(_eib => _eib.BranchPath == cTfsInfo.BranchLocalPath);
                GetStatus get = null;
                if (exItemsBran != null)
                {
                    if (cTfsInfo.ActualVersionSpec == VersionSpec.Latest)
                    {
                        // On a label version nothing is got, so local files stay at that label.
                        get = _workspace.Get(new[] { cTfsInfo.BranchLocalPath }, VersionSpec.Latest, RecursionType.Full, GetOptions.Overwrite);
                    }
                    if (exItemsBran.ExtendedItems == null || ((get != null && get.NumUpdated > 0) || updateItems))
                    {
                        exItemsBran.ExtendedItems = _workspace.GetExtendedItems(ItemSpec.FromStrings(new[] { cTfsInfo.BranchLocalPath },
                          RecursionType.Full),
                        DeletedState.NonDeleted,
                        ItemType.File)[0];
                        return ResultGetLatest.Updated;
                    }
                    return ResultGetLatest.None;
                }
                // A plain Get brings every mapped folder to the latest version.
                get = _workspace.Get();
                var extendedItemsBranch = new ExtendedItemsBranch(cTfsInfo.BranchLocalPath, _workspace.GetExtendedItems(ItemSpec.FromStrings(new[] { cTfsInfo.BranchLocalPath },
                      RecursionType.Full),
                    DeletedState.NonDeleted,
                    ItemType.File)[0]);
                _extendedItemsBranch.Add(extendedItemsBranch);
                var missingFiles = checkFilesExist(extendedItemsBranch);
                // RecursionType.None because each entry is one file's server path. GetAll
                // downloads files that the server records as present locally but that are missing
                // on disk.
                _workspace.Get(missingFiles.ToArray(), VersionSpec.Latest, RecursionType.None, GetOptions.GetAll);
                if (!Directory.Exists(cTfsInfo.BranchLocalPath))
                    _workspace.Get(new[] { cTfsInfo.BranchLocalPath }, cTfsInfo.ActualVersionSpec, RecursionType.Full, GetOptions.GetAll);
                return ResultGetLatest.Updated;
            }
            catch
            {
                return ResultGetLatest.Error;
            }
        }

        /// <summary>
        /// Collects the server paths of cached items whose local file is missing on disk; items
        /// with no local path are skipped.
        /// </summary>
        private List<string> checkFilesExist(ExtendedItemsBranch eib)
        {
            var fileNames = new List<string>();
            foreach (var item in eib.ExtendedItems)
            {
                if (item.LocalItem != null && !File.Exists(item.LocalItem))
                {
                    fileNames.Add(item.SourceServerItem);
                }
            }
            return fileNames;
        }

        /// <summary>
        /// Looks up the fixed-name workspace owned by the current Windows account name. Any lookup
        /// failure, including no such workspace, returns null.
        /// </summary>
        private Workspace workspaceExist()
        {
            try
            {
                var windowsIdentity = WindowsIdentity.GetCurrent();
                if (windowsIdentity == null) return null;
                return _vcs.GetWorkspace("NavisionWorkspace", windowsIdentity.Name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the project's exclusive check-out setting in cTfsInfo and turns
        /// get-latest-on-checkout on when it is off. Returns false only when setting that flag
        /// throws.
        /// </summary>
        private bool getTeamProjectIsExclusiveCheckout()
        {
            var teamProject = _vcs.GetTeamProject(CTfsInfo.ProjectName);
            cTfsInfo.ExclusiveCheckout = teamProject.ExclusiveCheckout;
            if (!teamProject.GetLatestOnCheckout)
            {
                try
                {
                    teamProject.GetLatestOnCheckout = true;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Empty string when the server cannot report the authorized user.
        /// </summary>
        public string GetActualUser()
        {
            try
            {
                return _vcs.AuthorizedUser;
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reuses or creates the fixed-name workspace, then makes sure the project's server path
        /// maps to the work folder. An unmapped path gets a new mapping. A path mapped to another
        /// local folder first loses that mapping and any mapping on the work folder, each removal
        /// ignoring failures, and then the new mapping is made. MappingConflictException becomes
        /// MappingConflict; other failures become Error.
        /// </summary>
        private ResultCheckWorkSpace getWorkspace()
        {
            try
            {
                // A new workspace is created only when the lookup finds none.
                _workspace = workspaceExist() ?? _vcs.CreateWorkspace("NavisionWorkspace", _vcs.AuthorizedUser);
                if (!_workspace.IsServerPathMapped(cTfsInfo.ServerProjectName))
                {
                    try
                    {
                        var workingFolder = new WorkingFolder(cTfsInfo.ServerProjectName, cTfsInfo.WorkspacePath);
                        _workspace.CreateMapping(workingFolder);
                    }
                    catch (MappingConflictException)
                    {
                        return ResultCheckWorkSpace.MappingConflict;
                    }
                    catch
                    {
                        return ResultCheckWorkSpace.Error;
                    }
                }
                else
                {
                    var localItem = _workspace.GetLocalItemForServerItem(cTfsInfo.ServerProjectName);
                    // Exact string comparison: a trailing backslash or different letter case
                    // counts as a different folder and causes remapping.
                    if (localItem != cTfsInfo.WorkspacePath)
                    {
                        try
                        {
                            var findInternWorkingFolder = _workspace.GetWorkingFolderForServerItem(cTfsInfo.ServerProjectName);
                            _workspace.DeleteMapping(findInternWorkingFolder);
                        }
                        catch
                        {; }
                        try
                        {
                            var findWorkingFolder = _workspace.GetWorkingFolderForLocalItem(cTfsInfo.WorkspacePath);
                            _workspace.DeleteMapping(findWorkingFolder);
                        }
                        catch
                        {; }
                        try
                        {
                            var workingFolder = new WorkingFolder(cTfsInfo.ServerProjectName, cTfsInfo.WorkspacePath);
                            _workspace.CreateMapping(workingFolder);
                        }
                        catch (MappingConflictException)
                        {
                            return ResultCheckWorkSpace.MappingConflict;
                        }
                        catch
                        {
                            return ResultCheckWorkSpace.Error;
                        }
                    }
                }
                return ResultCheckWorkSpace.OK;
            }
            catch
            {
                return ResultCheckWorkSpace.Error;
            }
        }

        /// <summary>
        /// Creates and checks in the MAIN folder only when the branch base path is missing on the
        /// server; an existing local folder is reused.
        /// </summary>
        private void createMainPath()
        {
            if (_vcs.ServerItemExists(cTfsInfo.ServerBranchBasePath,
                VersionSpec.Latest,
                DeletedState.NonDeleted,
                ItemType.Folder))
                return;
            if (!Directory.Exists(cTfsInfo.BranchLocalPath))
            {
                Directory.CreateDirectory(cTfsInfo.BranchLocalPath);
            }
            _workspace.PendAdd(cTfsInfo.BranchLocalPath);
            var myPendingChanges = _workspace.GetPendingChanges(cTfsInfo.BranchLocalPath);
            if (myPendingChanges.Length > 0)
            {
                _workspace.CheckIn(myPendingChanges, "MAIN Created");
            }
        }

        /// <summary>
        /// Gets the latest language file and compares its number with languageID. Text that does
        /// not parse as a whole number leaves actualLanguageID at 0, so it matches only a
        /// languageID of 0. A file missing on the server reports NotExistOnServer, so Connect can
        /// create it.
        /// </summary>
        private ResultCheckLanguage checkLanguage(int languageID)
        {
            try
            {
                if (!_vcs.ServerItemExists(cTfsInfo.LanguagePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File))
                {
                    return ResultCheckLanguage.NotExistOnServer;
                }
                var serverItem = _workspace.GetServerItemForLocalItem(cTfsInfo.LanguagePath);
                _workspace.Get(new[] { serverItem }, VersionSpec.Latest, RecursionType.Full, GetOptions.GetAll);
                var actualText = File.ReadAllText(cTfsInfo.LanguagePath);
                int actualLanguageID;
                int.TryParse(actualText, out actualLanguageID);
                return actualLanguageID == languageID ? ResultCheckLanguage.LanguageOk : ResultCheckLanguage.LanguageUnequal;
            }
            catch
            {
                return ResultCheckLanguage.Error;
            }
        }

        /// <summary>
        /// Adds one new file and checks it in with the comment Language. Returns false when the
        /// file already exists on the server or when anything fails.
        /// </summary>
        private bool addLanguageItems(string filePath)
        {
            try
            {
                if (_vcs.ServerItemExists(filePath, VersionSpec.Latest, DeletedState.NonDeleted, ItemType.File))
                {
                    return false;
                }
                _workspace.PendAdd(new[] { filePath }, true);
                var myPendingChanges = _workspace.GetPendingChanges(filePath);
                if (myPendingChanges.Length > 0)
                {
                    _workspace.CheckIn(myPendingChanges, "Language");
                }
                _workspace.GetExtendedItems(ItemSpec.FromStrings(new[] { cTfsInfo.LanguagePath },
                    RecursionType.Full),
                    DeletedState.NonDeleted,
                    ItemType.File);
                return true;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the ID as decimal text into the local language file, replacing any local copy,
        /// then adds the file to the server.
        /// </summary>
        private bool createLanguageOnTFS(int languageID)
        {
            try
            {
                File.WriteAllText(cTfsInfo.LanguagePath, languageID.ToString());
                return addLanguageItems(cTfsInfo.LanguagePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Releases the project collection; the server and workspace objects are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (_tfsTeamProjectCollection != null)
                _tfsTeamProjectCollection.Dispose();
        }
    }
}
