/*
 * Wraps an object of type T in a DispatchProxy that forwards each interface call by reflection,
 * optionally running a callback before the call, after it with its result, or on failure with the
 * exception. Derived proxies are expected to be created through DispatchProxy and then passed to
 * Initialize, which sets the wrapped object and the callbacks. Failures are passed to the callback
 * and rethrown. Exceptions thrown by the wrapped method arrive wrapped in
 * TargetInvocationException, because MethodInfo.Invoke wraps them.
 */
using System;
using System.Reflection;

namespace MiveNo.Data.Access.Base.Repositories
{
    public abstract class AbstractDispatchProxy<T> : DispatchProxy
    {
        protected Action<MethodInfo, object[]> ActBefore;

        protected Action<MethodInfo, object[], object> ActAfter;

        protected Action<MethodInfo, object[], Exception> ActException;

        public T Decorated { get; private set; }

        protected static void Initialize<TInheritor>(
            TInheritor proxy,
            T decorated,
            Action<MethodInfo, object[]> actBefore = null,
            Action<MethodInfo, object[], object> actAfter = null,
            Action<MethodInfo, object[], Exception> actException = null)
            where TInheritor : AbstractDispatchProxy<T>
        {
            // A null wrapped object is rejected here, so Invoke never forwards calls to null.
            proxy.Decorated = decorated ??
                              throw new ArgumentNullException(nameof(decorated));
            proxy.ActBefore = actBefore;
            proxy.ActAfter = actAfter;
            proxy.ActException = actException;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod == default)
            {
                throw new ArgumentException(nameof(targetMethod));
            }

            object result;
            try
            {
                // An exception from ActBefore or ActAfter is caught below as well, so ActException
                // also sees callback failures.
                ActBefore?.Invoke(targetMethod, args);
                result = targetMethod.Invoke(Decorated, args);
                ActAfter?.Invoke(targetMethod, args, result);

                return result;
            }
            catch (Exception ex)
            {
                ActException?.Invoke(targetMethod, args, ex);
                // The bare throw rethrows the caught exception with its stack trace kept.
                throw;
            }
        }
    }
}
