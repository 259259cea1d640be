/*
 * Declares one compiled icon pack at assembly level, possibly several times per assembly: the
 * resource that holds its drawings and the icon names in slot order. The owner reads these fields
 * by name through ReflectionHelpers.
 */
namespace JetBrains.UI.Icons.CompiledIcons
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using JetBrains.Annotations;
    using JetBrains.Application.Parts;
    using JetBrains.Reflection;
    using JetBrains.Util;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class CompiledIconsPackAttribute : PartAttribute
    {
        public string[] IconNames;

        public string IconPackResourceIdentification;

        public static class ReflectionHelpers
        {
            /// <summary>
            /// Names are taken from member expressions, so renaming a field keeps these lookups in
            /// step.
            /// </summary>
            public static readonly string IconNamesFieldName = ReflectionExtensions.GetInstanceMemberName<CompiledIconsPackAttribute>(o => o.IconNames);
            public static readonly string IconPackResourceIdentificationFieldName = ReflectionExtensions.GetInstanceMemberName<CompiledIconsPackAttribute>(o => o.IconPackResourceIdentification);
        }
    }
}
