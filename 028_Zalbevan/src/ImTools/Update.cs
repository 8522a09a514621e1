/*
 * Delegate type that merges an old value and a new value into one result.
 */
namespace ImTools
{
    public delegate V Update<V>(V oldValue, V newValue);
}
