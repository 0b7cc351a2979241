/*
 * Repositories build a query through a reusable query builder and run it. They can cache the raw
 * results under a hash of the query text, then apply a result modifier and a localizer.
 * GetResultsAsync fixes the order: set the configuration, reset the query, BeforeFiltering, the
 * chosen filter hook, AfterFiltering, then build. The proxy repository instead wraps the
 * configuration in a DispatchProxy that records which property getters the filters read. It caches
 * results under a key made from only those getters' values, so configurations that differ only in
 * unread properties reuse one result set.
 */
using System.Threading.Tasks;
using MiveNo.Data.Access.Base.Localization;
using MiveNo.Data.Access.Base.Modifiers;
using MiveNo.Data.Access.Base.QueryBuilders;
using System.Collections.Generic;
using System.Linq;
using MiveNo.Data.Access.Base.Filtering.Region;
using Serilog;
using MiveNo.Common;
using System;
using Microsoft.Extensions.Caching.Memory;
using System.Text;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Force.DeepCloner;
using Neo4jClient;

namespace MiveNo.Data.Access.Base.Repositories
{
    /// <summary>
    /// Root class holding the query builder. Each query mutates this one instance, so calls that
    /// overlap on the same repository would share its state.
    /// </summary>
    public abstract class BaseRepository<TBuilder> : IRepository where TBuilder : class, IQueryBuilder
    {
        protected readonly TBuilder Builder;

        protected BaseRepository(TBuilder builder)
        {
            Builder = builder;
        }
    }

    /// <summary>
    /// Shortcut for repositories whose results have the same type as the query's source type.
    /// </summary>
    public abstract class BaseRepository<T, TBuilder, TConfiguration> : BaseRepository<T, T, TBuilder, TConfiguration>
        where TBuilder : class, IQueryBuilder<T, T, TConfiguration> where TConfiguration : IConfiguration
    {
        protected BaseRepository(TBuilder builder, ILocalizer<T> localizer = null, ICollectionResultModifier<T, TConfiguration> resultModifier = null, IMemoryCache cache = null) : base(builder, localizer, resultModifier, cache)
        {
        }
    }

