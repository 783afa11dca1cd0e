/*
 * Exercises the branch and label operations of TfsConnector against a fresh TestServer. Each test
 * starts from a connector that has fetched the latest MAIN content and checked in Table\Tab1.txt
 * with the text v1. The branch test creates DEV from MAIN, switches the working folder between
 * branches and deletes DEV again. The label test pins the workspace to a labelled version and
 * checks that later check-ins by this or a second user stay out of the local file until work
 * returns to latest.
 */
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;
using Xunit;

namespace TFSConnector.Tests
{
    public class BranchLabelTests
    {
        private readonly TestServer server = new TestServer();
        private readonly TfsConnector connector;
        private readonly string file;

        /// <summary>
        /// The file is written under CTfsInfo.BranchLocalPath, then added and checked in, so v1 is
        /// the first server content of Tab1.txt that both tests branch from or label.
        /// </summary>
        public BranchLabelTests()
        {
            connector = server.Connect();
            connector.GetLatest();
            file = TestServer.Write(connector, @"Table\Tab1.txt", "v1");
            connector.AddItems(new[] { file }, "add");
            connector.CheckInItems(new[] { file }, "add", false);
        }

        [Fact]
        public void CreateSwitchListAndDeleteBranches()
        {
            Assert.Equal(ResultBranch.OK, connector.CreateBranchWithComment("$/Nav/MAIN", "$/Nav/DEV", "DEV made"));
            // QueryHistory with a maximum count of 1 returns only the newest changeset on DEV, and
            // its comment must be the one passed to CreateBranchWithComment.
            Assert.Equal("DEV made", server.Vcs.QueryHistory("$/Nav/DEV", VersionSpec.Latest, 0, RecursionType.Full, null, null, null, 1, false, false).Cast<Changeset>().Single().Comment);
            // Branching again to an existing target is expected to give ItemExist, and a source
            // path that does not exist gives MappingError as a result value rather than an
            // exception.
            Assert.Equal(ResultBranch.ItemExist, connector.CreateBranchWithComment("$/Nav/MAIN", "$/Nav/DEV", "again"));
            Assert.Equal(ResultBranch.MappingError, connector.CreateBranchWithComment("$/Nav/NONE", "$/Nav/X", "none"));

            // After one branch, GetItemBranches is expected to hold exactly one tree item, and its
            // relative branches to $/Nav/DEV.
            Assert.Equal("$/Nav/DEV", connector.GetItemBranches().Cast<BranchHistoryTreeItem>().Single().Relative.BranchToItem.ServerItem);
            Assert.NotNull(connector.GetBranchServerItemInfo("$/Nav/DEV"));
            Assert.Null(connector.GetBranchServerItemInfo("$/Nav/NONE"));

            Assert.True(connector.SetWorkingFolder("$/Nav/DEV"));
            // Switching to DEV is expected to map it to WorkFolder\DEV, and CTfsInfo follows the
            // switch.
            Assert.Equal(server.WorkFolder + @"\DEV", connector.CTfsInfo.BranchLocalPath);
            Assert.Equal(ResultGetLatest.Updated, connector.GetLatest());
            Assert.Equal(server.WorkFolder + @"\DEV\Table\Tab1.txt", connector.GetActualExtendedItems().Single().LocalItem);
            Assert.Equal("v1", TestServer.Read(server.WorkFolder + @"\DEV\Table\Tab1.txt"));
            // A branch path that does not exist on the server is refused with false.
            Assert.False(connector.SetWorkingFolder("$/Other/MAIN"));

            // Work returns to MAIN before DEV is deleted, and a second delete of the same branch
            // reports MappingError.
            Assert.True(connector.SetWorkingFolder("$/Nav/MAIN"));
            Assert.Equal(ResultBranch.OK, connector.DeleteBranch("$/Nav/DEV"));
            Assert.Null(connector.GetBranchServerItemInfo("$/Nav/DEV"));
            Assert.Equal(ResultBranch.MappingError, connector.DeleteBranch("$/Nav/DEV"));
        }

        [Fact]
        public void LabelsFixAVersionToWorkOn()
        {
            // A second label with the same name R1 is refused, so exactly one label remains.
            Assert.True(connector.CreateLabelAllLatest("R1", "release 1"));
            Assert.False(connector.CreateLabelAllLatest("R1", "again"));
            var label = connector.GetLabels().Single();
            Assert.Equal("R1", label.Name);

            connector.CheckOutItems(new[] { file });
            File.WriteAllText(file, "v2");
            connector.CheckInItems(new[] { file }, "v2", false);
            // After v2 is checked in, pinning to R1 rewrites the local file back to v1 at once. A
            // later GetLatest still keeps v1 until SetWorkOnLatest clears the pin.
            Assert.True(connector.SetWorkOnLabelVersion(new LabelVersionSpec(label.Name, label.Scope)));
            Assert.Equal("v1", TestServer.Read(file));
            connector.GetLatest();
            Assert.Equal("v1", TestServer.Read(file));
            connector.SetWorkOnLatest();
            connector.GetLatest();
            Assert.Equal("v2", TestServer.Read(file));
            // A null label version is refused with false.
            Assert.False(connector.SetWorkOnLabelVersion(null));

            Assert.True(connector.CreateLabelAllLatest("R2", "release 2"));
            // Deleting a different label, R2, keeps the R1 pin, so the second user's v3 check-in
            // is not fetched.
            Assert.True(connector.SetWorkOnLabelVersion(new LabelVersionSpec(label.Name, label.Scope)));
            Assert.True(connector.DeleteLabel(connector.GetLabels().Single(other => other.Name == "R2")));
            server.SecondUserChanges(@"Table\Tab1.txt", "v3");
            connector.GetLatest();
            Assert.Equal("v1", TestServer.Read(file));

            // Deleting the label the workspace is pinned to lets GetLatest fetch the newest
            // content again, here v3.
            Assert.True(connector.DeleteLabel(label));
            Assert.Empty(connector.GetLabels());
            connector.GetLatest();
            Assert.Equal("v3", TestServer.Read(file));
        }
    }
}
