/*
 * Names the kinds of command passed to SendVMixCommand; PTZ calls use Function.
 */
namespace Zalbevan.VMixPlugin
{
    public enum CommandType
    {
        Function,
        Acts,
        Xml,
        XmlText,
        Subscribe,
        Unsubscribe
    }
}
