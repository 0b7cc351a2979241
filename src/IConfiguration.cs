namespace MiveNo.Data.Access;

/// <summary>
/// The configuration a query is built for.
/// </summary>
public interface IConfiguration
{
}

/// <summary>
/// A configuration that names the region its options are read for.
/// </summary>
public interface IRegionalConfiguration : IConfiguration
{
    string Region { get; }

    string RegionToImpersonate { get; }
}
