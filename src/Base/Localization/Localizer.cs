/*
 * Replaces the values of properties marked with TranslateAttribute on each node with strings from
 * the string localizer, looked up by a key built from the node. Nodes are changed in place and
 * returned as a list. A property with no key, or with no value, stops the whole call with an
 * exception that names the property, type and current culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Localization;

namespace MiveNo.Data.Access.Base.Localization
{
    /// <inheritdoc cref="ILocalizer{T}" />
    /// <summary>
    ///     Localizer for translating nodes.
    /// </summary>
    /// <typeparam name="T">
    ///     Type of node which inherit from: <see cref="ITranslatableById" /> or
    ///     <see cref="ITranslatableCustom" />.
    /// </typeparam>
    public abstract class Localizer<T> : ILocalizer<T>
    {
        private readonly IStringLocalizer<ILocalizationResource> _localizer;

        public Localizer(IStringLocalizer<ILocalizationResource> localizer)
        {
            _localizer = localizer;
        }

        public IEnumerable<T> Translate(IEnumerable<T> nodes)
        {
            // The check is made on the declared T, not on each node's runtime type. Null input
            // comes back as null.
            if (nodes is null || !typeof(ITranslatableById).IsAssignableFrom(typeof(T)) &&
                !typeof(ITranslatableCustom).IsAssignableFrom(typeof(T)))
            {
                return nodes;
            }

            // Materialised so the same objects that are changed are the ones returned, and the
            // input is enumerated only once.
            var result = nodes.ToList();

            foreach (var node in result)
            {
                // Includes only properties that carry the attribute directly, not inherited
                // attribute declarations.
                var translatableProperties = node.GetType().GetProperties().Where(
                    p => p.IsDefined(typeof(TranslateAttribute), false));

                var isPartiallyTranslatable =
                    node.GetType().IsDefined(typeof(PartiallyTranslateAttribute), false);

                foreach (var translatableProperty in translatableProperties)
                {
                    var translationKey = GetTranslationKey(
                        node,
                        translatableProperty.Name.ToLower());

                    // A null key arises when the node implements neither translatable interface,
                    // and it leads to the exception below.
                    var translation = translationKey == null
                        ? null
                        : _localizer[translationKey]?.Value;

                    if (translation == null)
                    {
                        var culture = Thread.CurrentThread.CurrentCulture;

                        throw new Exception(
                            "Not found translation for property: " + translatableProperty.Name +
                            " in object " + node.GetType().Name + " for language " +
                            culture.Name);
                    }

                    // The string localizer returns the key itself when no resource exists. A
                    // partially translatable node keeps its current value in that case, while any
                    // other node receives the key as its value.
                    if (translation == translationKey && isPartiallyTranslatable)
                    {
                        continue;
                    }

                    translatableProperty.SetValue(node, translation.Trim());
                }
            }

            return result;
        }

        /// <summary>
        ///     Method which creates full translation key for a node nad its property based on class implementations.
        /// </summary>
        private string GetTranslationKey(
            T entity,
            string propertyName)
        {
            // Without a multi-label, the type name is lowercased. For a type Color with Id 5 and
            // property Name, the key is "color.name.5".
            var nodeName = TryMultiLabel(entity, out var multiLabel)
                ? multiLabel
                : entity.GetType().Name.ToLower();

            // If a node implements both interfaces, the by-id form wins because it is matched
            // first. The custom form gets the lowercased property name.
            return entity switch
            {
                ITranslatableById translatableById => string.Join(
                    ".",
                    nodeName,
                    propertyName,
                    translatableById.Id),
                ITranslatableCustom translatableCustom => translatableCustom.GetTranslationKey(
                    propertyName),
                _ => null
            };
        }

        /// <summary>
        ///     Method trying to create multiLabel key for a node.
        /// </summary>
        private bool TryMultiLabel(
            T node,
            out string multiLabel)
        {
            var isMultiLabel = false;
            multiLabel = null;

            // Goes exactly one level up: both the node's own class and its direct base must
            // declare TableAttribute themselves.
            if (node.GetType().IsDefined(typeof(TableAttribute), false))
            {
                var baseNode = node.GetType().BaseType;

                if (baseNode.IsDefined(typeof(TableAttribute), false))
                {
                    var tableAttributeFirst =
                        node.GetType().GetCustomAttributes(typeof(TableAttribute), true).First() as
                        TableAttribute;

                    var tableAttributeSecond = baseNode.GetCustomAttributes(typeof(TableAttribute), true)
                            .First() as
                        TableAttribute;

                    // A class marked Table("Offer") whose base is marked Table("Item") yields
                    // "offer.item", which then replaces the type name in the key.
                    multiLabel = string.Join(
                        ".",
                        tableAttributeFirst.Name.ToLower(),
                        tableAttributeSecond.Name.ToLower());

                    isMultiLabel = true;
                }
            }

            return isMultiLabel;
        }
    }
}
