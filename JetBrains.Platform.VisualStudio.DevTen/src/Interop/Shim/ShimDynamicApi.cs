using System;
using JetBrains.Annotations;
using JetBrains.Util;
using Microsoft.VisualStudio.Text.Formatting;

namespace JetBrains.VsIntegration.DevTen.Interop.Shim
{
    /// <summary> Wrap around <see cref="System.Reflection"/> to be able to compile against both Shell 10 and 11, with both accessing properties only present in 1 version. </summary>
    public static class ShimDynamicApi
    {
        public static double GetSpaceWidth([NotNull] this IFormattedLineSource formatted)
        {
            if (formatted == null)
                throw new ArgumentNullException("formatted");
            // SpaceWidth is tried first, then ColumnWidth, so the same binary works with whichever
            // property the host's formatting type exposes.
            var propertyInfo = formatted.GetType().GetProperty("SpaceWidth") ?? formatted.GetType().GetProperty("ColumnWidth");
            if (propertyInfo == null)
                throw new InvalidOperationException(string.Format("Cannot get space width."));
            // The value is unboxed as double, so a property of any other type throws
            // InvalidCastException.
            return (double)propertyInfo.GetValue(formatted, EmptyArray<object>.Instance);
        }
    } // class ShimDynamicApi
}
