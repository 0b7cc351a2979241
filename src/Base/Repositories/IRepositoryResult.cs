/*
 * Asynchronously fetches one TResult or a sequence of them, each call driven by the configuration
 * it is passed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MiveNo.Data.Access.Base.Repositories
{
    public interface IRepositoryResult<TResult, in TConfiguration> : IRepository where TConfiguration : IConfiguration
    {
        Task<TResult> GetSingleAsync(TConfiguration configuration);
        Task<IEnumerable<TResult>> GetAllAsync(TConfiguration configuration);
    }
}
