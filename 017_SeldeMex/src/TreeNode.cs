/// <summary>
/// A node of a prefix-code tree of the hidden-string runtime: a leaf holds its symbol.
/// </summary>
internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal int Symbol;
    internal TreeNode Left;
    internal TreeNode Right;
}
