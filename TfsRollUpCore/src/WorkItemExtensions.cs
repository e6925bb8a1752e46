using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace TfsRollUp.Core
{
	internal static class WorkItemExtensions
	{
		private static void InternalCalculateTree(ReadOnlyCollection<WorkItem> workItemTree, WorkItemLinkInfo[] children, string fieldName, Settings settings)
		{
			//Validation
			if (workItemTree == null || workItemTree.Count == 0)
			{
				System.Diagnostics.Trace.TraceWarning("{0}.InternalCalculateTree: tree is empty", Constants.TfsRollUpPlugin);
				return;
			}
			if (children == null || children.Length == 0)
			{
				System.Diagnostics.Trace.TraceWarning("{0}.InternalCalculateTree: children is empty", Constants.TfsRollUpPlugin);
				return;
			}
			if (string.IsNullOrWhiteSpace(fieldName))
			{
				System.Diagnostics.Trace.TraceWarning("{0}.InternalCalculateTree: fieldName is empty", Constants.TfsRollUpPlugin);
				return;
			}

			//Prepare tree
			var rootNode = new WorkItemNode(null, workItemTree[0].Id, 0.0);

			// Index 0 of the link query result is skipped; it is taken to be the root's own entry,
			// and the root node already exists.
			for (int i = 1; i < children.Count(); i++)
			{
				// A parent must be added before its children, so this relies on the link query
				// returning each parent ahead of its children.
				var parentNode = rootNode.AllNodes[children[i].SourceId];
				if (parentNode == null)
				{
					throw new ArgumentNullException(string.Format("{0}.CalculateTree:No parent found with id:{1}", Constants.TfsRollUpPlugin, children[i].SourceId));
				}

				// SingleOrDefault throws if the tree holds the same id twice.
				var item = workItemTree.Where(p => (p.Id == children[i].TargetId)).SingleOrDefault();

				if (item == null)
				{
					System.Diagnostics.Trace.TraceError("{0}.InternalCalculateTree: Workitem id:{1} not found in tree", Constants.TfsRollUpPlugin, children[i].TargetId);
					continue;
				}
				if (item.Fields.Contains(fieldName))
				{
					// An empty value counts as 0; the cast throws only for a non-double value.
					var unitOfTime = (double)(item.Fields[fieldName].Value ?? 0.0);
					// The node is not used here; the constructor is expected to attach it to
					// parentNode and to rootNode.AllNodes.
					new WorkItemNode(parentNode, children[i].TargetId, unitOfTime);
				}
				else
				{
					System.Diagnostics.Trace.TraceInformation("{0}.InternalCalculateTree: Workitem id:{1} does not contain the field:'{2}'", Constants.TfsRollUpPlugin, item.Id, fieldName);
					new WorkItemNode(parentNode, children[i].TargetId, 0.0);
				}

			}
			// All nodes must exist before totals are summed, so this runs only after the loop.
			rootNode.CalculateChildren();

			if (settings.IsWorkItemOnMonitorList(rootNode.Id))
			{
				GenerateCalculationInformationResult(workItemTree[0], children, fieldName, rootNode, settings);
			}

			// Roll-up fields are named "Alm.RollUp." plus the source field name, e.g.
			// "Alm.RollUp.Effort" holds the total of "Effort".
			var updateFieldName = Constants.FieldNameTfsRollUpPrefix + fieldName;
			foreach (var item in workItemTree)
			{
				if (item.Fields.Contains(updateFieldName))
				{
					double oldValue = (double)(item.Fields[updateFieldName].Value ?? 0.0);
					var node = rootNode.AllNodes[item.Id];
					// A difference of 0.01 or less counts as equal, so float noise does not mark
					// the item dirty and cause a save.
					if (Math.Abs(oldValue - node.TotalUnitOfTimeChildren) > 0.01)
					{
						System.Diagnostics.Trace.TraceInformation("{0}.InternalCalculateTree: Field:{1} updated with value:{2} for WorkItem:{3}", Constants.TfsRollUpPlugin, updateFieldName, node.TotalUnitOfTimeChildren, item.Id);
						item.Fields[updateFieldName].Value = node.TotalUnitOfTimeChildren;
					}
				}
			}
		}

		private static void GenerateCalculationInformationResult(WorkItem workItemRoot, WorkItemLinkInfo[] children, string fieldName, WorkItemNode calculationRoot, Settings settings)
		{
			// Ticks are added to the name so that repeated runs for the same item and field get
			// separate files.
			var fileName = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), fieldName + workItemRoot.Id.ToString() + DateTime.UtcNow.Ticks.ToString() + ".dgml");
			var graph = calculationRoot.CalculationResult(children, settings.TswaLink);
			System.IO.File.WriteAllText(fileName, graph);

			//Limit the number of dgml attachments
			var dgmlAtt = workItemRoot.Attachments.Cast<Attachment>().Where(p => p.Extension.ToUpperInvariant() == ".DGML").ToList();
			// When 10 or more diagram attachments exist, the oldest ones, first in the list, are
			// removed down to 9, so that with the new file added afterwards 10 remain.
			if (dgmlAtt.Count >= 10)
			{
				for (int i = 0; i < dgmlAtt.Count - 9; i++)
				{
					workItemRoot.Attachments.Remove(dgmlAtt[i]);
				}
			}

			workItemRoot.Attachments.Add(new Attachment(fileName));
		}

		private static string GetSelectWiql(string[] fieldList)
		{
			return string.Format("SELECT System.ID,{0} FROM WorkItems", string.Join(",", fieldList));
		}

		/// <summary>
		/// Returns the chain of ancestors with the topmost item first and the given item last.
		/// Returns null only for a null item.
		/// </summary>
		internal static ReadOnlyCollection<WorkItem> Root(this WorkItem workItem, string[] fieldList)
		{
			List<WorkItem> root = new List<WorkItem>();
			if (workItem == null)
			{
				return null;
			}
			root.Add(workItem);
			if (workItem.RelatedLinkCount == 0)
			{
				return root.AsReadOnly();
			}
			if (workItem.WorkItemLinks == null || workItem.WorkItemLinks.Count == 0)
			{
				return root.AsReadOnly();
			}


			var currentItem = workItem;

			var selectWiql = GetSelectWiql(fieldList);

			var hasParent = true;
			// Climbs one parent per pass and stops when a pass finds no parent link or the parent
			// query does not return exactly one item.
			while (hasParent == true)
			{//To be able to break out of the loop manually...
				hasParent = false;
				foreach (WorkItemLink linkItem in currentItem.WorkItemLinks)
				{
					if (linkItem.LinkTypeEnd.LinkType.IsOneToMany &&
						linkItem.LinkTypeEnd.LinkType.LinkTopology == WorkItemLinkType.Topology.Tree &&
						linkItem.LinkTypeEnd.Name == "Parent") //Validate that is is a Parent-Child link
					{
						var resultSet = workItem.Store.Query(new[] { linkItem.TargetId }, selectWiql);
						if (resultSet == null || resultSet.Count != 1)
						{//This means that there is a many-to-many link defined, we shouldnt go any further in the parent-children chain.
							break;
						}
						currentItem = resultSet[0];
						root.Add(currentItem);
						hasParent = true;
						break;//We did not expect to have multiple Source-Child links... lets stop looping
					}
				}
			}
			//As we ended up at the root-node, revert to have the root in the first position
			root.Reverse();
			return root.AsReadOnly();
		}

		internal static WorkItemLinkInfo[] Children(this WorkItem workItem)
		{
			if (workItem == null)
			{
				throw new System.ArgumentNullException("workItem");
			}

			// Recursive mode returns links for the whole hierarchy below the item, not only direct
			// children.
			string selectWiql = string.Format("SELECT [System.Id] FROM WorkItemLinks WHERE ([Source].[System.Id] = {0}) AND [System.Links.LinkType] = 'System.LinkTypes.Hierarchy-Forward' mode(Recursive)", workItem.Id);
			var query = new Query(workItem.Store, selectWiql);
			return query.RunLinkQuery();
		}

		internal static ReadOnlyCollection<WorkItem> Tree(this WorkItem workItem, string[] fieldList)
		{
			if (workItem == null)
			{
				throw new System.ArgumentNullException("workItem");
			}
			if (fieldList == null)
			{
				throw new System.ArgumentNullException("fieldList");
			}

			//Now we have to collect the roote items with all fields we need
			var root = Root(workItem, fieldList);

			if (root == null || root.Count == 0)
			{
				//Not a good idea to update anything if no Root is found...
				return null;
			}

			//Prepare for having a tree...
			var tree = new List<WorkItem>(root);

			//Ok, then we can fetch the child tree...
			var children = Children(root[0]);

			// A link with id 0 has no source or target, so it is excluded; Union also removes
			// duplicates.
			var uniqueItems = (from p in children where p.SourceId > 0 select p.SourceId).Union(from p in children where p.TargetId > 0 select p.TargetId);
			if (uniqueItems == null || uniqueItems.Count() == 0)
			{
				return tree.AsReadOnly();
			}

			// The ancestors are already loaded, so they are left out of the query. Only the root's
			// descendants are added to the tree.
			var resultSet = workItem.Store.Query(uniqueItems.Except(from p in root select p.Id).ToArray(), GetSelectWiql(fieldList));

			if (resultSet == null || resultSet.Count == 0)
			{//How is it possible to have a tree but not workitems???
				return tree.AsReadOnly();
			}

			foreach (WorkItem item in resultSet)
			{
				tree.Add(item);
			}
			return tree.AsReadOnly();
		}

		internal static BatchSaveError[] SaveTree(this WorkItem workItem, ReadOnlyCollection<WorkItem> tree)
		{
			//get dirty
			var workItemsToSave = tree.Where(p => p.IsDirty).ToArray();
			// A null result means there was nothing to save. The caller has to tell this apart
			// from an empty error array.
			if (workItemsToSave == null || workItemsToSave.Length == 0)
			{
				System.Diagnostics.Trace.TraceInformation("{0}.SaveTree: No changes to save", Constants.TfsRollUpPlugin);
				return null;
			}

			System.Diagnostics.Trace.TraceInformation("{0}.SaveTree: {1} dirty workitems found", Constants.TfsRollUpPlugin, workItemsToSave.Length);

			//Save all changes in one single batch.
			return workItem.Store.BatchSave(workItemsToSave);
		}

		internal static ReadOnlyCollection<WorkItem> CalculateTree(this WorkItem workItem, string[] fieldList, Settings settings)
		{
			var tree = workItem.Tree(fieldList);

			// Only fields with the roll-up prefix name a calculation. The prefix is stripped to
			// get the source field.
			var rollUpFieldNames = from p in fieldList where p.StartsWith(Constants.FieldNameTfsRollUpPrefix) select p.Substring(Constants.FieldNameTfsRollUpPrefix.Length);

			// Tree returns null when no root is found, and this line would then throw.
			var root = tree[0];

			// Children are queried from the top ancestor, so the sums cover the whole hierarchy,
			// not just the item that changed.
			var children = root.Children();

			foreach (var rollUpFieldName in rollUpFieldNames)
			{
				InternalCalculateTree(tree, children, rollUpFieldName, settings);
			}

			return tree;
		}
	}
}
