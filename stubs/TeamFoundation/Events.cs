// Stand-in for the server's work item tracking events (no registry serves them): the members of
// the change event that the plug-in reads, and the metadata change notification.
namespace Microsoft.TeamFoundation.WorkItemTracking.Server
{
    public class WorkItemChangedEvent
    {
        public string ChangerSid { get; set; }

        public CoreFieldsType CoreFields { get; set; }

        public ChangedFieldsType ChangedFields { get; set; }

        public AddedRelation[] AddedRelations { get; set; }
    }

    public class CoreFieldsType
    {
        public IntegerField[] IntegerFields { get; set; }
    }

    public class ChangedFieldsType
    {
        public StringField[] StringFields { get; set; }
    }

    public class IntegerField
    {
        public int NewValue { get; set; }
    }

    public class StringField
    {
        public string ReferenceName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }

    public class AddedRelation
    {
        public int WorkItemId { get; set; }
    }

    public class WorkItemMetadataChangedNotification
    {
    }
}
