/*
 * Covers the item operations of TfsConnector on a checked-in MAIN branch: getting latest and
 * single versions, lookups by path, object type and ID range, adding, checking out, undoing,
 * removing, checking in, and pending changes of this user and of a second user's workspace. Most
 * tests start through connectWith, which writes each named file with the text "<name> v1", adds it
 * and checks it in. Two tests also build a second TestServer with exclusive checkout, to compare
 * how AddItems, RemoveItems and CheckInItems behave there.
 */
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;
using Xunit;

namespace TFSConnector.Tests
{
    public class ItemTests
    {
        private readonly TestServer server = new TestServer();

        /// <summary>
        /// Connects, adds the files with the given texts under MAIN and checks them in.
        /// </summary>
        private TfsConnector connectWith(params string[] files)
        {
            // GetLatest runs before the files are written under the branch's local path. AddItems
            // must succeed and CheckInItems must report Complete, so every test using this helper
            // fails early if setup breaks.
            var connector = server.Connect();
            connector.GetLatest();
            var paths = files.Select(file => TestServer.Write(connector, file, file + " v1")).ToList();
            Assert.True(connector.AddItems(paths, "add"));
            Assert.Equal(ResultCheckIn.Complete, connector.CheckInItems(paths, "add", false));
            return connector;
        }

        [Fact]
        public void GetLatestFillsTheCacheAndFollowsOtherUsers()
        {
            // The first connector's file is deleted locally, and a new connector on the same
            // server and work folder must restore it, reporting Updated. A repeat call with
            // nothing new reports None.
            var path = connectWith(@"Table\Tab18.txt").CTfsInfo.BranchLocalPath + @"\Table\Tab18.txt";
            File.Delete(path);
            var connector = server.Connect();
            Assert.Equal(ResultGetLatest.Updated, connector.GetLatest());
            Assert.Equal(@"Table\Tab18.txt v1", TestServer.Read(path));
            Assert.Equal(ResultGetLatest.None, connector.GetLatest());

            // After the second user checks in v2, GetLatest fetches it. The overload given true is
            // expected to report Updated again even with no new change.
            server.SecondUserChanges(@"Table\Tab18.txt", "v2");
            Assert.Equal(ResultGetLatest.Updated, connector.GetLatest());
            Assert.Equal("v2", TestServer.Read(path));
            Assert.Equal(ResultGetLatest.Updated, connector.GetLatest(true));

            // GetLatest for a single path overwrites a local edit with the server content and
            // returns true.
            File.WriteAllText(path, "local");
            Assert.True(connector.GetLatest(path));
            Assert.Equal("v2", TestServer.Read(path));
        }

        [Fact]
        public void LookupsReadTheCache()
        {
            var connector = connectWith(@"Table\Tab10.txt", @"Table\Tab20.txt", @"Table\Tab21.txt", @"Codeunit\Cod15.txt");
            var main = connector.CTfsInfo.BranchLocalPath;
            // GetItemInfo maps a local path to its server item. For a list, a path not under
            // version control such as Tab99 is left out, giving one entry.
            Assert.Equal("$/Nav/MAIN/Table/Tab10.txt", connector.GetItemInfo(main + @"\Table\Tab10.txt").SourceServerItem);
            Assert.Single(connector.GetItemInfo(new[] { main + @"\Table\Tab10.txt", main + @"\Table\Tab99.txt" }));
            Assert.Equal(4, connector.GetActualExtendedItems().Length);
            // Three of the four files are Table files, so the Table count is 3. The range 10 to 20
            // includes both ends, picking Tab10 and Tab20 but not Tab21.
            Assert.Equal(3, connector.GetItemInfoByNavType("Table").Length);
            Assert.Equal(new[] { "$/Nav/MAIN/Table/Tab10.txt", "$/Nav/MAIN/Table/Tab20.txt" },
                connector.GetItemInfoByNavTypeAndRangeID("Table", 10, 20).Select(item => item.SourceServerItem).OrderBy(item => item));
        }

