/*
 * Runs a function on the UI thread and returns its result.
 */
using System;

namespace Box.Backstage.Services
{
    public interface ISyncronizationContext
    {
        T ExecFunctionOnUIThread<T>(Func<T> func);
    }
}