    public abstract class BaseRepository<T, TResult, TBuilder, TConfiguration> : BaseRepository<TBuilder>, IRepository<T, TResult, TConfiguration>
        where TBuilder : class, IQueryBuilder<T, TResult, TConfiguration> where TConfiguration : IConfiguration
    {
        protected readonly ILocalizer<TResult> Localizer;
        protected readonly ICollectionResultModifier<TResult, TConfiguration> ResultModifier;
        protected readonly IMemoryCache Cache;

        /// <summary>
        /// A derived class returns false here to skip the memory cache even when one is supplied.
        /// </summary>
        protected virtual bool UseQueryCaching => true;

        protected BaseRepository(TBuilder builder, ILocalizer<TResult> localizer = null, ICollectionResultModifier<TResult, TConfiguration> resultModifier = null, IMemoryCache cache = null) : base(builder)
        {
            Localizer = localizer;
            Cache = cache;
            ResultModifier = resultModifier;
        }

        /// <summary>
        /// These four hooks run inside GetResultsAsync around the filter step, and all are empty
        /// here.
        /// </summary>
        protected virtual void BeforeFiltering()
        {

        }

        protected virtual void AfterFiltering()
        {

        }

        protected virtual void ApplySingleFiltering() 
        {
        }

        protected virtual void ApplyFiltering()
        {
        }

        public virtual async Task<IEnumerable<TResult>> GetAllAsync(TConfiguration configuration)
        {
            return await GetResultsAsync(configuration, ApplyFiltering);
        }

        public virtual async Task<TResult> GetSingleAsync(TConfiguration configuration)
        {
            // Runs the single-item filter hook and returns the first result, or default when
            // nothing matches. The modifier and localizer still process every returned row.
            return (await GetResultsAsync(configuration, ApplySingleFiltering)).FirstOrDefault();
        }

        protected virtual async Task<IEnumerable<TResult>> GetResultsAsync(TConfiguration configuration, Action applyFiltering)
        {
            // The builder carries state between calls, so it is reconfigured and reset before each
            // build.
            Builder.SetConfiguration(configuration);
            Builder.ResetQuery();

            BeforeFiltering();
            applyFiltering();
            AfterFiltering();

            var query = Builder.Build();

            // Logs the query on one line with quotes escaped; Serilog's :l format writes the
            // string without adding quotes.
            Log.Logger.Debug("{Query:l}", query.Query.DebugQueryText.Replace(Environment.NewLine, " ").Replace("\"", "\\\""));

            // Adapter matching GetOrCreateAsync's factory signature. It ignores the cache entry,
            // so no expiration is set here.
            async Task<IEnumerable<TResult>> QueryResultsAsync(ICacheEntry entry) => await QueryResults();

            async Task<IEnumerable<TResult>> QueryResults()
            {
                var output = await query.ResultsAsync;
                // Regional builders drop unsupported items before caching, so the cache holds
                // already-filtered results.
                return this.Builder is IBaseRegionalFilterableQueryBuilder<TResult> regionalBuilder ? regionalBuilder.FilterOutNotSupportedItems(output) : output;
            }

            IEnumerable<TResult> result;

            if (Cache == null || !UseQueryCaching)
            {
                result = await QueryResults();
            }
            else
            {
                var cacheKey = GetCacheQueryKey(query.Query.DebugQueryText);
                // Queries with identical debug text share one entry. The deep copy lets the
                // modifier and localizer below change items without altering the cached ones.
                result = (await Cache.GetOrCreateAsync(cacheKey, QueryResultsAsync)).DeepCopy();
            }

            if (ResultModifier != null)
            {
                // The modifier receives a materialized list, so it sees the whole result set at
                // once.
                result = ResultModifier.ModifyResult(result.ToList(), configuration);
            }

            if (Localizer != null)
            {
                result = Localizer.Translate(result);

            }
            return result;
        }

        /// <summary>
        /// SHA-256 gives 32 bytes and BitConverter writes two hex digits per byte, so every key is
        /// 64 lowercase hex characters.
        /// </summary>
        static string GetCacheQueryKey(string input)
        {
            using (var sha256Hash = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha256Hash.ComputeHash(bytes);

                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
    }

    /// <summary>
    /// Requires a cache and turns off the base query cache. Results are cached instead per set of
    /// configuration getters read during filtering.
    /// </summary>
    public abstract class BaseProxyRepository<T, TResult, TBuilder, TConfiguration> : BaseRepository<T, TResult, TBuilder, TConfiguration>, IProxyRepository
        where TBuilder : class, IQueryBuilder<T, TResult, TConfiguration> where TConfiguration : IConfiguration
    {
        private static readonly SemaphoreSlim CacheSemaphore = new SemaphoreSlim(1, 1);

        protected BaseProxyRepository(TBuilder builder, IMemoryCache cache) : base(builder, cache: cache)
        {
            if (Cache == null) throw new ArgumentNullException(nameof(cache));
        }

        protected override bool UseQueryCaching => false;
        /// <summary>
        /// How long a cached result set lives without being read; the getter-set dictionary itself
        /// gets no expiration.
        /// </summary>
        protected virtual TimeSpan CacheEntrySlidingExpiration => TimeSpan.FromMinutes(10);

        /// <summary>
        /// Getter recording is on only between these two hooks, so reads the builder makes outside
        /// the filter step are not counted. AsProxy gives null for a plain configuration, which
        /// makes both hooks no-ops.
        /// </summary>
        protected override void BeforeFiltering()
        {
            Builder.Configuration.AsProxy()?.TurnAccessCollectionOn();
        }

        protected override void AfterFiltering()
        {
            Builder.Configuration.AsProxy()?.TurnAccessCollectionOff();
        }

        /// <summary>
        /// Single lookups use the same filtering as list lookups, so both can hit the same cached
        /// result sets.
        /// </summary>
        protected override void ApplySingleFiltering()
        {
            this.ApplyFiltering();
        }

        protected override async Task<IEnumerable<TResult>> GetResultsAsync(TConfiguration configuration, Action applyFiltering)
        {
            // If any known getter set, evaluated on this configuration, hits a cached result, no
            // query runs.
            var dictionaryKey = GetDictionaryKey();
            IEnumerable<TResult> options;
            MethodInfoDictionary miDictionary;

            if (TryGetOptionsFromCachedDictionary(configuration, dictionaryKey, out miDictionary, out options))
            {
                return options;
            }

            // The wrapped configuration records getters during the base run, and ToList
            // materializes the results before they are cached.
            var proxyConfiguration = configuration.CreateProxy();
            options = (await base.GetResultsAsync(proxyConfiguration, applyFiltering)).ToList();

            // The semaphore is static, so it is shared by the repositories of one closed generic
            // type of this class, not by all repositories.
            try
            {
                await CacheSemaphore.WaitAsync();

                // Checked again under the lock because another call may have stored results while
                // this one queried; the stored copy is returned instead.
                if (TryGetOptionsFromCachedDictionary(configuration, dictionaryKey, out miDictionary, out var cachedOptions))
                {
                    return cachedOptions;
                }

                AddToCache(configuration, proxyConfiguration.AsProxy().MethodInfos, dictionaryKey, ref miDictionary, options);
            }
            finally
            {
                CacheSemaphore.Release();
            }

            return options;
        }

        protected virtual void AddToCache(TConfiguration configuration, MethodInfoSet miSet, string dictionaryKey, ref MethodInfoDictionary miDictionary, IEnumerable<TResult> options)
        {
            // The result key covers only the recorded getters' values on this configuration, so
            // unrelated configuration changes map to the same key.
            var cacheOptionsKey = GetMethodInfoSetKey(miSet, configuration);

            // A new dictionary is stored each time, so readers outside the lock never see one
            // change while they enumerate it.
            var previous = miDictionary;
            miDictionary = new MethodInfoDictionary { RepositoryType = GetType() };
            foreach (var entry in previous ?? new MethodInfoDictionary())
            {
                miDictionary.Add(entry.Key, entry.Value);
            }
            // TryAdd keeps the existing entry when the same getter-name key is already listed.
            miDictionary.TryAdd(miSet.GetMethodsKey(), miSet);

            // The dictionary is high priority with no expiration, while result sets are low
            // priority and sliding. A result set can therefore be evicted while its getter set
            // stays listed, and a later lookup then misses and queries again.
            Cache.Set(dictionaryKey, miDictionary, new MemoryCacheEntryOptions { Priority = CacheItemPriority.High });
            // Stored as a deep clone, so a caller that changes the returned list does not alter
            // the cache.
            Cache.Set(cacheOptionsKey, options.DeepClone(), new MemoryCacheEntryOptions {
                Priority = CacheItemPriority.Low,
                SlidingExpiration = CacheEntrySlidingExpiration
            });
        }

        protected virtual bool TryGetOptionsFromCachedDictionary(TConfiguration configuration, string dictionaryKey, out MethodInfoDictionary dictionary, out IEnumerable<TResult> result)
        {
            result = null;

            if (!Cache.TryGetValue(dictionaryKey, out dictionary))
            {
                return false;
            }

            // Sets are tried in reverse enumeration order, and the first cached hit wins; a null
            // cached list comes back as a null result.
            var miSets = dictionary.Values.Reverse().ToList();
            foreach (var miSet in miSets)
            {
                if (Cache.TryGetValue(GetMethodInfoSetKey(miSet, configuration), out IList<TResult> options))
                {
                    result = options?.DeepClone();
                    return true;
                }
            }
            return false;
        }

        protected virtual string GetDictionaryKey()
        {
            // Keys use the runtime type name, so each concrete repository class keeps its own
            // dictionary.
            return "D#" + this.GetType().Name;
        }

        protected virtual string GetMethodInfoSetKey(MethodInfoSet set, TConfiguration model, bool hashed = true)
        {
            // Example: two recorded getters give S#TypeName#2#hash. An empty set gives a null
            // model key, so the key ends in # and every configuration shares that single result
            // set.
            return $"S#{this.GetType().Name}#{set.Count}#{set.GetModelKey(model, hashed)}";
        }
    }

    /// <summary>
    /// Runtime proxy implementing TConfiguration that forwards to the wrapped configuration. While
    /// collection is on, it records each property getter called through the ActAfter callback set
    /// in Create.
    /// </summary>
    public class ConfigurationProxy<TConfiguration> : AbstractDispatchProxy<TConfiguration> where TConfiguration : IConfiguration
    {
        public bool IsAccessCollectionActive { get; private set; }
        public void TurnAccessCollectionOn()
        {
            IsAccessCollectionActive = true;
        }
        public void TurnAccessCollectionOff()
        {
            IsAccessCollectionActive = false;
        }

        public MethodInfoSet MethodInfos { get; private set; }

        public static TConfiguration Create(TConfiguration decorated)
        {
            var proxy = DispatchProxy.Create<TConfiguration, ConfigurationProxy<TConfiguration>>();

            // DispatchProxy.Create returns an object that is both TConfiguration and this class;
            // the cast through object reaches the latter.
            ConfigurationProxy<TConfiguration> me = (ConfigurationProxy<TConfiguration>)(object)proxy;

            // No actions are passed here; ActAfter is assigned below so the lambda can capture
            // this proxy instance.
            Initialize(me, decorated, null, null, null);

            me.MethodInfos = new MethodInfoSet();
            me.ActAfter = (method, _, _) =>
            {
                // Only get_ names count, so setters and methods are ignored. The HashSet stores
                // each getter once however often it is read.
                if (me.IsAccessCollectionActive && method?.Name.StartsWith("get_") == true)
                {
                    me.MethodInfos.Add(method);
                }
            };            

            return proxy;
        }

    }

    /// <summary>
    /// Maps a getter-name key to its getter set, with RepositoryType recording the owning
    /// repository.
    /// </summary>
    public class MethodInfoDictionary : Dictionary<string, MethodInfoSet>
    {
        public Type RepositoryType { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{" + nameof(GetMethodsKey) + "()}")]
    public class MethodInfoSet : HashSet<System.Reflection.MethodInfo>
    {
        public List<string> GetMethodsNames()
        {
            // Strips the four-character get_ prefix and sorts, so the key does not depend on hash
            // set order. Example: get_Size and get_Color give Color, Size.
            return this.Select(x => x.Name).Select(x => x.Substring(4, x.Length - 4)).OrderBy(x => x).ToList();
        }

        public string GetMethodsKey()
        {
            if (!this.Any()) return string.Empty;
            return string.Join("|", this.GetMethodsNames());
        }

        public string GetModelKey<TConfiguration>(TConfiguration model, bool hashed = true) where TConfiguration : IConfiguration
        {
            if (model == null || !this.Any()) return null;

            var data = this.Select(x =>
            {
                // Each recorded getter is invoked again on the given configuration, which need not
                // be the proxy that recorded it.
                var value = x.Invoke(model, null);
                var name = x.Name;
                var shortName = name.Substring(4, name.Length - 4);
                // Value types contribute value:hash, so int 5 gives 5:5. Reference types
                // contribute only their hash code, or the string itself when hashed is false. A
                // null reference contributes nothing after the colon.
                var data = !x.ReturnType.IsValueType ? (hashed || x.ReturnType != typeof(string)) ? $"{value?.GetHashCode()}" : value : $"{value}:{value?.GetHashCode()}";
                return new { methodName = shortName, data };
            }).OrderBy(x => x.methodName);
            // Example: with hashed false, a string Color of Red and an int Size of 5 give
            // Color:Red|Size:5:5; with hashed true, that line is then SHA-256 hex encoded.
            var line = string.Join("|", data.Select(x => $"{x.methodName}:{x.data}"));
            if (!hashed) return line;

            return ComputeHash(line);
        }

        private static string ComputeHash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha256.ComputeHash(bytes);

                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
    }

    public static class ConfigurationProxyExtensions
    {
        public static TConfiguration CreateProxy<TConfiguration>(this TConfiguration configuration) where TConfiguration : IConfiguration
        {
            return ConfigurationProxy<TConfiguration>.Create(configuration);
        }
        /// <summary>
        /// Returns null for a configuration that is not a ConfigurationProxy, which is why callers
        /// use ?. on the result.
        /// </summary>
        public static ConfigurationProxy<TConfiguration> AsProxy<TConfiguration>(this TConfiguration configuration) where TConfiguration : IConfiguration
        {
            return configuration as ConfigurationProxy<TConfiguration>;
        }
    }

    public class DispatchProxy<T>: AbstractDispatchProxy<T>
    {
        public static T Create(T decorated, Action<System.Reflection.MethodInfo, object[]> actBefore = null, Action<System.Reflection.MethodInfo, object[], object> actAfter = null, Action<System.Reflection.MethodInfo, object[], Exception> actException = null)
        {
            // General proxy that wires caller-supplied before, after and exception actions onto a
            // wrapped object.
            var proxy =  DispatchProxy.Create<T, DispatchProxy<T>>();
            
            Initialize((DispatchProxy<T>)(object)proxy, decorated, actBefore, actAfter, actException);

            return proxy;
        }
    }
}
