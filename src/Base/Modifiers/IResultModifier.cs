/*
 * Returns an adjusted result of the same type, given a configuration.
 */
namespace MiveNo.Data.Access.Base.Modifiers
{
    public interface IResultModifier<T, in TConfiguration> where TConfiguration : IConfiguration
    {
        T ModifyResult(T result, TConfiguration configuration);
    }
}
