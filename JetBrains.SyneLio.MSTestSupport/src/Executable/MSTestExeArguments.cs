/*
 * Holds the settings for one mstest.exe run. PropertyBind attributes fill them from runner
 * properties, and XML attributes write them out and read them back. MSTestTargetGenerator later
 * turns these settings into mstest.exe switches. Each string setting is a plain field-backed
 * property. The uniqueness flag has two ways in: a write-only string binding and a bool property
 * that carries it in XML.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.Container;
using JetBrains.Annotations;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
  [Serializable]
  [XmlRoot("mstest-exe")]
  public class MSTestExeArguments : IMSTestExeArguments 
  {
    /// <summary>
    /// Both UniqueInternal and Unique write this field, so whichever is set last decides the flag.
    /// </summary>
    private bool myIsUnique;
    private string myPath;
    private string myResultFile;
    private string myTest;
    private string myTestList;
    private string myMetadata;
    private string myConfig;
    private string myAssembliesInclude;
    private string myAssembliesExclude;
    private string myExtraCommandline;

    #region Implementation of IMSTestExeArguments

    /// <summary>
    /// Write-only and left out of XML; it lets a string runner property drive the bool flag.
    /// </summary>
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_unique")]
    [XmlIgnore]
    public string UniqueInternal
    {
      set
      {
        // Text that StringUtil.IsNullOrEmpty rejects clears the flag. Any other text, even
        // "false", sets it.
        myIsUnique = !StringUtil.IsNullOrEmpty(value);
      }
    }

    [XmlAttribute("unique")]
    public bool Unique
    {
      get { return myIsUnique; }
      set { myIsUnique = value; }
    }

    [XmlElement("path")]
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_path")]
    public string Path
    {
      get { return myPath; }
      set { myPath = value; }
    }

    /// <summary>
    /// When null, a temp file with a ".synelio.trx" suffix is used instead.
    /// </summary>
    [XmlElement("result-file")]
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_result")]
    public string ResultFile
    {
      get { return myResultFile; }
      set { myResultFile = value; }
    }

    /// <summary>
    /// May list several tests, one per line. Each non-blank, trimmed line becomes its own /test:
    /// switch.
    /// </summary>
    [XmlElement("test")]
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_test")]
    public string Test
    {
      get { return myTest; }
      set { myTest = value; }
    }

    /// <summary>
    /// One list name per line. Each non-blank, trimmed line becomes its own /testlist: switch.
    /// </summary>
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_testlist")]
    [XmlElement("test-list")]
    public string TestList
    {
      get { return myTestList; }
      set { myTestList = value; }
    }

    [XmlElement("test-metadata")]
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_metadata")]
    public string Metadata
    {
      get { return myMetadata; }
      set { myMetadata = value; }
    }

    /// <summary>
    /// Resolved against the agent working directory and passed as /runconfig:, but only when
    /// non-empty.
    /// </summary>
    [XmlElement("assemblies-config")]
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_assemblies_config")]
    public string Config
    {
      get { return myConfig; }
      set { myConfig = value; }
    }

    /// <summary>
    /// Newline-separated patterns for the directory wildcard resolver, paired with
    /// AssembliesExclude. Every file the resolver returns becomes a /testcontainer: switch.
    /// </summary>
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_assemblies_list")]
    [XmlElement("assemblies-list-include")]
    public string AssembliesInclude
    {
      get { return myAssembliesInclude; }
      set { myAssembliesInclude = value; }
    }

    [XmlElement("assemblies-list-exclude")]
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_assemblies_list_exclude")]
    public string AssembliesExclude
    {
      get { return myAssembliesExclude; }
      set { myAssembliesExclude = value; }
    }

    /// <summary>
    /// CommandLineHelper.SplitCommandLine breaks this into separate arguments, which are appended
    /// after all other switches.
    /// </summary>
    [PropertyBindAttribute(PropertyType.RunnerPlugin, "mstest_cmdline")]
    [XmlElement("cmdline")]
    public string ExtraCommandline
    {
      get { return myExtraCommandline; }
      set { myExtraCommandline = value; }
    }

    #endregion
  }
}
