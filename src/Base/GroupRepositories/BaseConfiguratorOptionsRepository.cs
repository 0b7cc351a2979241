/*
 * Collects, at construction, every repository interface from the given assembly whose namespace
 * ends with the derived class's namespace part and that the service provider can resolve. Get then
 * looks up these instances by interface type. Interfaces the provider cannot resolve, or that do
 * not resolve to an IRepository, are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiveNo.Data.Access.Base.Repositories;

namespace MiveNo.Data.Access.Base.GroupRepositories
{
    public abstract class BaseConfiguratorOptionsRepository : IConfiguratorOptionsRepository
    {
        protected Dictionary<Type, IRepository> _repositories;

        /// <summary>
        /// Read from the base constructor before the derived constructor body runs, so it must not
        /// rely on fields that body sets.
        /// </summary>
        protected abstract string RepositoryNamespace { get; }

        protected BaseConfiguratorOptionsRepository(IServiceProvider serviceProvider,
            System.Reflection.Assembly assembly)
        {
            _repositories = GetRegisteredRepositories(serviceProvider, assembly, RepositoryNamespace);
        }

        public T Get<T>() where T : IRepository
        {
            if (!_repositories.TryGetValue(typeof(T), out var result))
            {
                // Only the interfaces resolved at construction are available; for any other type,
                // a concrete type used as T included, the result is null.
                return default;
            }

            return (T)result;
        }

        private Dictionary<Type, IRepository> GetRegisteredRepositories(IServiceProvider serviceProvider,
            System.Reflection.Assembly assembly, string namespaceEndPart)
        {
            Dictionary<Type, IRepository> registeredTypes = new Dictionary<Type, IRepository>();

            // Only interface types whose name ends with "Repository" are considered. Concrete
            // classes are never registered, even when they implement IRepository.
            foreach (Type t in assembly.GetTypes().Where(t =>
                         t.IsInterface && t.Name.EndsWith("Repository") && t.Namespace != null &&
                         t.Namespace.EndsWith(namespaceEndPart)))
            {
                // A null from GetService fails the pattern match, so unregistered interfaces are
                // skipped rather than stored as null.
                if (serviceProvider.GetService(t) is IRepository repository)
                {
                    registeredTypes.Add(t, repository);
                }
            }

            return registeredTypes;
        }
    }
}
