/*
 * Stands in for the shop host's Nop.Core infrastructure.
 */
using Autofac;
using Nop.Core.Configuration;

namespace Nop.Core.Infrastructure
{
    public interface ITypeFinder
    {
        /// <summary>
        /// The shop host's version takes an onlyConcreteClasses flag; this stub has no parameter.
        /// </summary>
        IEnumerable<Type> FindClassesOfType<T>();
    }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config);

        int Order { get; }
    }
}

namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static IAsyncEnumerable<T> WhereAwait<T>(this IEnumerable<T> source, Func<T, ValueTask<bool>> predicate)
        {
            return source.ToAsyncEnumerable().Where((item, _) => predicate(item));
        }
    }
}
