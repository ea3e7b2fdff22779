/*
 * COM interface to a loaded ribbon; calling Invalidate makes Office query every control callback
 * again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invalidate();
    }
}
