namespace MiveNo.Data.Access;

/// <summary>
/// A node whose value filters the options, read from the configuration through an
/// IFilteringValuesSource.
/// </summary>
public interface IIndicator
{
}

/// <summary>
/// A node that is filtered by its type and a value taken from the configuration.
/// </summary>
public interface INodeContextImplementation<in TConfiguration>
{
    string OperatingTypeName { get; }

    string GenerateValue(TConfiguration configuration);
}

public interface IFilteringValuesSource
{
}
