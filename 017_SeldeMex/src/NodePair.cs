/// <summary>
/// The literal/length tree and the distance tree of one block of the hidden-string runtime.
/// </summary>
internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;
}
