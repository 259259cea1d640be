/*
 * Mutable MSpec settings that can be filled two ways: XML serialization under an mspec root
 * element, or agent property binding by name. Bitness and runtime arrive from binding as strings
 * through write-only setters that parse them into the typed fields. Those setters keep the
 * previous value when the string is empty or parsing throws. Enabled reports whether enough is set
 * to launch a run.
 */
using System;
using System.Xml.Serialization;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using log4net;

namespace JetBrains.SyneLio.MSpecSupport
{
  [Serializable]
  [XmlRoot("mspec")]
  public class MSpecArguments : IMSpecArguments
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private string myPath;
    /// <summary>
    /// Defaults used when neither XML nor binding supplies a value: 64-bit on the 4.0 runtime.
    /// </summary>
    private PlatformType myBitness = PlatformType.X64;
    private PlatformVersion myRuntimeVersion = PlatformVersion.VER_40;
    private string myAssembliesInclude;
    private string myAssembliesExclude;
    private string mySpecInclude;
    private string mySpecExclude;
    private string myExtraCommandline;

    public MSpecArguments()
    {
    }

    [XmlIgnore]
    public bool Enabled
    {
      // Both the runner path and the assembly include text must be non-empty; exclusion and spec
      // filters are optional.
      get { return !StringUtil.IsNullOrEmpty(Path) && !StringUtil.IsNullOrEmpty(AssembliesInclude); }
    }

    [XmlElement("path")]
    [PropertyBind(PropertyType.Agent, "mspec_path")]
    public string Path
    {
      get { return myPath; }
      set { myPath = value; }
    }

    [XmlAttribute("bitness")]
    public PlatformType Bitness
    {
      get { return myBitness; }
      set { myBitness = value; }
    }

    /// <summary>
    /// Write-only binding entry for bitness; XmlIgnore keeps it out of serialization, so Bitness is
    /// the only persisted form.
    /// </summary>
    [PropertyBind(PropertyType.Agent, "mspec_bit")]
    [XmlIgnore]
    public String BitnessInternal
    {
      set
      {
        if (StringUtil.IsNullOrEmpty(value)) return;
        
        // A parse failure is logged, not rethrown, so a bad property value leaves the default or
        // earlier bitness in place.
        try
        {
          myBitness = ParseUtil.ParsePlatform(value);
        }
        catch (Exception e)
        {
          LOG.Error("Failed Platform from: " + value + ", " + e.Message, e);
        }
      }
    }

    [XmlAttribute("runtime")]
    public PlatformVersion RuntimeVersion
    {
      get { return myRuntimeVersion; }
      set { myRuntimeVersion = value; }
    }

    [PropertyBind(PropertyType.Agent, "mspec_runtime_version")]
    [XmlIgnore]
    public String RuntimeVersionInternal
    {
      set
      {
        if (StringUtil.IsNullOrEmpty(value)) return;
        
        try
        {
          // Follows the same pattern as BitnessInternal: empty input is ignored, and a parse
          // exception is logged with myRuntimeVersion left unchanged.
          myRuntimeVersion = ParseUtil.ParseEnvironment(value);
        }
        catch (Exception e)
        {
          LOG.Error("Failed Platform from: " + value + ", " + e.Message, e);
        }
      }
    }

    /// <summary>
    /// Raw include text; MSpecTargetGenerator later splits it on CR, LF and commas into separate
    /// wildcard patterns.
    /// </summary>
    [XmlElement("assembly-include")]
    [PropertyBind(PropertyType.Agent, "mspec_files_include")]
    public string AssembliesInclude
    {
      get { return myAssembliesInclude; }
      set { myAssembliesInclude = value; }
    }

    [XmlElement("assembly-exclude")]
    [PropertyBind(PropertyType.Agent, "mspec_files_exclude")]
    public string AssembliesExclude
    {
      get { return myAssembliesExclude; }
      set { myAssembliesExclude = value; }
    }

    [XmlElement("spec-include")]
    [PropertyBind(PropertyType.Agent, "mspec_spec_include")]
    public string SpecInclude
    {
      get { return mySpecInclude; }
      set { mySpecInclude = value; }
    }

    [XmlElement("spec-exclude")]
    [PropertyBind(PropertyType.Agent, "mspec_spec_exclude")]
    public string SpecExclude
    {
      get { return mySpecExclude; }
      set { mySpecExclude = value; }
    }

    /// <summary>
    /// Free-form text that the generator splits into separate arguments and places before the
    /// assembly paths.
    /// </summary>
    [PropertyBind(PropertyType.Agent, "mspec_additional_commandline")]
    [XmlElement("commandline")]
    public string ExtraCommandline
    {
      get { return myExtraCommandline; }
      set { myExtraCommandline = value; }
    }
  }
}
