// Stand-in for the IE WebControls TreeView/TreeNode (Microsoft.Web.UI.WebControls) used by part 001's
// Configure page. The nodes render as nested lists, each node with a radio button that selects it,
// unless CheckBox is off a checkbox, and a hidden field holding the node (the tree's client state,
// "Type|CheckBox|Expanded|ID|Text"); a postback rebuilds the tree from those fields and reads the
// checks and the selection back. A node index is the dotted path of positions, e.g. "0" or "2.1".
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Web.UI.WebControls
{
    /// <summary>
    /// A postback rebuilds the whole tree from the hidden node fields. Their indexes are sorted by
    /// zero-padded positions ("2.1" becomes "000002.000001.", after "000002."), so each parent is
    /// added before its children. Each node then goes into the collection named by the index before
    /// its last dot. Checked is not part of a node's state, so it comes only from the posted
    /// checkboxes of nodes that show one. LoadPostData always returns false, so the page never
    /// calls RaisePostDataChangedEvent.
    /// </summary>
    public class TreeNodeCollection : List<TreeNode>
    {
    }

    public class TreeNode
    {
        private readonly TreeNodeCollection nodes = new TreeNodeCollection();

        public TreeNode()
        {
            CheckBox = true;
        }

        public string Type { get; set; }
        public string Text { get; set; }
        public string ID { get; set; }
        public bool CheckBox { get; set; }
        public bool Checked { get; set; }
        public bool Expanded { get; set; }
        public TreeNodeCollection Nodes { get { return nodes; } }

        internal string State()
        {
            return Type + "|" + (CheckBox ? "1" : "0") + "|" + (Expanded ? "1" : "0") + "|" + ID + "|" + Text;
        }

        internal static TreeNode FromState(string state)
        {
            string[] parts = state.Split(new[] { '|' }, 5);
            return new TreeNode { Type = parts[0], CheckBox = parts[1] == "1", Expanded = parts[2] == "1", ID = parts[3], Text = parts[4] };
        }
    }

    public class TreeView : WebControl, IPostBackDataHandler
    {
        private readonly TreeNodeCollection nodes = new TreeNodeCollection();

        public TreeNodeCollection Nodes { get { return nodes; } }

        public string SelectedNodeIndex { get; set; } = "0";

        public TreeNode GetNodeFromIndex(string index)
        {
            TreeNode node = null;
            TreeNodeCollection level = nodes;
            foreach (string position in index.Split('.'))
            {
                node = level[int.Parse(position)];
                level = node.Nodes;
            }
            return node;
        }

        protected override HtmlTextWriterTag TagKey { get { return HtmlTextWriterTag.Div; } }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            if (postCollection[UniqueID + "$selected"] != null)
                SelectedNodeIndex = postCollection[UniqueID + "$selected"];
            nodes.Clear();
            List<string> indexes = new List<string>();
            foreach (string key in postCollection.AllKeys)
                if (key != null && key.StartsWith(UniqueID + "$node"))
                    indexes.Add(key.Substring((UniqueID + "$node").Length));
            // parents before children, siblings in order
            indexes.Sort((a, b) => string.CompareOrdinal(Sortable(a), Sortable(b)));
            foreach (string index in indexes)
            {
                int last = index.LastIndexOf('.');
                TreeNodeCollection level = last < 0 ? nodes : GetNodeFromIndex(index.Substring(0, last)).Nodes;
                level.Add(TreeNode.FromState(postCollection[UniqueID + "$node" + index]));
            }
            ReadChecks(nodes, "", postCollection);
            return false;
        }

        private static string Sortable(string index)
        {
            string sortable = "";
            foreach (string position in index.Split('.'))
                sortable += position.PadLeft(6, '0') + ".";
            return sortable;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        private void ReadChecks(TreeNodeCollection level, string prefix, NameValueCollection postCollection)
        {
            for (int i = 0; i < level.Count; i++)
            {
                if (level[i].CheckBox)
                    level[i].Checked = postCollection[UniqueID + "$" + prefix + i] != null;
                ReadChecks(level[i].Nodes, prefix + i + ".", postCollection);
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // A field under the control's own name makes the page hand it the post data.
            writer.Write("<input type=\"hidden\" name=\"" + UniqueID + "\" value=\"\" />");
            RenderNodes(writer, nodes, "");
        }

        private void RenderNodes(HtmlTextWriter writer, TreeNodeCollection level, string prefix)
        {
            writer.Write("<ul>");
            for (int i = 0; i < level.Count; i++)
            {
                TreeNode node = level[i];
                string index = prefix + i;
                string line = "<input type=\"hidden\" name=\"" + UniqueID + "$node" + index + "\" value=\"" + HttpUtility.HtmlAttributeEncode(node.State()) + "\" />";
                line += "<input type=\"radio\" name=\"" + UniqueID + "$selected\" value=\"" + index + "\"" + (index == SelectedNodeIndex ? " checked=\"checked\"" : "") + " />";
                if (node.CheckBox)
                    line += "<input type=\"checkbox\" name=\"" + UniqueID + "$" + index + "\"" + (node.Checked ? " checked=\"checked\"" : "") + " />";
                line += HttpUtility.HtmlEncode(node.Text);
                writer.Write("<li class=\"" + HttpUtility.HtmlAttributeEncode(node.Type) + "\">");
                if (node.Nodes.Count == 0)
                    writer.Write(line);
                else
                {
                    writer.Write((node.Expanded ? "<details open=\"open\">" : "<details>") + "<summary>" + line + "</summary>");
                    RenderNodes(writer, node.Nodes, index + ".");
                    writer.Write("</details>");
                }
                writer.Write("</li>");
            }
            writer.Write("</ul>");
        }
    }
}
