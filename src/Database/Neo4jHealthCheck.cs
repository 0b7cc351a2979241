/*
 * Reports health from whether the repository's CallApocMonitorKernel call returns or throws. The
 * call runs synchronously, and the cancellation token is not used.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MiveNo.Data.Access.Base.Repositories;
using System.Threading;
using System.Threading.Tasks;

namespace MiveNo.Data.Access.Database
{
    public class Neo4jHealthCheck : IHealthCheck
    {
        private readonly IGeneralRepository _repository;

        public Neo4jHealthCheck(IGeneralRepository repository)
        {
            _repository = repository;
        }

        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                _repository.CallApocMonitorKernel();

                return Task.FromResult(HealthCheckResult.Healthy("Healthy"));
            }
            catch
            {
                return Task.FromResult(HealthCheckResult.Unhealthy("Unhealthy"));
            }
        }
    }
}
