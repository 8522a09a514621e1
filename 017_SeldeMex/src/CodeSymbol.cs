/// <summary>
/// A symbol of the hidden-string runtime's prefix code: its code and its length in bits.
/// </summary>
internal struct CodeSymbol
{
    internal int Code;
    internal int Length;
}
