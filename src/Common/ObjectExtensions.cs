using Force.DeepCloner;

namespace MiveNo.Common;

public static class ObjectExtensions
{
    /// <summary>
    /// A deep copy: no reference is shared with the original.
    /// </summary>
    public static T DeepCopy<T>(this T value)
    {
        return value.DeepClone();
    }
}
