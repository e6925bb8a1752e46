// Stand-in for the work item tracking client object model's store (no registry serves it): one
// in-memory store per collection, holding projects, work item types with their field definitions
// and the saved work items. Reads hand out copies at a revision; BatchSave refuses a stale copy.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// Set-up helpers aside, the store in this stub lives only in memory, so a second factory call
    /// with the same URI returns the same collection and store rather than a new connection to a
    /// server.
    /// </summary>
    public static class TfsTeamProjectCollectionFactory
    {
        private static readonly ConcurrentDictionary<Uri, TfsTeamProjectCollection> Collections = new ConcurrentDictionary<Uri, TfsTeamProjectCollection>();

        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri)
        {
            return Collections.GetOrAdd(uri, p => new TfsTeamProjectCollection(p));
        }
    }

    public class TfsTeamProjectCollection
    {
        private readonly WorkItemStore _store;

        internal TfsTeamProjectCollection(Uri uri)
        {
            Uri = uri;
            Name = uri.Segments.Last();
            _store = new WorkItemStore(this);
        }

        public Uri Uri { get; private set; }

        public string Name { get; private set; }

        public T GetService<T>() where T : class
        {
            // Only the WorkItemStore comes back from this stub, and any other service type gives
            // null, whereas the real collection also serves other services, such as
            // VersionControlServer.
            return _store as T;
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// This stub has only two field types, while the real FieldType enum has more, such as Integer,
    /// DateTime and PlainText.
    /// </summary>
    public enum FieldType
    {
        String,
        Double
    }

    public enum CoreField
    {
        TeamProject
    }

    public class WorkItemStore
    {
        internal const string TeamProjectField = "System.TeamProject";
        private readonly Dictionary<int, WorkItem> _saved = new Dictionary<int, WorkItem>();
        private Project[] _projects = new Project[0];

        internal WorkItemStore(Microsoft.TeamFoundation.Client.TfsTeamProjectCollection teamProjectCollection)
        {
            TeamProjectCollection = teamProjectCollection;
        }

        public Microsoft.TeamFoundation.Client.TfsTeamProjectCollection TeamProjectCollection { get; private set; }

        public IEnumerable<Project> Projects { get { return _projects; } }

        /// <summary>
        /// Set-up: adds the field to the type (creating project and type as needed), or changes
        /// the help text of a field the type has.
        /// </summary>
        public void AddField(string projectName, string workItemTypeName, string referenceName, FieldType fieldType, string helpText)
        {
            lock (_saved)
            {
                var project = _projects.SingleOrDefault(p => p.Name == projectName);
                if (project == null)
                {
                    project = new Project(projectName);
                    _projects = _projects.Concat(new[] { project }).ToArray();
                }
                project.WorkItemType(workItemTypeName).AddField(new FieldDefinition(referenceName, fieldType, helpText));
            }
        }

        /// <summary>
        /// Set-up: a new work item of an existing type, with no field values and no links.
        /// </summary>
        public void AddWorkItem(int id, string projectName, string workItemTypeName)
        {
            lock (_saved)
            {
                var project = _projects.Single(p => p.Name == projectName);
                var workItem = new WorkItem(this, id, project.WorkItemTypes.Single(p => p.Name == workItemTypeName));
                workItem.Values[TeamProjectField] = projectName;
                _saved.Add(id, workItem);
            }
        }

        /// <summary>
        /// Set-up: makes parentId the one parent of childId, saving both with a new revision.
        /// </summary>
        public void Link(int parentId, int childId)
        {
            lock (_saved)
            {
                var child = Saved(childId);
                var parent = Saved(parentId);
                child.ParentId = parentId;
                child.Revision++;
                parent.Revision++;
            }
        }

        public WorkItem GetWorkItem(int id)
        {
            lock (_saved)
            {
                return Read(id);
            }
        }

        /// <summary>
        /// The WIQL is ignored here: the stub returns a copy of each listed id that exists, in the
        /// order given, while the real Query applies the WIQL to those ids.
        /// </summary>
        public WorkItemCollection Query(int[] ids, string wiql)
        {
            lock (_saved)
            {
                return new WorkItemCollection(ids.Where(_saved.ContainsKey).Select(Read).ToList());
            }
        }

        public BatchSaveError[] BatchSave(WorkItem[] workItems)
        {
            var errors = new List<BatchSaveError>();
            lock (_saved)
            {
                foreach (var workItem in workItems.Where(p => p.IsDirty))
                {
                    var saved = Saved(workItem.Id);
                    if (saved.Revision != workItem.Revision)
                    {
                        errors.Add(new BatchSaveError(workItem, new InvalidOperationException(string.Format("Work item {0} was read at revision {1} and has since been saved at revision {2}", workItem.Id, workItem.Revision, saved.Revision))));
                        continue;
                    }
                    workItem.Revision++;
                    workItem.ChangedBy = Environment.UserName;
                    workItem.IsDirty = false;
                    saved.CopyFrom(workItem);
                }
            }
            return errors.ToArray();
        }

        /// <summary>
        /// The recursive hierarchy of a Hierarchy-Forward link query: (0, root) first, then each
        /// parent to child link, every parent before its children.
        /// </summary>
        internal WorkItemLinkInfo[] HierarchyLinks(int sourceId)
        {
            lock (_saved)
            {
                var links = new List<WorkItemLinkInfo> { new WorkItemLinkInfo(0, sourceId) };
                for (int i = 0; i < links.Count; i++)
                {
                    var parentId = links[i].TargetId;
                    links.AddRange(ChildIds(parentId).Select(p => new WorkItemLinkInfo(parentId, p)));
                }
                return links.ToArray();
            }
        }

        private WorkItem Saved(int id)
        {
            WorkItem saved;
            if (!_saved.TryGetValue(id, out saved))
            {
                throw new ArgumentException(string.Format("Work item {0} does not exist", id), "id");
            }
            return saved;
        }

        private WorkItem Read(int id)
        {
            var saved = Saved(id);
            var copy = new WorkItem(this, id, saved.Type);
            copy.CopyFrom(saved);
            var links = ChildIds(id).Select(p => new WorkItemLink(WorkItemLinkTypeEnd.Child, p)).ToList();
            if (saved.ParentId > 0)
            {
                links.Insert(0, new WorkItemLink(WorkItemLinkTypeEnd.Parent, saved.ParentId));
            }
            copy.WorkItemLinks = new WorkItemLinkCollection(links);
            return copy;
        }

        private IEnumerable<int> ChildIds(int parentId)
        {
            return _saved.Values.Where(p => p.ParentId == parentId).Select(p => p.Id).OrderBy(p => p).ToList();
        }
    }

    public class Project
    {
        private WorkItemType[] _workItemTypes = new WorkItemType[0];

        internal Project(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IEnumerable<WorkItemType> WorkItemTypes { get { return _workItemTypes; } }

        internal WorkItemType WorkItemType(string name)
        {
            var workItemType = _workItemTypes.SingleOrDefault(p => p.Name == name);
            if (workItemType == null)
            {
                workItemType = new WorkItemType(name);
                _workItemTypes = _workItemTypes.Concat(new[] { workItemType }).ToArray();
            }
            return workItemType;
        }
    }

    public class WorkItemType
    {
        private FieldDefinition[] _fieldDefinitions = new FieldDefinition[0];

        internal WorkItemType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IEnumerable<FieldDefinition> FieldDefinitions { get { return _fieldDefinitions; } }

        internal void AddField(FieldDefinition fieldDefinition)
        {
            var existing = _fieldDefinitions.SingleOrDefault(p => p.ReferenceName == fieldDefinition.ReferenceName);
            if (existing != null)
            {
                existing.HelpText = fieldDefinition.HelpText;
                return;
            }
            _fieldDefinitions = _fieldDefinitions.Concat(new[] { fieldDefinition }).ToArray();
        }
    }

    public class FieldDefinition
    {
        internal FieldDefinition(string referenceName, FieldType fieldType, string helpText)
        {
            ReferenceName = referenceName;
            FieldType = fieldType;
            HelpText = helpText;
        }

        public string ReferenceName { get; private set; }

        public FieldType FieldType { get; private set; }

        public string HelpText { get; internal set; }
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(IList<WorkItem> workItems)
            : base(workItems)
        {
        }
    }

    public class BatchSaveError
    {
        internal BatchSaveError(WorkItem workItem, Exception exception)
        {
            WorkItem = workItem;
            Exception = exception;
        }

        public WorkItem WorkItem { get; private set; }

        public Exception Exception { get; private set; }
    }

    public struct WorkItemLinkInfo
    {
        public WorkItemLinkInfo(int sourceId, int targetId)
            : this()
        {
            SourceId = sourceId;
            TargetId = targetId;
        }

        public int SourceId { get; private set; }

        public int TargetId { get; private set; }
    }

    /// <summary>
    /// Runs the recursive Hierarchy-Forward link query of the source id named in the WIQL.
    /// </summary>
    public class Query
    {
        private readonly WorkItemStore _store;
        private readonly string _wiql;

        public Query(WorkItemStore store, string wiql)
        {
            _store = store;
            _wiql = wiql;
        }

        public WorkItemLinkInfo[] RunLinkQuery()
        {
            // Only the source id is taken from the WIQL in this stub, and the link type, mode and
            // other conditions are ignored, unlike the real RunLinkQuery, which evaluates the
            // whole statement.
            var source = Regex.Match(_wiql, @"\[Source\]\.\[System\.Id\]\s*=\s*(\d+)");
            if (!source.Success)
            {
                throw new ArgumentException("The link query names no source id: " + _wiql);
            }
            return _store.HierarchyLinks(int.Parse(source.Groups[1].Value));
        }
    }
}
