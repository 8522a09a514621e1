/// <summary>
/// The list the hidden-string runtime's encoder writes into. The runtime has no working body here:
/// nothing is kept and the list reads as empty.
/// </summary>
internal sealed class IntList
{
    public void Add(int value)
    {
    }

    public int[] ToArray()
    {
        return new int[0];
    }
}
