/*
 * Immutable record of an SDK reference: name, version, manifest path and an optional identity. It
 * derives an identity and a persistent name from these parts and can dump them as indented text.
 */
using System.IO;

namespace JetBrains.ProjectModel.Update.SdkReferences
{
  public class SdkReferenceInfo
  {
    private readonly string mySdkName;
    private readonly string mySdkVersion;
    private readonly string mySdkManifestPath;
    private readonly string myIdentity;

    public SdkReferenceInfo(string sdkName, string sdkVersion, string sdkManifestPath, string identity = null)
    {
      mySdkName = sdkName;
      mySdkVersion = sdkVersion;
      mySdkManifestPath = sdkManifestPath;
      myIdentity = identity;
    }

    public string Identity
    {
      // Falls back to name dot version when no identity was given; name Sdk with version 2.0 gives
      // Sdk.2.0.
      get { return myIdentity ?? mySdkName + "." + mySdkVersion;}
    }

    public string SdkName
    {
      get { return mySdkName; }
    }

    public string SdkVersion
    {
      get { return mySdkVersion; }
    }

    public string SdkManifestPath
    {
      get { return mySdkManifestPath; }
    }

    public string PersistentName
    {
      // Joins all three parts with underscores, so Sdk, 2.0 and m.xml give Sdk_2.0_m.xml; the
      // explicit identity is not part of it.
      get { return mySdkName + "_" + mySdkVersion + "_" + mySdkManifestPath; }
    }

    public void Dump(TextWriter textWriter, int indent)
    {
      // Each line gets two spaces per indent level, so indent 2 gives four spaces.
      textWriter.Write(new string(' ', indent*2));
      textWriter.WriteLine("SdkReferenceInfo:");
      textWriter.Write(new string(' ', indent * 2));
      textWriter.WriteLine("Sdk name: {0}", mySdkName);
      textWriter.Write(new string(' ', indent * 2));
      textWriter.WriteLine("Sdk version: {0}", mySdkVersion);
      textWriter.Write(new string(' ', indent * 2));
      // Prints the stored identity, which is blank when none was passed, not the derived Identity.
      textWriter.WriteLine("Sdk identity: {0}", myIdentity);
      textWriter.Write(new string(' ', indent * 2));
      textWriter.WriteLine("Sdk manifest path: {0}", mySdkManifestPath);
    }
  }
}
