/*
 * Stand-in for Microsoft's work-item tracking client (namespaces
 * Microsoft.TeamFoundation.WorkItemTracking.Client and .Common), which cannot be had here. A team
 * project's work items are read from <server folder>/<Project>/WorkItems.txt, one a line as
 * Id;Type;State;Title; states changed by check-ins are kept by the in-process server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Common;

namespace Microsoft.TeamFoundation.WorkItemTracking.Common
{
    public class WorkItemTrackingException : Exception
    {
        public WorkItemTrackingException(string message) : base(message) { }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class Project
    {
        public string Name { get; internal set; }
    }

    public class WorkItemType
    {
        public string Name { get; internal set; }
    }

    public class WorkItem
    {
        public int Id { get; internal set; }
        public WorkItemType Type { get; internal set; }
        public string State { get; internal set; }
        public string Title { get; internal set; }
        internal Project Project;
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(IList<WorkItem> items) : base(items) { }
    }

    public class WorkItemStore
    {
        private readonly TfsServer server;

        public WorkItemStore(TfsTeamProjectCollection collection)
        {
            server = collection.Server;
        }

        public WorkItemStore(string address) : this(new TfsTeamProjectCollection(new Uri(address)))
        {
        }

        /// <summary>
        /// Every subfolder of the server folder is a team project.
        /// </summary>
        public Project[] Projects
        {
            get { return server.ProjectNames().Select(name => new Project { Name = name }).ToArray(); }
        }

        public WorkItem GetWorkItem(int id)
        {
            var item = allWorkItems().FirstOrDefault(workItem => workItem.Id == id);
            if (item == null)
                throw new WorkItemTrackingException("Work item " + id + " does not exist.");
            return item;
        }

        /// <summary>
        /// Understands conditions [Field] = @name or [Field] = 'text', joined by AND, over
        /// System.Id, System.TeamProject, System.WorkItemType and System.State.
        /// </summary>
        public WorkItemCollection Query(string wiql, IDictionary context)
        {
            IEnumerable<WorkItem> items = allWorkItems();
            // Only the WHERE part is read in this stub. The selected columns are not looked at,
            // and an ORDER BY after WHERE becomes part of the last condition, which makes it
            // throw, whereas the real store sorts the results by it.
            var where = Regex.Match(wiql, @"\bWHERE\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (where.Success)
            {
                foreach (var condition in Regex.Split(where.Groups[1].Value, @"\bAND\b", RegexOptions.IgnoreCase))
                {
                    var match = Regex.Match(condition, @"^\s*\[(?<field>[^\]]+)\]\s*=\s*(?:@(?<name>\w+)|'(?<text>[^']*)')\s*$");
                    if (!match.Success)
                        throw new WorkItemTrackingException("Cannot read the condition: " + condition);
                    var field = match.Groups["field"].Value;
                    var value = match.Groups["name"].Success ? Convert.ToString(context[match.Groups["name"].Value]) : match.Groups["text"].Value;
                    items = items.Where(item => string.Equals(fieldValue(item, field), value, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }
            return new WorkItemCollection(items.ToList());
        }

        private static string fieldValue(WorkItem item, string field)
        {
            switch (field)
            {
                case "System.Id": return item.Id.ToString();
                case "System.TeamProject": return item.Project.Name;
                case "System.WorkItemType": return item.Type.Name;
                case "System.State": return item.State;
                default: throw new WorkItemTrackingException("Unknown field " + field);
            }
        }

        private List<WorkItem> allWorkItems()
        {
            var items = new List<WorkItem>();
            foreach (var project in Projects)
            {
                var file = Path.Combine(Path.Combine(server.Folder, project.Name), "WorkItems.txt");
                if (!File.Exists(file))
                    continue;
                foreach (var line in File.ReadAllLines(file).Where(line => line.Trim().Length > 0))
                {
                    var parts = line.Split(new[] { ';' }, 4);
                    var item = new WorkItem { Id = int.Parse(parts[0]), Type = new WorkItemType { Name = parts[1] }, State = parts[2], Title = parts.Length > 3 ? parts[3] : string.Empty, Project = project };
                    string state;
                    if (server.WorkItemStates.TryGetValue(item.Id, out state))
                        item.State = state;
                    items.Add(item);
                }
            }
            return items;
        }
    }
}
