/*
 * Stands in for the shop host's event and message-token types.
 */
using Nop.Core.Domain.Messages;

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Messages
{
    public class EntityTokensAddedEvent<T>(T entity, IList<Token> tokens)
    {
        public T Entity { get; } = entity;
        public IList<Token> Tokens { get; } = tokens;
    }

    /// <summary>
    /// This stub lacks the shop host's AddTokens method.
    /// </summary>
    public class AdditionalTokensAddedEvent
    {
        public IList<string> AdditionalTokens { get; } = new List<string>();
    }
}
