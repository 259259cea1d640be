/*
 * Serializable record of the local Visual Studio and .NET Framework environment, written as a
 * LocalInfo XML element; the query-string attributes mark which fields UpdatesLocalInfoManager
 * treats as query-string parameters or containers.
 */
namespace JetBrains.VSIntegration.Updates
{
  using System;
  using System.Xml.Serialization;
  using JetBrains.Annotations;
  using JetBrains.UI.Updates;

  [Serializable]
  [XmlRoot("LocalInfo")]
  [XmlType]
  public class UpdateLocalEnvironmentInfoVs : UpdateLocalEnvironmentInfo
  {
    /// <summary>
    /// Initialized here so CollectCore_VisualStudio and CollectCore_DotNet can write into the
    /// nested objects without null checks.
    /// </summary>
    [NotNull]
    [UpdatesLocalInfoManager.QueryStringContainerAttribute]
    [XmlElement]
    public VsInfo VisualStudio = new VsInfo();

    [NotNull]
    [UpdatesLocalInfoManager.QueryStringContainerAttribute]
    [XmlElement]
    public DotNetInfo DotNet = new DotNetInfo();
    
    [Serializable]
    public class VsInfo
    {
      [XmlAttribute]
      [UpdatesLocalInfoManager.QueryStringParamAttribute]
      public int Edition;

      [XmlAttribute]
      [UpdatesLocalInfoManager.QueryStringParamAttribute]
      public int SubEdition;

      /// <summary>
      /// Unlike Edition and SubEdition, Hive and RootSuffix are serialized as XML attributes but
      /// carry no query-string parameter marker.
      /// </summary>
      [XmlAttribute] 
      public string Hive;

      [XmlAttribute]
      public string RootSuffix;

      [XmlElement]
      [UpdatesLocalInfoManager.QueryStringContainerAttribute]
      public VersionSubInfo Version;
    }

    [Serializable]
    public class DotNetInfo
    {
      [XmlElement]
      [UpdatesLocalInfoManager.QueryStringParamAttribute]
      public string Versions;
    }
  }
}
