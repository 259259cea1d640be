/*
 * Exposes fixed GUIDs that identify four kinds of project item (physical file, physical folder,
 * sub-project and virtual folder) as static read-only values that callers can compare against.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel {
    /// <summary>
    /// Provides some commonly used item type GUIDs.
    /// </summary>
    /// <see cref="ItemTypesGuid"/>
    [PublicAPI]
    public static class ItemTypesGuid {
        public static readonly Guid PhysicalFile = new Guid("{6bb5f8ee-4483-11d3-8bcf-00c04f8ec28c}");
        public static readonly Guid PhysicalFolder = new Guid("{6bb5f8ef-4483-11d3-8bcf-00c04f8ec28c}");
        public static readonly Guid SubProject = new Guid("{EA6618E8-6E24-4528-94BE-6889FE16485C}");
        public static readonly Guid VirtualFolder = new Guid("{6bb5f8f0-4483-11d3-8bcf-00c04f8ec28c}");
    }
}
