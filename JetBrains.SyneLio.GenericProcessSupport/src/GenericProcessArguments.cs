/*
 * Describes the settings for a generic process run: executable path, bitness, runtime version and
 * extra command line. They can be filled either by XML serialization or by system properties bound
 * through PropertyBind. Bitness and runtime each have a typed XML attribute and a write-only
 * string property that parses its text into the same field. The plugin type stores and retrieves
 * these settings as the "GenericProcess" plugin inside test run arguments.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using System.Xml.Serialization;
using log4net;

namespace JetBrains.SyneLio.GenericProcessSupport
{
  public interface IGenericProcessArguments
  {
    [CanBeNull]
    string Path { get; }
    PlatformType Bitness { get; }
    PlatformVersion RuntimeVersion { get; }
    [CanBeNull]
    string Commandline { get; }
  }

  [Serializable, XmlRoot("generic-process")]
  public class GenericProcessArguments: IGenericProcessArguments
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private string myPath;
    /// <summary>
    /// These defaults stay in effect when neither XML nor a bound property supplies a value.
    /// </summary>
    private PlatformType myBitness = PlatformType.X86;
    private PlatformVersion myRuntimeVersion = PlatformVersion.Default;
    private string myExtraCommandline;

    [XmlElement("path"), PropertyBind(PropertyType.System, "proc_path")]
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
    /// Write-only string entry point for the bitness property. Null or empty text leaves the
    /// current value unchanged.
    /// </summary>
    [XmlIgnore, PropertyBind(PropertyType.System, "proc_bit")]
    public string BitnessInternal
    {
      set
      {
        if (StringUtil.IsNullOrEmpty(value)) return;

        // A parse failure is logged rather than thrown, so the previous bitness, by default X86,
        // is kept.
        try
        {
          myBitness = ParseUtil.ParsePlatform(value);          
        }
        catch (Exception ex)
        {
          LOG.Error("Failed Platform from: " + value + ", " + ex.Message, ex);
        }
      }
    }

    [XmlAttribute("runtime")]
    public PlatformVersion RuntimeVersion
    {
      get { return myRuntimeVersion; }
      set { myRuntimeVersion = value; }
    }

    /// <summary>
    /// Same pattern as BitnessInternal. Empty input is ignored, and a parse failure is logged while
    /// the current runtime version is kept.
    /// </summary>
    [XmlIgnore, PropertyBind(PropertyType.System, "proc_runtime_version")]
    public string RuntimeVersionInternal
    {
      set
      {
        if (StringUtil.IsNullOrEmpty(value)) return;

        try
        {
          myRuntimeVersion = ParseUtil.ParseEnvironment(value);
        }
        catch (Exception ex)
        {
          LOG.Error("Failed Platform from: " + value + ", " + ex.Message, ex);
        }
      }
    }

    /// <summary>
    /// Free text that GenericProcessTargetGenerator splits into one argument per non-empty line.
    /// </summary>
    [PropertyBind(PropertyType.System, "proc_additional_commandline")]
    [XmlElement("commandline")]
    public string Commandline
    {
      get { return myExtraCommandline; }
      set { myExtraCommandline = value; }
    }
  }

  [ComponentImplementation]
  public class GenericProcessArgumentsPluginType : PluginType
  {
    public IPluginArgument Save(GenericProcessArguments args)
    {
      var argument = base.Save(args);
      argument.AllreadyLoaded = true;
      return argument;
    }

    [CanBeNull]
    public IGenericProcessArguments Load(ITestRunArguments args)
    {
      // Yields null when the base load yields null, which GenericProcessRunnerFactory treats as
      // "not a generic process run".
      return (IGenericProcessArguments)base.Load(args);
    }

    protected override Type PluginClass
    {
      get { return typeof (GenericProcessArguments); }
    }

    /// <summary>
    /// Must match the runner name that GenericProcessSyneLioImplicitParametersParser checks for.
    /// </summary>
    public override string PluginName
    {
      get { return "GenericProcess"; }
    }
  }
}
