/*
 * Looks up a repository by its type; the nullable return means callers must handle absence.
 */
using MiveNo.Data.Access.Base.Repositories;

namespace MiveNo.Data.Access.Base.GroupRepositories
{
    public interface IConfiguratorOptionsRepository
    {
#nullable enable
        T? Get<T>() where T : IRepository;
#nullable restore
    }
}
