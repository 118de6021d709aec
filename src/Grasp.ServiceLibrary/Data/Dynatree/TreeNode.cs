/*
 * Dynatree node data that Json.NET writes with the public field names as keys and AddClass under
 * addClass. TermTreeNode and TermstoreTreeNode only add the id of their term or term store, as a
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    /// <summary>A node as dynatree reads it.</summary>
    public class TreeNode
    {
        public string title;
        public string key;
        public bool isFolder;
        public bool isLazy;
        public bool expand;
        public bool select;
        public bool hideCheckbox;
        public TreeNode[] children = new TreeNode[0];

        [JsonProperty("addClass")]
        public string AddClass { get; set; }

        public void appendChild(TreeNode child)
        {
            // Each call builds a new array of the old children plus the child. A fresh node starts
            // from the empty array set on its field.
            children = children.Concat(new[] { child }).ToArray();
        }
    }

    public class TermTreeNode : TreeNode
    {
        public string termGuid;

        public TermTreeNode(Guid termGuid)
        {
            this.termGuid = termGuid.ToString();
        }
    }

    public class TermstoreTreeNode : TreeNode
    {
        public string termstoreGuid;

        public TermstoreTreeNode(Guid termstoreGuid)
        {
            this.termstoreGuid = termstoreGuid.ToString();
        }
    }
}
