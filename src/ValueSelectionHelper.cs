/*
 * Extension methods that check a caller's chosen value against a collection of options and fall
 * back to the first option when the choice is absent. Ids are compared as strings. Fallbacks
 * convert the first option's Id back to TResult through its TypeDescriptor converter. A null or
 * empty collection returns the caller's value unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MiveNo.Data.Access.Base;

namespace MiveNo.Data.Access
{
    public static class ValueSelectionHelper
    {
        public static TResult GetDefaultParameterById<T, TResult>(this IEnumerable<T> collection, TResult userValue) where T : IIdentifiable
        {
            var list = collection?.ToList();
            if ((list == null) || !list.Any())
            {
                return userValue;
            }

            var userId = userValue?.ToString();
            if (!string.IsNullOrWhiteSpace(userId) && list.Any(x => x.Id == userId))
            {
                return userValue;
            }

            var converter = TypeDescriptor.GetConverter(typeof(TResult));
            var firstValue = list.FirstOrDefault();

            // Example: options with Ids 3 and 5 and a userValue of 7 give 3, parsed by the int
            // converter; an Id the converter cannot parse makes this call fail.
            return (TResult)converter.ConvertFromString(firstValue?.Id);
        }

        public static IEnumerable<TResult> GetDefaultParameterByIdFromEnumerable<T, TResult>(this IEnumerable<T> collection, IEnumerable<TResult> userValue) where T : IIdentifiable
        {
            var list = collection?.ToList();
            if ((list == null) || !list.Any())
            {
                return userValue;
            }

            // The whole list is kept when at least one entry matches an option, even if the others
            // do not.
            var valueList = userValue.ToList();
            if (valueList.Any())
            {
                var correctValuesExist =
                    valueList.Select(value => value?.ToString())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Any(id => list.Any(x => x.Id == id));

                if (correctValuesExist)
                {
                    return valueList;
                }
            }

            var converter = TypeDescriptor.GetConverter(typeof(TResult));
            var firstValue = list.FirstOrDefault();

            var firstConvertedValue = (TResult)converter.ConvertFromString(firstValue?.Id);

            // The fallback wraps the single first option in a new list.
            return new List<TResult> { firstConvertedValue };
        }

        public static T GetDefaultPrimitiveParameter<T>(this IEnumerable<T> collection, T userValue)
        {
            var list = collection?.ToList();
            if ((list == null) || !list.Any())
            {
                return userValue;
            }

            var exists = list.Any(x => x.Equals(userValue));
            // Matching uses Equals, and when nothing matches the first option is returned; it
            // cannot be default, because the list is non-empty here.
            return exists ? userValue : list.FirstOrDefault();

        }
    }
}
