// Stand-in for the work item tracking client object model's work item (no registry serves it): a
// copy read from the in-memory WorkItemStore, with its field values, its Parent/Child links and
// its attachments; a change marks it dirty for WorkItemStore.BatchSave.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItem
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly List<Attachment> AttachmentList = new List<Attachment>();

        internal WorkItem(WorkItemStore store, int id, WorkItemType type)
        {
            Store = store;
            Id = id;
            Type = type;
            Revision = 1;
            ChangedBy = Environment.UserName;
            Fields = new FieldCollection(this);
            Attachments = new AttachmentCollection(this);
            WorkItemLinks = new WorkItemLinkCollection(new List<WorkItemLink>());
        }

        internal int ParentId { get; set; }

        internal int Revision { get; set; }

        public WorkItemStore Store { get; private set; }

        public int Id { get; private set; }

        public WorkItemType Type { get; private set; }

        public FieldCollection Fields { get; private set; }

        public AttachmentCollection Attachments { get; private set; }

        public WorkItemLinkCollection WorkItemLinks { get; internal set; }

        public int RelatedLinkCount { get { return WorkItemLinks.Count; } }

        public string ChangedBy { get; internal set; }

        public bool IsDirty { get; internal set; }

        internal void CopyFrom(WorkItem other)
        {
            Values.Clear();
            foreach (var value in other.Values)
            {
                Values.Add(value.Key, value.Value);
            }
            AttachmentList.Clear();
            AttachmentList.AddRange(other.AttachmentList);
            ParentId = other.ParentId;
            Revision = other.Revision;
            ChangedBy = other.ChangedBy;
        }
    }

    /// <summary>
    /// The fields of the work item's type, and the core field TeamProject.
    /// </summary>
    public class FieldCollection : IEnumerable<Field>
    {
        private readonly WorkItem _workItem;

        internal FieldCollection(WorkItem workItem)
        {
            _workItem = workItem;
        }

        public Field this[string referenceName]
        {
            get
            {
                if (!Contains(referenceName))
                {
                    // An unknown field throws ArgumentException in this stub, where the client
                    // object model throws FieldDefinitionNotExistException.
                    throw new ArgumentException(string.Format("Work item type {0} has no field {1}", _workItem.Type.Name, referenceName), "referenceName");
                }
                return new Field(_workItem, referenceName);
            }
        }

        public Field this[CoreField coreField]
        {
            // The argument is ignored, so every core field gives the TeamProject field in this
            // stub. The client object model returns the field that the given core field names.
            get { return this[WorkItemStore.TeamProjectField]; }
        }

        public bool Contains(string referenceName)
        {
            return _workItem.Values.ContainsKey(referenceName) || _workItem.Type.FieldDefinitions.Any(p => p.ReferenceName == referenceName);
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return _workItem.Type.FieldDefinitions.Select(p => new Field(_workItem, p.ReferenceName)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Field
    {
        private readonly WorkItem _workItem;

        internal Field(WorkItem workItem, string referenceName)
        {
            _workItem = workItem;
            ReferenceName = referenceName;
        }

        public string ReferenceName { get; private set; }

        public object Value
        {
            get
            {
                object value;
                return _workItem.Values.TryGetValue(ReferenceName, out value) ? value : null;
            }
            set
            {
                _workItem.Values[ReferenceName] = value;
                _workItem.IsDirty = true;
            }
        }
    }

    public class WorkItemLinkCollection : ReadOnlyCollection<WorkItemLink>
    {
        internal WorkItemLinkCollection(IList<WorkItemLink> links)
            : base(links)
        {
        }
    }

    public class WorkItemLink
    {
        internal WorkItemLink(WorkItemLinkTypeEnd linkTypeEnd, int targetId)
        {
            LinkTypeEnd = linkTypeEnd;
            TargetId = targetId;
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; private set; }

        public int TargetId { get; private set; }
    }

    /// <summary>
    /// The two ends of the one link type here, the Parent/Child hierarchy.
    /// </summary>
    public class WorkItemLinkTypeEnd
    {
        internal static readonly WorkItemLinkTypeEnd Parent = new WorkItemLinkTypeEnd("Parent");
        internal static readonly WorkItemLinkTypeEnd Child = new WorkItemLinkTypeEnd("Child");

        private WorkItemLinkTypeEnd(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public WorkItemLinkType LinkType { get { return WorkItemLinkType.Hierarchy; } }
    }

    public class WorkItemLinkType
    {
        internal static readonly WorkItemLinkType Hierarchy = new WorkItemLinkType();

        public enum Topology
        {
            Tree
        }

        public bool IsOneToMany { get { return LinkTopology == Topology.Tree; } }

        public Topology LinkTopology { get { return Topology.Tree; } }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly WorkItem _workItem;

        internal AttachmentCollection(WorkItem workItem)
        {
            _workItem = workItem;
        }

        public void Add(Attachment attachment)
        {
            _workItem.AttachmentList.Add(attachment);
            _workItem.IsDirty = true;
        }

        public void Remove(Attachment attachment)
        {
            _workItem.AttachmentList.Remove(attachment);
            _workItem.IsDirty = true;
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return _workItem.AttachmentList.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A file attached to a work item; the stand-in keeps the file where it is and points at it.
    /// </summary>
    public class Attachment
    {
        public Attachment(string path)
        {
            Uri = new Uri(Path.GetFullPath(path));
            Name = Path.GetFileName(path);
            Extension = Path.GetExtension(path);
        }

        public Uri Uri { get; private set; }

        public string Name { get; private set; }

        public string Extension { get; private set; }
    }
}
