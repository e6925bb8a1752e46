// The start: a short console that does the server's part for the plug-in on the stand-in server
// of stubs/TeamFoundation. It fills a collection from a text file, loads the plug-in's subscribers
// by reflection and then takes one command a line from standard input (see README).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Server;

namespace TfsRollUp.Examples
{
    /// <summary>
    /// Runs one collection for the plug-in. The constructor builds the host, the user context and
    /// the store, then loads the subscribers. Load fills the store without raising any events.
    /// Execute applies one command at a time and publishes the change event or metadata
    /// notification afterwards, so the loaded subscribers see each change.
    /// </summary>
    internal sealed class TfsHost : IDisposable
    {
        internal const string ProjectName = "Demo";
        /// <summary>
        /// ServiceAccountSid is the identity of the host's system context. UserSid is the identity
        /// of _user and is also the ChangerSid of every command-line change.
        /// </summary>
        internal const string ServiceAccountSid = "S-1-5-20";
        internal const string UserSid = "S-1-5-21-3623811015-3361044348-30300820-1013";
        private readonly TeamFoundationServiceHost _host;
        private readonly TeamFoundationRequestContext _user;
        /// <summary>
        /// Ids are kept in the order Load created them. Show queries only these ids, so a work item
        /// created any other way is never listed.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _ids = new System.Collections.Generic.List<int>();

        internal TfsHost(string name)
        {
            // Every Windows process has TEMP; the plug-in writes its diagram files there.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
            {
                // Path.GetTempPath falls back to other variables when TEMP is unset, so the
                // plug-in still gets a directory.
                Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            }
            _host = new TeamFoundationServiceHost(name, ServiceAccountSid);
            _user = _host.CreateRequestContext(UserSid);
            var locationService = _host.SystemRequestContext.GetService<TeamFoundationLocationService>();
            var uri = new Uri(locationService.ServerAccessMapping.AccessPoint + "/" + name);
            Store = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(uri).GetService<WorkItemStore>();
            // The assembly is loaded by name, so TfsRollUpCore must be resolvable from the
            // program's probing paths or this throws.
            _host.LoadPlugins(Assembly.Load("TfsRollUpCore"));
        }

        internal TeamFoundationServiceHost Host { get { return _host; } }

        internal WorkItemStore Store { get; private set; }

        /// <summary>
        /// Lines "field &lt;type&gt; &lt;referenceName&gt; [help text…]" and
        /// "item &lt;id&gt; &lt;type&gt; &lt;parentId or 0&gt; [&lt;referenceName&gt;=&lt;value&gt;…]".
        /// </summary>
        internal void Load(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // RemoveEmptyEntries collapses runs of spaces. Lines that begin with neither
                // "field" nor "item", including blank ones, are skipped.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && words[0] == "field")
                {
                    AddField(words);
                }
                else if (words.Length > 0 && words[0] == "item")
                {
                    var id = int.Parse(words[1]);
                    Store.AddWorkItem(id, ProjectName, words[2]);
                    _ids.Add(id);
                    // A parent of 0 means none. For "item 3 Task 1 Custom.Work=2.5", item 3 of
                    // type Task is created, linked under item 1, and has Custom.Work set to 2.5.
                    // No event is published for any of it.
                    if (int.Parse(words[3]) > 0)
                    {
                        Store.Link(int.Parse(words[3]), id);
                    }
                    foreach (var value in words.Skip(4).Select(p => p.Split('=')))
                    {
                        SetValue(id, value[0], value[1]);
                    }
                }
            }
        }

