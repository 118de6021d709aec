using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public static class TreeNodeTools
    {
        /// <summary>
        /// Hangs the term's node below the nodes of its parents, up to the root term of its term set (below root,
        /// if one is given), taking the nodes of the cache where there are; returns the top-level node.
        /// </summary>
        public static List<TreeNode> createParentsUpToRoot(TermStore termStore, Term term, TreeNode node, TreeNode root, Dictionary<string, TreeNode> nodeCache,
            bool isFolder, bool isLazy, bool expand, bool select, bool hideCheckbox, int lcid)
        {
            TreeNode child = nodeCache.ContainsKey(term.Id.ToString()) ? nodeCache[term.Id.ToString()] : node;
            for (Term parent = term.Parent; parent != null; parent = parent.Parent)
            {
                TreeNode parentNode;
                if (!nodeCache.TryGetValue(parent.Id.ToString(), out parentNode))
                {
                    string label = parent.GetDefaultLabel(lcid);
                    parentNode = new TermTreeNode(parent.Id)
                    {
                        title = string.IsNullOrEmpty(label) ? parent.Name : label,
                        key = parent.Name,
                        isFolder = isFolder,
                        isLazy = isLazy,
                        expand = expand,
                        select = select,
                        hideCheckbox = hideCheckbox,
                        AddClass = ""
                    };
                    nodeCache.Add(parent.Id.ToString(), parentNode);
                }
                if (!parentNode.children.Contains(child))
                    parentNode.appendChild(child);
                child = parentNode;
            }
            if (root != null && !root.children.Contains(child))
                root.appendChild(child);
            return new List<TreeNode> { child };
        }
    }
}
