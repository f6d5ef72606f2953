/*
 * Sends Razor lookups for full views and partials to a single plugin Views folder, found by view
 * name.
 */
using Nop.Web.Framework.Themes;

namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture
{
    public class QuickPayV10ViewEngine : ThemeableRazorViewEngine
    {
        public QuickPayV10ViewEngine()
        {
            // {0} takes the requested view name, so a view named Index resolves to
            // ~/Plugins/Payments.QuickPayV10/Views/Index.cshtml.
            ViewLocationFormats = new[] { "~/Plugins/Payments.QuickPayV10/Views/{0}.cshtml" };
            PartialViewLocationFormats = new[] { "~/Plugins/Payments.QuickPayV10/Views/{0}.cshtml" };
        }
    }
}
