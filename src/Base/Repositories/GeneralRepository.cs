/*
 * Runs the builder's APOC kernel-monitor call, logging its query text at debug level and blocking
 * until it completes.
 */
using MiveNo.Data.Access.Base.QueryBuilders;
using Serilog;

namespace MiveNo.Data.Access.Base.Repositories
{
    public class GeneralRepository : BaseRepository<IGeneralQueryBuilder>, IGeneralRepository
    {
        public GeneralRepository(IGeneralQueryBuilder builder) : base(builder)
        {
        }

        public void CallApocMonitorKernel()
        {
            var query = Builder.CallApocMonitorKernel();
            Log.Logger.Debug(query.Query.DebugQueryText);
            // Wait blocks the caller, and a failure surfaces as an AggregateException wrapping the
            // driver's exception.
            query.ExecuteWithoutResultsAsync().Wait();
        }
    }
}
