/*
 * Exposes an order's card type to message templates: one handler puts the value into each order's
 * token set, and the other advertises the matching placeholder so template editors can see it.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;

namespace Nop.Plugin.Payments.QuickPayV10
{
    /// <summary>
    /// Represents an event consumer
    /// </summary>
    public class EntityTokensAddedEventConsumer : IConsumer<EntityTokensAddedEvent<Order>>, IConsumer<AdditionalTokensAddedEvent>
    {
        public Task HandleEventAsync(EntityTokensAddedEvent<Order> eventMessage)
        {
            // Payment Method
            eventMessage.Tokens.Add(new Token("Order.CardType", eventMessage.Entity.CardType));

            return Task.CompletedTask;
        }

        public Task HandleEventAsync(AdditionalTokensAddedEvent eventMessage)
        {
            // The placeholder must match the token key added above, wrapped in percent signs.
            eventMessage.AdditionalTokens.Add("%Order.CardType%");
            return Task.CompletedTask;
        }
    }
}
