/*
 * Small interfaces that entity classes implement to declare what they carry, such as an Id, a
 * settable value or a name; several are empty markers.
 */
namespace MiveNo.Data.Access;

public interface IEntity
{
}

public interface IIdentifiable
{
    string Id { get; }
}

public interface IValue
{
    string value { get; set; }
}

public interface INamed
{
    string name { get; }
}

public interface ISortable
{
}

public interface ICountryData
{
}

public interface IPriceInfo
{
}

public interface ICode
{
}

public interface IRegularEnumEntity<T> where T : struct
{
}
