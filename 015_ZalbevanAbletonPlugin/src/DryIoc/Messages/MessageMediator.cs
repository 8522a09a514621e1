/*
 * Routes each message to a handler resolved from the container on every send and returns that
 * handler's task; the stored resolver is its only state.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DryIoc.Messages
{
    public class MessageMediator
    {
        private readonly IResolver _resolver;

        public MessageMediator(IResolver resolver) { _resolver = resolver; }

        public Task<R> Send<M, R>(M message, CancellationToken cancellationToken) where M : IMessage<R>
        {
            // IfUnresolved.Throw makes a missing handler registration fail here instead of
            // returning null.
            var handler = _resolver.Resolve<IMessageHandler<M, R>>(IfUnresolved.Throw);
            return handler.Handle(message, cancellationToken);
        }

        public Task Send<M>(M message, CancellationToken cancellationToken) where M : IMessage
        {
            // Messages with no response still need a handler registered with EmptyResponse as its
            // result type.
            var handler = _resolver.Resolve<IMessageHandler<M, EmptyResponse>>(IfUnresolved.Throw);
            return handler.Handle(message, cancellationToken);
        }
    }
}
