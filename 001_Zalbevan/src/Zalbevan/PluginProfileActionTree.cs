namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A tree of parameters to pick from: its levels are named by AddLevel, its nodes group the items,
    /// and each item is a parameter value with its name.
    /// </summary>
    public class PluginProfileActionTree : PluginProfileActionData
    {
        public PluginProfileActionTree(String displayName)
        {
            this.DisplayName = displayName;
            this.Root = new PluginProfileActionTreeNode(null, null);
        }

        public String DisplayName { get; }

        public PluginProfileActionTreeNode Root { get; }

        public void AddLevel(String levelName) => this._levelNames.Add(levelName);

        internal override PluginActionParameter[] GetParameters() => this.Root.GetItems().ToArray();

        private readonly List<String> _levelNames = new List<String>();
    }

    /// <summary>
    /// A node of a parameter tree: child nodes, and items whose group is the path of node names.
    /// </summary>
    public class PluginProfileActionTreeNode
    {
        internal PluginProfileActionTreeNode(String name, PluginProfileActionTreeNode parent)
        {
            this.Name = name;
            this._groupName = parent?._groupName == null ? name : parent._groupName + "/" + name;
        }

        public String Name { get; }

        public PluginProfileActionTreeNode AddNode(String name)
        {
            var node = new PluginProfileActionTreeNode(name, this);
            this._nodes.Add(node);
            return node;
        }

        public PluginActionParameter AddItem(String value, String displayName)
        {
            var item = new PluginActionParameter(value, displayName, this._groupName);
            this._items.Add(item);
            return item;
        }

        internal IEnumerable<PluginActionParameter> GetItems() => this._items.Concat(this._nodes.SelectMany(n => n.GetItems()));

        private readonly String _groupName;
        private readonly List<PluginProfileActionTreeNode> _nodes = new List<PluginProfileActionTreeNode>();
        private readonly List<PluginActionParameter> _items = new List<PluginActionParameter>();
    }
}
