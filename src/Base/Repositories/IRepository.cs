namespace MiveNo.Data.Access.Base.Repositories
{
    public interface IRepository
    {
    }

    public interface IRepository<T, TResult, in TConfiguration> : IRepositoryResult<TResult, TConfiguration>
        where TConfiguration : IConfiguration
    {
    }

    /// <summary>
    /// A repository that caches its results by the configuration values its queries read.
    /// </summary>
    public interface IProxyRepository : IRepository
    {
    }
}