        [Fact]
        public void AddItemsPendsOrChecksInByCheckoutMode()
        {
            var connector = connectWith(@"Table\Tab1.txt");
            var added = TestServer.Write(connector, @"Table\Tab2.txt", "new");
            // Without exclusive checkout, AddItems only pends the add, so one pending change
            // remains and the item already shows in GetItemInfo.
            Assert.True(connector.AddItems(new[] { added }, "add"));
            Assert.Single(connector.GetMyPendingChanges());
            Assert.NotNull(connector.GetItemInfo(added));

            var third = TestServer.Write(connector, @"Table\Tab3.txt", "new");
            // A batch holding one new file and one file already under version control fails as a
            // whole: the result is false and the new file gets no pending change. An empty list
            // also gives false.
            Assert.False(connector.AddItems(new[] { third, connector.CTfsInfo.BranchLocalPath + @"\Table\Tab1.txt" }, "add"));
            Assert.False(connector.HasPendingChanges(third));
            Assert.False(connector.AddItems(new string[0], "add"));

            // With exclusive checkout on the project, AddItems is expected to check the file in at
            // once, so no pending change remains and the file has history.
            var exclusive = new TestServer(true).Connect();
            exclusive.GetLatest();
            var file = TestServer.Write(exclusive, @"Table\Tab4.txt", "new");
            Assert.True(exclusive.AddItems(new[] { file }, "add"));
            Assert.Empty(exclusive.GetMyPendingChanges());
            Assert.NotNull(exclusive.GetItemHistory(file));
        }

        [Fact]
        public void CheckOutUndoRemoveAndCheckIn()
        {
            var connector = connectWith(@"Table\Tab1.txt", @"Table\Tab2.txt");
            var first = connector.CTfsInfo.BranchLocalPath + @"\Table\Tab1.txt";
            var second = connector.CTfsInfo.BranchLocalPath + @"\Table\Tab2.txt";
            Assert.True(connector.CheckOutItems(new[] { first }));
            File.WriteAllText(first, "edited");
            // UndoItems restores the checked-in text and clears the pending edit.
            Assert.True(connector.UndoItems(new[] { first }));
            Assert.Equal(@"Table\Tab1.txt v1", TestServer.Read(first));
            Assert.Empty(connector.GetMyPendingChanges());

            Assert.True(connector.CheckOutItems(new[] { first }));
            File.WriteAllText(first, "edited");
            // RemoveItems deletes the local file, and the pending delete is then checked in
            // together with the edit under one comment.
            Assert.True(connector.RemoveItems(new[] { second }, "remove"));
            Assert.False(File.Exists(second));
            Assert.Equal(ResultCheckIn.Complete, connector.CheckInItems(new[] { first, second }, "edit and remove", false));
            Assert.Equal("edited", TestServer.Content(server.Vcs.GetItem("$/Nav/MAIN/Table/Tab1.txt", VersionSpec.Latest).DownloadFile()));
            // A deleted item has no history, so the result is null. For the edited file, the
            // newest changeset comes first.
            Assert.Null(connector.GetItemHistory(second));
            Assert.Equal("edit and remove", connector.GetItemHistory(first)[0].Comment);
            // Checking in an empty list gives NoSourcesFounded.
            Assert.Equal(ResultCheckIn.NoSourcesFounded, connector.CheckInItems(new string[0], "none", false));

            var exclusive = new TestServer(true).Connect();
            exclusive.GetLatest();
            var file = TestServer.Write(exclusive, @"Table\Tab4.txt", "new");
            // Under exclusive checkout, checking in a file that was never added gives
            // ItemsNotCheckedOut. Adding it and then removing it leaves no pending change and no
            // history.
            Assert.Equal(ResultCheckIn.ItemsNotCheckedOut, exclusive.CheckInItems(new[] { file }, "new", false));
            Assert.True(exclusive.AddItems(new[] { file }, "add"));
            Assert.True(exclusive.RemoveItems(new[] { file }, "remove"));
            Assert.Empty(exclusive.GetMyPendingChanges());
            Assert.Null(exclusive.GetItemHistory(file));
        }

