/*
 * The library's one short example: connects a work folder to a team project on a server folder,
 * gets the latest version, adds and checks in two object files, and prints what the cache and
 * the history hold. Arguments: server folder, team project, work folder, language id.
 */
using System;
using System.IO;
using System.Linq;
using selsanex.TFSConnector;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: Example.exe <server folder> <team project> <work folder> <language id>");
                return 2;
            }
            // On the stand-in server a team project is a folder: the administrator's part.
            Directory.CreateDirectory(Path.Combine(args[0], args[1]));
            var result = ResultInit.None;
            var connector = new TfsConnector().Connect(ref result, args[0], "server", args[1], args[2],
                "Conflicts: ", "The conflict is not resolved. Go on?", "Is the conflict resolved?", "Warning",
                int.Parse(args[3]), string.Empty, string.Empty);
            Console.WriteLine("Connect: " + result);
            if (connector == null)
                return 1;
            Console.WriteLine("GetLatest: " + connector.GetLatest());
            Console.WriteLine("User: " + connector.GetActualUser());
            foreach (var item in connector.GetActualExtendedItems())
                Console.WriteLine("  " + item.SourceServerItem + " -> " + item.LocalItem);

            var tableFolder = connector.CTfsInfo.BranchLocalPath + @"\Table";
            Directory.CreateDirectory(tableFolder);
            var files = new[] { tableFolder + @"\Tab18.txt", tableFolder + @"\Tab27.txt" };
            foreach (var file in files.Where(file => !File.Exists(file)))
                File.WriteAllText(file, "OBJECT Table " + Path.GetFileNameWithoutExtension(file).Substring(3) + " Example\r\n{\r\n}\r\n");
            Console.WriteLine("AddItems: " + connector.AddItems(files, "Example objects"));
            Console.WriteLine("CheckInItems: " + connector.CheckInItems(files, "Example objects", false));
            Console.WriteLine("Tables 1..99:");
            foreach (var item in connector.GetItemInfoByNavTypeAndRangeID("Table", 1, 99))
                Console.WriteLine("  " + item.SourceServerItem);
            Console.WriteLine("History of " + files[0] + ":");
            foreach (var changeset in connector.GetItemHistory(files[0]))
                Console.WriteLine("  " + changeset.ChangesetId + " " + changeset.Owner + " " + changeset.Comment);
            return 0;
        }
    }
}
