using System.IO;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;
using Xunit;

namespace TFSConnector.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectOnNewProjectCreatesMainAndLanguage()
        {
            var server = new TestServer();
            var result = ResultInit.None;
            var connector = server.Connect(ref result, server.WorkFolder);
            Assert.NotNull(connector);
            var vcs = server.Vcs;
            Assert.True(vcs.ServerItemExists("$/Nav/MAIN", VersionSpec.Latest, DeletedState.NonDeleted, ItemType.Folder));
            Assert.Equal("1031", File.ReadAllText(Path.Combine(server.WorkFolder, "Language.txt")));
        }
    }
}