        [Fact]
        public void PendingChangesOfThisAndAllUsers()
        {
            var connector = connectWith(@"Table\Tab1.txt", @"Codeunit\Cod1.txt");
            var table = connector.CTfsInfo.BranchLocalPath + @"\Table\Tab1.txt";
            var codeunit = connector.CTfsInfo.BranchLocalPath + @"\Codeunit\Cod1.txt";
            connector.CheckOutItems(new[] { table });
            // GetMyPendingByNavType filters this user's pending changes by object type.
            Assert.Single(connector.GetMyPendingChanges());
            Assert.Single(connector.GetMyPendingByNavType("Table"));
            Assert.Empty(connector.GetMyPendingByNavType("Codeunit"));
            Assert.True(connector.HasPendingChanges(table));
            // The array overload is true only when every path has a pending change: false while
            // Cod1 is not checked out, true after it is.
            Assert.False(connector.HasPendingChanges(new[] { table, codeunit }));
            connector.CheckOutItems(new[] { codeunit });
            Assert.True(connector.HasPendingChanges(new[] { table, codeunit }));

            string mainFolder;
            var second = server.SecondUser(out mainFolder);
            second.PendEdit(new[] { mainFolder + @"\Table\Tab1.txt" });
            // GetPendingChanges covers all users' workspaces, one pending set per owner, expected
            // with the current user first.
            Assert.Equal(new[] { WindowsIdentity.GetCurrent().Name, "second" }, connector.GetPendingChanges().Select(set => set.OwnerName));
            // Both users edit Tab1.txt, so Table counts two pending entries across users.
            Assert.Equal(2, connector.GetPendingByNavType("Table").Length);
            Assert.Single(connector.GetPendingByNavType("Codeunit"));
        }

        [Fact]
        public void PendingChangesByUserReportEachChangeOnce()
        {
            var connector = connectWith(@"Table\Tab1.txt", @"Codeunit\Cod1.txt");
            connector.CheckOutItems(new[] { connector.CTfsInfo.BranchLocalPath + @"\Table\Tab1.txt" });
            string mainFolder;
            var second = server.SecondUser(out mainFolder);
            second.PendEdit(new[] { mainFolder + @"\Table\Tab1.txt", mainFolder + @"\Codeunit\Cod1.txt" });

            // HasPendingChangesChanged is true once after the pending state changes and false on
            // the next call with nothing new. The second user's undo later makes it true again.
            Assert.True(connector.HasPendingChangesChanged());
            Assert.False(connector.HasPendingChangesChanged());
            var byUser = connector.GetPendingChangesByUser();
            // GetPendingChangesByUser gives one entry per server path and joins its owners, each
            // followed by a semicolon. Tab1.txt, pended by both users, gives the current user's
            // name, then "second;".
            Assert.Equal(WindowsIdentity.GetCurrent().Name + ";second;", byUser.Single(entry => entry.ServerPath == "$/Nav/MAIN/Table/Tab1.txt").User);
            Assert.Equal("second;", connector.GetPendingChangesByUserAndNavType("Codeunit").Single().User);

            second.Undo(new[] { mainFolder + @"\Codeunit\Cod1.txt" });
            Assert.True(connector.HasPendingChangesChanged());
            // After the second user's undo, no one has Cod1 pending, so the Codeunit list is
            // empty.
            Assert.Empty(connector.GetPendingChangesByUserAndNavType("Codeunit"));
        }

        [Fact]
        public void VersionsStreamsAndHistory()
        {
            var connector = connectWith(@"Table\Tab1.txt");
            var path = connector.CTfsInfo.BranchLocalPath + @"\Table\Tab1.txt";
            server.SecondUserChanges(@"Table\Tab1.txt", "v2");
            // History runs newest first: the second user's changeset, then the add, so index 1 is
            // the original version.
            var history = connector.GetItemHistory(path);
            Assert.Equal(new[] { "second user", "add" }, history.Select(changeset => changeset.Comment));
            var older = history[1];

            // The stream methods return content without touching the local file.
            // GetSpecificVersion writes the older version to disk, and GetLatestVersion writes the
            // newest one back.
            Assert.Equal("v2", TestServer.Content(connector.GetLatestVersionStream(path)));
            Assert.Equal(@"Table\Tab1.txt v1", TestServer.Content(connector.GetSpecificVersionStream(path, older)));
            Assert.True(connector.GetSpecificVersion(path, older));
            Assert.Equal(@"Table\Tab1.txt v1", TestServer.Read(path));
            Assert.True(connector.GetLatestVersion(path));
            Assert.Equal("v2", TestServer.Read(path));
            // A path that was never added has no history and gives null.
            Assert.Null(connector.GetItemHistory(connector.CTfsInfo.BranchLocalPath + @"\Table\Tab9.txt"));
            Assert.Equal(WindowsIdentity.GetCurrent().Name, connector.GetActualUser());
        }
    }
}
