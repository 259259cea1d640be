/*
 * Adds C# compiler settings to the managed project configuration. Each setter except
 * LanguageVersion calls OnPropertyChange only when the value actually changes. The settings feed a
 * csc-style switch string, binary serialization in a fixed field order that ReadConfiguration
 * mirrors, and UpdateFrom, which copies them from another C# configuration.
 */
using System.IO;
using System.Text;
using JetBrains.Application.Configuration;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.Impl.Build
{
  public class CSharpProjectConfiguration : ManagedProjectConfiguration, ICSharpProjectConfiguration
  {
    public CSharpProjectConfiguration(IProject project)
      : this()
    {
      Project = project;
    }

    /// <summary>
    /// Each field's XmlExternalizable argument equals its initial value: false, 0, or Latest for
    /// the language version.
    /// </summary>
    [XmlExternalizable(false)]
    private bool myAllowUnsafeCode;
    [XmlExternalizable(0)]
    private uint myBaseAddress;
    [XmlExternalizable(0)]
    private uint myFileAlignment;
    [XmlExternalizable(false)]
    private bool myCheckForOverflowUnderflow;
    [XmlExternalizable(false)]
    private bool myDoesNotReferenceMscorlib;
    [XmlExternalizable(false)]
    private bool myGenerateDebugInformation;
    [XmlExternalizable(false)]
    private bool myIncrementalBuild;
    [XmlExternalizable(false)]
    private VSCSharpLanguageVersion myLanguageVersion = VSCSharpLanguageVersion.Latest;

    public CSharpProjectConfiguration()
    {
    }

    /// <summary>
    /// Setters compare before assigning, so writing an equal value from ReadConfiguration or
    /// UpdateFrom raises no change notification.
    /// </summary>
    public bool AllowUnsafeCode
    {
      get
      {
        return myAllowUnsafeCode;
      }
      set
      {
        if (myAllowUnsafeCode != value)
        {
          myAllowUnsafeCode = value;
          OnPropertyChange();
        }
      }
    }

    public uint BaseAddress
    {
      get
      {
        return myBaseAddress;
      }
      set
      {
        if (myBaseAddress != value)
        {
          myBaseAddress = value;
          OnPropertyChange();
        }
      }
    }

    public uint FileAlignment
    {
      get
      {
        return myFileAlignment;
      }
      set
      {
        if (myFileAlignment != value)
        {
          myFileAlignment = value;
          OnPropertyChange();
        }
      }
    }

    public bool CheckForOverflowUnderflow
    {
      get
      {
        return myCheckForOverflowUnderflow;
      }
      set
      {
        if (myCheckForOverflowUnderflow != value)
        {
          myCheckForOverflowUnderflow = value;
          OnPropertyChange();
        }
      }
    }

    public bool DoesNotReferenceMSCORLIB
    {
      get
      {
        return myDoesNotReferenceMscorlib;
      }
      set
      {
        if (myDoesNotReferenceMscorlib != value)
        {
          myDoesNotReferenceMscorlib = value;
          OnPropertyChange();
        }
      }
    }

    public bool GenerateDebugInformation
    {
      get
      {
        return myGenerateDebugInformation;
      }
      set
      {
        if (myGenerateDebugInformation != value)
        {
          myGenerateDebugInformation = value;
          OnPropertyChange();
        }
      }
    }

    public bool IncrementalBuild
    {
      get
      {
        return myIncrementalBuild;
      }
      set
      {
        if (myIncrementalBuild != value)
        {
          myIncrementalBuild = value;
          OnPropertyChange();
        }
      }
    }

    public VSCSharpLanguageVersion LanguageVersion
    {
      get
      {
        return myLanguageVersion;
      }
      // Unlike the other setters, this one neither compares nor calls OnPropertyChange, so a
      // language-version-only change sends no notification.
      set
      {
        myLanguageVersion = value;
      }
    }

    /// <summary>
    /// Each switch is appended with a leading space. LanguageVersion and IncrementalBuild
    /// contribute no switch. /warn is always emitted, and the documentation path and nowarn list
    /// are quoted.
    /// </summary>
    public string GetCompilerOptionsCommandLine(FileSystemPath projectDir)
    {
      var stringBuilder = new StringBuilder();

      // Zero omits the switch. Otherwise the value is printed in decimal, so 0x400000 gives "
      // /baseaddress:4194304".
      if (BaseAddress != 0U)
        stringBuilder.Append(" /baseaddress:" + BaseAddress);

      if (CheckForOverflowUnderflow)
        stringBuilder.Append(" /checked");

      if (GenerateDebugInformation)
        stringBuilder.Append(" /debug");

      // A relative documentation file name is combined with projectDir before being quoted.
      if (!string.IsNullOrEmpty(XmlDocumentationFile))
      {
        FileSystemPath path = projectDir.Combine(XmlDocumentationFile);
        stringBuilder.Append(" /doc:\"" + path.FullPath + "\"");
      }

      if (FileAlignment != 0U)
        stringBuilder.Append(" /filealign:" + FileAlignment);

      if (Optimize)
        stringBuilder.Append(" /optimize");

      if (AllowUnsafeCode)
        stringBuilder.Append(" /unsafe");

      stringBuilder.Append(" /warn:" + WarningLevel);

      if (DoesNotReferenceMSCORLIB)
        stringBuilder.Append(" /nostdlib");

      if (TreatWarningsAsErrors)
        stringBuilder.Append(" /warnaserror");

      if (ConditionalCompilationConstants != string.Empty)
        stringBuilder.Append(" /define:" + ConditionalCompilationConstants);

      if (!string.IsNullOrEmpty(SuppressWarnings))
        stringBuilder.Append(string.Format(" /nowarn:\"{0}\"", SuppressWarnings));

      return stringBuilder.ToString();
    }

    /// <summary>
    /// The base fields come first, then these fields in a fixed order that ReadConfiguration must
    /// match exactly. Inserting a field shifts everything read after it.
    /// </summary>
    public override void WriteConfiguration(BinaryWriter writer)
    {
      base.WriteConfiguration(writer);

      writer.Write(AllowUnsafeCode);
      writer.Write(BaseAddress);
      writer.Write(CheckForOverflowUnderflow);
      writer.Write(DoesNotReferenceMSCORLIB);
      writer.Write(FileAlignment);
      writer.Write(GenerateDebugInformation);
      writer.Write(IncrementalBuild);
      writer.WriteEnum<VSCSharpLanguageVersion>(LanguageVersion);
    }

    /// <summary>
    /// Values go through the setters, so loaded differences raise change notifications. Latest is
    /// passed to ReadEnum as the default.
    /// </summary>
    public override void ReadConfiguration(BinaryReader reader)
    {
      base.ReadConfiguration(reader);

      AllowUnsafeCode = reader.ReadBoolean();
      BaseAddress = reader.ReadUInt32();
      CheckForOverflowUnderflow = reader.ReadBoolean();
      DoesNotReferenceMSCORLIB = reader.ReadBoolean();
      FileAlignment = reader.ReadUInt32();
      GenerateDebugInformation = reader.ReadBoolean();
      IncrementalBuild = reader.ReadBoolean();
      LanguageVersion = reader.ReadEnum(VSCSharpLanguageVersion.Latest);
    }

    /// <summary>
    /// Returns false without copying unless the argument is a CSharpProjectConfiguration, null
    /// included. Otherwise it copies the C# fields and returns base.UpdateFrom's result.
    /// </summary>
    public override bool UpdateFrom(IProjectConfiguration configuration)
    {
      var csharpConfiguration = configuration as CSharpProjectConfiguration;
      if (csharpConfiguration == null)
        return false;

      AllowUnsafeCode = csharpConfiguration.AllowUnsafeCode;
      BaseAddress = csharpConfiguration.BaseAddress;
      CheckForOverflowUnderflow = csharpConfiguration.CheckForOverflowUnderflow;
      DoesNotReferenceMSCORLIB = csharpConfiguration.DoesNotReferenceMSCORLIB;
      FileAlignment = csharpConfiguration.FileAlignment;
      GenerateDebugInformation = csharpConfiguration.GenerateDebugInformation;
      IncrementalBuild = csharpConfiguration.IncrementalBuild;
      LanguageVersion = csharpConfiguration.LanguageVersion;
      return base.UpdateFrom(configuration);
    }
  }
}
