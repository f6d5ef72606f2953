/*
 * Stands in for the shop host's Nop.Web.Framework.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Components
{
    /// <summary>
    /// Empty here, unlike nopCommerce's class, which overrides View to publish a model-prepared
    /// event.
    /// </summary>
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}
