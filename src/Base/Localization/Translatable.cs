using System;

namespace MiveNo.Data.Access.Base.Localization
{
    /// <summary>
    /// A node translated by the key nodename.property.id.
    /// </summary>
    public interface ITranslatableById
    {
        string Id { get; }
    }

    /// <summary>
    /// A node that gives its own translation key for a property.
    /// </summary>
    public interface ITranslatableCustom
    {
        string GetTranslationKey(string propertyName);
    }

    /// <summary>
    /// The resource type of the string localizer that translates nodes.
    /// </summary>
    public interface ILocalizationResource
    {
    }

    /// <summary>
    /// Marks a property whose text is translated.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TranslateAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a class whose properties keep their text where no translation exists.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PartiallyTranslateAttribute : Attribute
    {
    }
}
