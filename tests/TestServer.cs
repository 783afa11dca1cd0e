/*
 * Test helpers: a new stand-in server folder with one team project and a work folder under a
 * fresh temporary folder, a connector connected to them as a caller connects, files written
 * under the current branch, a second user's workspace, and answers to the message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;

namespace TFSConnector.Tests
{
    public class TestServer
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tfs-" + Guid.NewGuid().ToString("N"));
        public readonly string Project = "Nav";
        public string ServerFolder { get { return Path.Combine(Root, "server"); } }
        public string WorkFolder { get { return Path.Combine(Root, "work"); } }

        public TestServer(bool exclusiveCheckout = false)
        {
            Directory.CreateDirectory(Path.Combine(ServerFolder, Project));
            Vcs.GetTeamProject(Project).ExclusiveCheckout = exclusiveCheckout;
        }

        public VersionControlServer Vcs
        {
            get { return (VersionControlServer)new TfsTeamProjectCollection(new Uri(ServerFolder)).GetService(typeof(VersionControlServer)); }
        }

        public TfsConnector Connect(int language = 1031)
        {
            var result = ResultInit.None;
            return Connect(ref result, WorkFolder, language);
        }

        public TfsConnector Connect(ref ResultInit result, string workFolder, int language = 1031)
        {
            return new TfsConnector().Connect(ref result, ServerFolder, "server", Project, workFolder,
                "Conflicts: ", "Not resolved. Go on?", "Resolved?", "Warning", language, "", "");
        }

        /// <summary>
        /// Writes a file under the connector's current branch and gives its local path.
        /// </summary>
        public static string Write(TfsConnector connector, string relativePath, string text)
        {
            var path = connector.CTfsInfo.BranchLocalPath + "\\" + relativePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\', '/')));
            File.WriteAllText(path, text, Encoding.Default);
            return path;
        }

        public static string Read(string path)
        {
            return File.ReadAllText(path, Encoding.Default);
        }

        public static string Content(Stream stream)
        {
            return new StreamReader(stream, Encoding.Default).ReadToEnd();
        }

        /// <summary>
        /// The workspace of another user, who maps $/Nav/MAIN to a folder of its own.
        /// </summary>
        public Workspace SecondUser(out string mainFolder)
        {
            mainFolder = Path.Combine(Root, "second");
            Workspace workspace;
            try
            {
                workspace = Vcs.GetWorkspace("Second", "second");
            }
            catch (VersionControlException)
            {
                workspace = Vcs.CreateWorkspace("Second", "second");
                workspace.CreateMapping(new WorkingFolder("$/Nav/MAIN", mainFolder));
            }
            workspace.Get();
            return workspace;
        }

        /// <summary>
        /// The second user changes a checked-in file and checks the change in.
        /// </summary>
        public void SecondUserChanges(string relativePath, string text)
        {
            string mainFolder;
            var workspace = SecondUser(out mainFolder);
            var path = mainFolder + "\\" + relativePath;
            workspace.PendEdit(new[] { path });
            File.WriteAllText(path, text, Encoding.Default);
            workspace.CheckIn(workspace.GetPendingChanges(), "second user");
        }
    }

    /// <summary>
    /// Answers the modal message boxes shown on this thread, in order; a box beyond the given
    /// answers gets No.
    /// </summary>
    public sealed class MessageBoxAnswers : IDisposable
    {
        private readonly Queue<DialogResult> answers;
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly Timer timer = new Timer { Interval = 50 };

        public MessageBoxAnswers(params DialogResult[] answers)
        {
            this.answers = new Queue<DialogResult>(answers);
            timer.Tick += (sender, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !answered.Contains(form));
                if (box == null)
                    return;
                answered.Add(box);
                box.DialogResult = this.answers.Count > 0 ? this.answers.Dequeue() : DialogResult.No;
            };
            timer.Start();
        }

        public int Shown { get { return answered.Count; } }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
