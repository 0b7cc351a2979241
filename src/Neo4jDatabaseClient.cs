using System;
using Neo4jClient;
using Neo4jClient.Cypher;
using Neo4jClient.DataAnnotations;
using Serilog;

namespace MiveNo.Data.Access;

/// <summary>
/// Owns the graph client passed in and disposes it, so callers must not share that client
/// elsewhere.
/// </summary>
public class Neo4jDatabaseClient : IDatabaseClient, IDisposable
{
    private readonly IGraphClient _graphClient;

    public Neo4jDatabaseClient(IGraphClient client)
    {
        _graphClient = client;
    }

    /// <summary>
    /// Returns Cypher Fluent Query with automatically mapped node and edge annotations.
    /// </summary>
    public ICypherFluentQuery AnnotationsQuery
    {
        get
        {
            Connect();
            // Each access builds a fresh read query with annotation mapping through
            // Neo4jEntityResolver.
            return _graphClient.WithAnnotations<AnnotationsContext, Neo4jEntityResolver>().Cypher.Read;
        }
    }

    /// <summary>
    /// Returns Cypher Fluent Query with no automatic mapping to node and edge annotations/attributes.
    /// </summary>
    public ICypherFluentQuery DirectQuery
    {
        get
        {
            Connect();
            return _graphClient.Cypher.Read;
        }
    }

    public void Dispose()
    {
        _graphClient.Dispose();
    }

    /// <summary>
    /// Blocks on ConnectAsync so the query properties can stay synchronous; connects at most once
    /// while IsConnected holds.
    /// </summary>
    private void Connect()
    {
        if (_graphClient.IsConnected)
        {
            return;
        }

        Log.Logger.Information("Connecting to Neo4j database");

        try
        {
            _graphClient.ConnectAsync().Wait();
        }
        catch (Exception e)
        {
            // Logs and rethrows the original exception so callers still see the connection
            // failure.
            Log.Logger.Error(e, "Couldn't connect to Neo4j database");

            throw;
        }
    }
}
