/*
 * Builds, once at construction, a lookup from team project name to work item type name to the
 * names of that type's enabled roll-up fields, walking every project, type and field definition in
 * the store. For each enabled field, both its reference name and that name with the roll-up prefix
 * removed are stored, so a caller gets the target field and its source field together.
 * GetRollUpFieldList returns a copy of one such list, or null for an unknown project or type.
 */
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Collections.Generic;

namespace TfsRollUp.Core
{
	public sealed class WorkItemFieldCollection
	{
		Dictionary<string, Dictionary<string, List<string>>> _fieldCollection;
		WorkItemStore _store;

		WorkItemFieldCollection()
		{
		}

		/// <summary>
		/// With a null store, the early return keeps the empty dictionary set by the constructor,
		/// so every lookup returns null.
		/// </summary>
		void AddStore(WorkItemStore store)
		{
			if (store == null)
			{
				return;
			}
			_store = store;
			_fieldCollection = new Dictionary<string, Dictionary<string, List<string>>>();
			AddProjects();
		}

		void AddProjects()
		{
			foreach (Project serverProject in _store.Projects)
			{
				var projectCollection = new Dictionary<string, List<string>>();
				_fieldCollection.Add(serverProject.Name, projectCollection);
				AddWorkItemTypes(serverProject, projectCollection);
			}
		}

		void AddWorkItemTypes(Project teamProject, Dictionary<string, List<string>> projectCollection)
		{
			foreach (WorkItemType witd in teamProject.WorkItemTypes)
			{
				List<string> workItemTypeCollection = new List<string>();
				projectCollection.Add(witd.Name, workItemTypeCollection);
				AddFields(witd, workItemTypeCollection);
			}
		}

		void AddFields(WorkItemType workItemType, List<string> fieldList)
		{
			foreach (FieldDefinition fd in workItemType.FieldDefinitions)
			{
				// Checking the prefixed name stops the same pair being added twice for one type.
				if (IsTfsRollUpField(fd) && !fieldList.Contains(fd.ReferenceName))
				{
					fieldList.Add(fd.ReferenceName);
					TeamFoundationTrace.Verbose("{0}.AddFields: Field {1} added as TfsRollUpField", Constants.TfsRollUpPlugin, fd.ReferenceName);

					// Example: a field named with the prefix followed by X yields the two entries
					// prefix+X and X.
					var rollUpFieldName = fd.ReferenceName.Substring(Constants.FieldNameTfsRollUpPrefix.Length);
					fieldList.Add(rollUpFieldName);
					TeamFoundationTrace.Verbose("{0}.AddFields: Field {1} added as TfsRollUpField", Constants.TfsRollUpPlugin, rollUpFieldName);
				}
			}
		}

		bool IsTfsRollUpField(FieldDefinition fieldDefinition)
		{
			if (fieldDefinition == null)
			{
				return false;
			}
			// A field is enabled only if it is a double, has the prefix, and its help text
			// contains "(Enabled)". A field without help text is not enabled.
			return fieldDefinition.FieldType == FieldType.Double && fieldDefinition.ReferenceName.StartsWith(Constants.FieldNameTfsRollUpPrefix) && fieldDefinition.HelpText != null && fieldDefinition.HelpText.Contains(Constants.EnabledText);
		}

		bool HasWorkItemType(string teamProjectName, string workItemTypeName)
		{
			return _fieldCollection.ContainsKey(teamProjectName) && _fieldCollection[teamProjectName].ContainsKey(workItemTypeName);
		}
		#region Interface
		public WorkItemFieldCollection(WorkItemStore store)
		{
			_store = store;
			_fieldCollection = new Dictionary<string, Dictionary<string, List<string>>>();
			AddStore(store);
		}
		public string[] GetRollUpFieldList(string teamProjectName, string workItemTypeName)
		{
			if (HasWorkItemType(teamProjectName, workItemTypeName))
			{
				// ToArray returns a new array on each call, so callers cannot change the stored
				// list.
				return _fieldCollection[teamProjectName][workItemTypeName].ToArray();
			}

			return null;
		}
		#endregion
	}
}