        internal void Execute(string line, TextWriter output)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Any exception, such as a missing word or an unparsable number, is printed as one
            // "error:" line, so a bad command does not end the input loop in Main.
            try
            {
                switch (words.Length > 0 ? words[0] : string.Empty)
                {
                    case "set":
                        // "set 3 Custom.Work" with no value passes an empty string, which clears
                        // the field.
                        Set(int.Parse(words[1]), words[2], words.Length > 3 ? words[3] : string.Empty, UserSid);
                        break;
                    case "link":
                        Link(int.Parse(words[1]), int.Parse(words[2]));
                        break;
                    case "field":
                        AddField(words);
                        // Unlike Load, a field added from the command line tells subscribers that
                        // the metadata changed.
                        _host.PublishNotification(_user, new WorkItemMetadataChangedNotification());
                        break;
                    case "show":
                        Show(output);
                        break;
                    default:
                        output.WriteLine("error: unknown command '{0}'", line);
                        break;
                }
            }
            catch (Exception exception)
            {
                output.WriteLine("error: {0}", exception.Message);
            }
        }

        private void AddField(string[] words)
        {
            // Every field is added as a Double. The help text is the remaining words joined by
            // single spaces, so "field Task Custom.Work hours left" gives help "hours left".
            Store.AddField(ProjectName, words[1], words[2], FieldType.Double, string.Join(" ", words.Skip(3)));
        }

        /// <summary>
        /// Saves the new value (an empty one clears the field) and raises the change event.
        /// </summary>
        internal void Set(int id, string referenceName, string value, string changerSid)
        {
            // The value is saved before the event is published, so a failed parse or save throws
            // before any subscriber runs. OldValue is the invariant text of the previous value, ""
            // when it was empty.
            var oldValue = SetValue(id, referenceName, value);
            Publish(id, changerSid, new StringField { ReferenceName = referenceName, OldValue = oldValue, NewValue = value }, new AddedRelation[0]);
        }

        private void Link(int parentId, int childId)
        {
            Store.Link(parentId, childId);
            // The child is the changed item, and the added relation names its parent. No field
            // change is sent.
            Publish(childId, UserSid, null, new[] { new AddedRelation { WorkItemId = parentId } });
        }

        private string SetValue(int id, string referenceName, string value)
        {
            var workItem = Store.GetWorkItem(id);
            var field = workItem.Fields[referenceName];
            var oldValue = Text(field.Value);
            // The value is parsed before the field is touched, so a FormatException leaves the
            // work item unchanged. Invariant culture reads "2.5" the same on any locale.
            field.Value = value.Length == 0 ? null : (object)double.Parse(value, CultureInfo.InvariantCulture);
            var errors = Store.BatchSave(new[] { workItem });
            if (errors.Length > 0)
            {
                // Only the first save error is rethrown. During Load it ends the program; from
                // Execute it becomes an "error:" line.
                throw errors[0].Exception;
            }
            return oldValue;
        }

        private void Publish(int id, string changerSid, StringField changedField, AddedRelation[] addedRelations)
        {
            _host.PublishNotification(_user, new WorkItemChangedEvent
            {
                ChangerSid = changerSid,
                CoreFields = new CoreFieldsType { IntegerFields = new[] { new IntegerField { NewValue = id } } },
                ChangedFields = new ChangedFieldsType { StringFields = changedField == null ? new StringField[0] : new[] { changedField } },
                AddedRelations = addedRelations
            });
        }

        private void Show(TextWriter output)
        {
            foreach (var workItem in Store.Query(_ids.ToArray(), "SELECT [System.Id] FROM WorkItems"))
            {
                // The parent is 0 when the item has no Parent link, because FirstOrDefault returns
                // the default int.
                var parentId = workItem.WorkItemLinks.Where(p => p.LinkTypeEnd.Name == "Parent").Select(p => p.TargetId).FirstOrDefault();
                // Fields come in the order of the type's definitions, with "field=" for an empty
                // value.
                var fields = workItem.Fields.Select(p => p.ReferenceName + "=" + Text(p.Value));
                var attachments = workItem.Attachments.Select(p => "attachment=" + p.Name);
                output.WriteLine("{0} {1} parent={2} {3}", workItem.Id, workItem.Type.Name, parentId, string.Join(" ", fields.Concat(attachments)));
            }
        }

        private static string Text(object value)
        {
            // Convert.ToString gives "" for null, and invariant culture prints doubles with '.'.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            _host.Shutdown();
        }

        private static int Main(string[] args)
        {
            // Passing true makes ConsoleTraceListener write to standard error, keeping trace apart
            // from command output on standard output.
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            using (var host = new TfsHost("DefaultCollection"))
            {
                // The data file path is required as the first argument; without it args[0] throws.
                using (var reader = File.OpenText(args[0]))
                {
                    host.Load(reader);
                }
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    host.Execute(line, Console.Out);
                }
            }
            return 0;
        }
    }
}
