// Stands in for DryIoc (not served as a package): the message types of DryIoc.Messages that 015's
// MessageMediator sends through.
namespace DryIoc.Messages
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A message that a handler answers with a response of type R.
    /// </summary>
    public interface IMessage<out R>
    {
    }

    /// <summary>
    /// A message without a response.
    /// </summary>
    public interface IMessage : IMessage<EmptyResponse>
    {
    }

    public interface IMessageHandler<in M, R> where M : IMessage<R>
    {
        Task<R> Handle(M message, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The response of a message that has none.
    /// </summary>
    public struct EmptyResponse
    {
        public static readonly EmptyResponse Value = new EmptyResponse();
    }
}
