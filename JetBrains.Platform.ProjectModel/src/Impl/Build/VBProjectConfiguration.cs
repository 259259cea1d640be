/*
 * Stores a Visual Basic project configuration (debug type, DEBUG/TRACE defines, platform,
 * warnings-as-errors and MyType) and turns it into a VB compiler option string. That string also
 * draws on the owning project's build settings, which must be VBBuildSettings. Setters notify only
 * on a real change, and both ReadConfiguration and UpdateFrom assign through them. The write and
 * read methods call the base class first and then handle the same fields in the same order.
 */
using System.IO;
using System.Text;

using JetBrains.ProjectModel.Build;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.Impl.Build
{

  public class VBProjectConfiguration : ManagedProjectConfiguration, IVBProjectConfiguration
  {
    private bool myDefineTrace;
    private bool myDefineDebug;
    private DebugType myDebugType;
    private string myPlatform;
    private string myWarningsAsErrors = string.Empty;
    private string myMyType = string.Empty;

    public VBProjectConfiguration()
    {
    }

    /// <summary>
    /// The parameterless constructor leaves Project unset, but GetCompilerOptionsCommandLine reads
    /// Project.BuildSettings.
    /// </summary>
    public VBProjectConfiguration(IProject project)
    {
      Project = project;
    }

    public DebugType DebugType
    {
      get { return myDebugType; }
      set
      {
        if (myDebugType != value)
        {
          myDebugType = value;
          OnPropertyChange();
        }
      }
    }

    public bool DefineDebug
    {
      get { return myDefineDebug; }
      set
      {
        if (myDefineDebug != value)
        {
          myDefineDebug = value;
          OnPropertyChange();
        }
      }
    }

    public bool DefineTrace
    {
      get { return myDefineTrace; }
      set
      {
        if (myDefineTrace != value)
        {
          myDefineTrace = value;
          OnPropertyChange();
        }
      }
    }

    public string WarningsAsErrors
    {
      get { return myWarningsAsErrors; }
      set
      {
        if (myWarningsAsErrors != value)
        {
          myWarningsAsErrors = value;
          OnPropertyChange();
        }
      }
    }

    public string Platform
    {
      get { return myPlatform; }
      set
      {
        if (myPlatform != value)
        {
          myPlatform = value;
          OnPropertyChange();
        }
      }
    }

    public string MyType
    {
      get { return myMyType; }
      set
      {
        // Null is stored as an empty string, so MyType is never null. Assigning null while it is
        // already empty raises no notification.
        string val = value ?? string.Empty;
        if (myMyType != val)
        {
          myMyType = val;
          OnPropertyChange();
        }
      }
    }

    /// <summary>
    /// Every fragment begins with a space, so the result starts with one. For example, FULL debug,
    /// no doc file and Optimize true give " /debug:full /optimize+ …".
    /// </summary>
    public string GetCompilerOptionsCommandLine(FileSystemPath location)
    {
      StringBuilder sb = new StringBuilder();
      TriState(sb, DebugType, DebugType.FULL,       "/debug:full",
                              DebugType.PDB_ONLY,   "/debug:pdbonly", 
                                                     "/debug-");

      if (!string.IsNullOrEmpty(XmlDocumentationFile))
      {
        // The documentation file name is resolved against location and quoted, so paths containing
        // spaces survive.
        FileSystemPath documentationFile = location.Combine(XmlDocumentationFile);
        sb.Append(" /doc:\"" + documentationFile.FullPath + "\"");
      }

      // With a null default, an unmatched value adds only the separating space, because appending
      // a null string adds nothing.
      TriState(sb, Optimize,        true,   "/optimize+", 
                                    false,  "/optimize-",
                                            null);

      // Throws InvalidCastException if the project's build settings are not VBBuildSettings.
      VBBuildSettings settings = (VBBuildSettings) Project.BuildSettings;
      // An OptionStrict value other than ON or OFF maps to custom. For explicit and infer,
      // unmatched values fall back to the OFF flag, and for compare they fall back to binary.
      TriState(sb, settings.OptionStrict,     OptionStrict.ON,        "/optionstrict+", 
                                              OptionStrict.OFF,       "/optionstrict-", 
                                                                      "/optionstrict:custom");
      TriState(sb, settings.OptionExplicit,   OptionExplicit.ON,      "/optionexplicit+", 
                                              OptionExplicit.OFF,     "/optionexplicit-", 
                                                                      "/optionexplicit-");
      TriState(sb, settings.OptionCompare,    OptionCompare.BINARY,   "/optioncompare:binary", 
                                              OptionCompare.TEXT,     "/optioncompare:text",
                                                                      "/optioncompare:binary");
      TriState(sb, settings.OptionInfer,      OptionInfer.ON,         "/optioninfer:+", 
                                              OptionInfer.OFF,        "/optioninfer:-", 
                                                                      "/optioninfer:-");

      sb.Append(" /rootnamespace:").Append(((IManagedProjectBuildSettings) Project.BuildSettings).DefaultNamespace);

      // For example, MyType "Console" yields  /define:"_MyType=\"Console\"" and an empty MyType
      // yields _MyType=\"\".
      sb.AppendFormat(" /define:\"_MyType=\\\"{0}\\\"\"", MyType);

      string[] settingsImportedNamespaces = settings.ImportedNamespaces;
      // A null array leaves out /imports entirely. An empty array still emits " /imports:" with
      // nothing after it. ["System","System.Linq"] gives " /imports:System,System.Linq".
      if (settingsImportedNamespaces != null)
      {
        sb.Append(" /imports:");
        for (int i = 0; i < settingsImportedNamespaces.Length; i++)
        {
          string @namespace = settingsImportedNamespaces[i];
          if (i > 0)
            sb.Append(',');
          sb.Append(@namespace);
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// Picks s1 if param equals v1, s2 if it equals v2, and the default otherwise. Equals is called
    /// on v1 and v2, so they must not be null.
    /// </summary>
    private static void TriState<T>(StringBuilder r, T param, T v1, string s1, T v2, string s2, string @default)
    {
      r.Append(" ");
      if (v1.Equals(param))
        r.Append(s1);
      else if (v2.Equals(param))
        r.Append(s2);
      else
        r.Append(@default);
    }

    /// <summary>
    /// Platform uses the nullable-string helper because it has no default and may be null. The
    /// field order must match ReadConfiguration.
    /// </summary>
    public override void WriteConfiguration(BinaryWriter writer)
    {
      base.WriteConfiguration(writer);
      writer.WriteEnum(DebugType);
      writer.Write(DefineDebug);
      writer.Write(DefineTrace);
      writer.Write(MyType);
      writer.WriteNullableString(Platform);
      writer.Write(WarningsAsErrors);
    }

    public override void ReadConfiguration(BinaryReader reader)
    {
      // Values pass through the setters, so each one that differs from the current state raises
      // OnPropertyChange while loading.
      base.ReadConfiguration(reader);
      DebugType = reader.ReadEnum(DebugType.NONE);
      DefineDebug = reader.ReadBoolean();
      DefineTrace = reader.ReadBoolean();
      MyType = reader.ReadString();
      Platform = reader.ReadNullableString();
      WarningsAsErrors = reader.ReadString();
    }

    /// <summary>
    /// Returns false without changes for other configuration types. Otherwise it copies through the
    /// setters and returns the base result.
    /// </summary>
    public override bool UpdateFrom(IProjectConfiguration configuration)
    {
      VBProjectConfiguration that = configuration as VBProjectConfiguration;
      if (that == null)
        return false;

      DebugType = that.DebugType;
      DefineDebug = that.DefineDebug;
      DefineTrace = that.DefineTrace;
      MyType = that.MyType;
      Platform = that.Platform;
      WarningsAsErrors = that.WarningsAsErrors;
      return base.UpdateFrom(configuration);
    }
  }
}
