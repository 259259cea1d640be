/*
 * Describes one installed SDK: its identifier, version, root folder and any extension SDKs that
 * belong to it.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl.Sdk
{
  public class SdkInfo
  {
    public SdkInfo(SdkIdentifier identifier, Version version, FileSystemPath root, ICollection<SdkInfo> extensionSDKs = null)
    {
      Version = version;
      Root = root;
      Identifier = identifier;
      // A null argument becomes an empty list, so callers can enumerate ExtensionSDKs without a
      // null check.
      ExtensionSDKs = extensionSDKs ?? EmptyList<SdkInfo>.InstanceList;
    }

    public Version Version { get; private set; }
    public FileSystemPath Root { get; private set; }
    public SdkIdentifier Identifier { get; private set; }
    public ICollection<SdkInfo> ExtensionSDKs { get; set; }
  }
}
