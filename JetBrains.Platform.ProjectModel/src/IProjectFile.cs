/*
 * Describes a file in a project: its language type, separate in-memory and external modification
 * stamps with calls that mark each as reconciled, write time, missing and read-only state, read
 * and write streams, properties, binary serialization, and links to the file it depends on and to
 * files depending on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	public interface IProjectFile : IProjectItem 	{
    [NotNull] ProjectFileType LanguageType { get; }
    /// <summary>
    /// Settable, unlike the external stamp, which is read-only through this interface.
    /// </summary>
    int LastInMemoryModificationStamp { get; set; }
    int LastExternalModificationStamp { get; }
    DateTime LastWriteTimeUtc { get; }
    bool IsMissing { get; }

    void MarkReconciledWithInMemoryVersion();
    void MarkReconciledWithExternalVersion();

    bool HasChangedExternallySinceLastReconciliation { get; }
    bool HasChangedInMemorySinceLastReconciliation { get; }

    bool IsFileSystemReadonly { get; }

    Stream CreateReadStream();
    Stream CreateWriteStream();

    IProjectFileProperties GetProperties();

    void WriteProjectFile(BinaryWriter writer, ProjectSerializationIndex index, FileSystemPath baseLocation);
    
    /// <summary>
    /// May be null.
    /// </summary>
    [CanBeNull]
    IProjectFile GetDependsUponFile();
    ICollection<IProjectFile> GetDependentFiles();
	}
}
