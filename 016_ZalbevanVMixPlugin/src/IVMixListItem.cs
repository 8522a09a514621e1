/*
 * Declares a settable Number property for items kept in numbered lists.
 */
namespace Zalbevan.VMixPlugin
{
    public interface IVMixListItem
    {
        int Number { get; set; }
    }
}
