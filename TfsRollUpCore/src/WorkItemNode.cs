/*
 * Models a work item hierarchy in memory for summing time values and rendering the result as a
 * DGML graph. The constructor links each node to its parent and registers it in the root's id
 * table, CalculateChildren sums descendant values bottom-up, and CalculationResult renders every
 * node with its own and summed value plus the links from a link query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace TfsRollUp.Core
{
    public class WorkItemNode
    {
        /// <summary>
        /// Set only on the root; other nodes reach it through TopParent.AllNodes.
        /// </summary>
        public Dictionary<int, WorkItemNode> AllNodes { get; private set; }
        public WorkItemNode TopParent { get; private set; }
        public WorkItemNode Parent { get; private set; }
        public List<WorkItemNode> Children { get; private set; }
        public double UnitOfTime { get; private set; }
        public double TotalUnitOfTimeChildren { get; private set; }
        public int Id { get; private set; }
        public int Level { get; private set; }

        /// <summary>
        /// Reads AllNodes, so it must run on the root. Links are written in reverse order with
        /// source and target swapped, rows with a non-positive SourceId or TargetId are skipped,
        /// and the web access link is XML-escaped for the reference template.
        /// </summary>
        private string CreateDgml(WorkItemLinkInfo[] tree, string teamSystemWebAccessLink)
        {
            var sb = new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8""?><DirectedGraph xmlns=""http://schemas.microsoft.com/vs/2009/dgml""><Nodes>");
            foreach (var node in AllNodes.Values)
            {
                sb.AppendLine(string.Format(@"<Node Id=""{0}"" TSWA=""{0}"" Label=""{0} ({1}:{2})"" />", node.Id, node.UnitOfTime, node.TotalUnitOfTimeChildren));
            }
            sb.AppendLine("</Nodes><Links>");
            foreach (var wil in tree.Reverse())
            {
                if (wil.SourceId > 0 && wil.TargetId > 0)
                {
                    sb.AppendLine(string.Format(@"<Link Source=""{0}"" Target=""{1}"" />", wil.TargetId, wil.SourceId));
                }
            }
            var properties = string.Format("<Properties><Property Id=\"TSWA\" IsReference=\"True\" ReferenceTemplate=\"{0}\" /></Properties>", System.Security.SecurityElement.Escape(teamSystemWebAccessLink));
            sb.AppendLine("</Links>"+properties+"</DirectedGraph>");
            return sb.ToString();
        }

        public string CalculationResult(WorkItemLinkInfo[] tree, string teamSystemWebAccessLink)
        {
            return CreateDgml(tree, teamSystemWebAccessLink);
        }

        public WorkItemNode(WorkItemNode parent, int id, double unitOfTime)
        {
            Parent = parent;
            Id = id;
            UnitOfTime = unitOfTime;
            Children = new List<WorkItemNode>();
            if (parent == null)
            {
                TopParent = this;
                Level = 0;
                AllNodes = new Dictionary<int, WorkItemNode>();
            }
            else
            {
                parent.Children.Add(this);
                Level = parent.Level + 1;
                TopParent = parent.TopParent;
            }
            // Dictionary.Add throws on a duplicate id, so each work item can appear only once per
            // tree.
            TopParent.AllNodes.Add(id, this);
        }

        /// <summary>
        /// Call once per tree, since the total accumulates rather than resets. For root A (1) with
        /// child B (2) holding child C (3): C gets 0, B gets 3, A gets 2+3=5; a node's own value is
        /// not in its total.
        /// </summary>
        public double CalculateChildren()
        {
            foreach (var child in Children)
            {
                TotalUnitOfTimeChildren += (child.UnitOfTime + child.CalculateChildren());
            }
            return TotalUnitOfTimeChildren;
        }
    }
}
