/*
 * Holds the compiler and build settings of a managed project configuration, on top of the name and
 * output path kept by ProjectConfigurationBase. Each property setter stores a value only when it
 * differs from the current one, then calls OnPropertyChange so the base class can publish a
 * project-properties change. WriteConfiguration and ReadConfiguration stream the base fields
 * first, then this class's fields, in one fixed order. UpdateFrom copies each setting from another
 * managed configuration, mostly through the setters, then lets the base copy its own fields.
 */
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl.Build
{
  public abstract class ManagedProjectConfiguration : ProjectConfigurationBase, IManagedProjectConfiguration
  {
    /// <summary>
    /// String settings start empty rather than null. WriteConfiguration writes them with
    /// BinaryWriter.Write(string), which throws ArgumentNullException on null, so it needs them to
    /// be non-null.
    /// </summary>
    private string mySuppressWarnings = string.Empty;
    private string myXmlDocumentationFile = string.Empty;
    private string myConditionalCompilationConstants = string.Empty;
    /// <summary>
    /// Empty means no intermediate path was given, and IntermediateDirectory then falls back to
    /// obj\ plus the configuration name.
    /// </summary>
    private string myIntermediateDirPath = string.Empty;

    /// <summary>
    /// Only the FullPath string of this path is streamed; ReadConfiguration rebuilds the path from
    /// that string.
    /// </summary>
    private FileSystemPath myOutputAssemblyFilePath = FileSystemPath.Empty;
    /// <summary>
    /// Defaults to 4 and is streamed as a 32-bit integer.
    /// </summary>
    private int myWarningLevel = 4;

    private bool myOptimize;
    private bool myRemoveIntegerChecks;
    private bool myRegisterForCOMInterop;
    private bool myTreatWarningsAsErrors;
    private bool myGenerateSerializationAssemblies;
    private bool myEnableUnmanagedCodeDebugging;

    #region Implementation of IManagedProjectConfiguration

    /// <summary>
    /// Unlike SuppressWarnings and XmlDocumentationFile, this setter does not turn null into empty,
    /// and the value is later written with BinaryWriter.Write(string).
    /// </summary>
    public virtual string ConditionalCompilationConstants
    {
      get { return myConditionalCompilationConstants; }
      set
      {
        // Comparing first means that assigning the same value publishes no change; the other
        // setters follow the same pattern.
        if (myConditionalCompilationConstants != value)
        {
          myConditionalCompilationConstants = value;
          OnPropertyChange();
        }
      }
    }

    public bool TreatWarningsAsErrors
    {
      get { return myTreatWarningsAsErrors; }
      set
      {
        if (myTreatWarningsAsErrors != value)
        {
          myTreatWarningsAsErrors = value;
          OnPropertyChange();
        }
      }
    }

    public string XmlDocumentationFile
    {
      get { return myXmlDocumentationFile; }
      set
      {
        // Null is stored as empty, so the field stays writable. For example, assigning null while
        // the field is "" compares equal and raises no change.
        var value1 = value ?? string.Empty;
        if (!string.Equals(myXmlDocumentationFile, value1))
        {
          myXmlDocumentationFile = value1;
          OnPropertyChange();
        }
      }
    }


    public bool RegisterForCOMInterop
    {
      get { return myRegisterForCOMInterop; }
      set
      {
        if (myRegisterForCOMInterop != value)
        {
          myRegisterForCOMInterop = value;
          OnPropertyChange();
        }
      }
    }

    public bool RemoveIntegerChecks
    {
      get { return myRemoveIntegerChecks; }
      set
      {
        if (myRemoveIntegerChecks != value)
        {
          myRemoveIntegerChecks = value;
          OnPropertyChange();
        }
      }
    }

    public string SuppressWarnings
    {
      get { return mySuppressWarnings; }
      set
      {
        var value1 = value ?? string.Empty;
        if (!string.Equals(mySuppressWarnings, value1))
        {
          mySuppressWarnings = value1;
          OnPropertyChange();
        }
      }
    }

    public bool Optimize
    {
      get { return myOptimize; }
      set
      {
        if (myOptimize != value)
        {
          myOptimize = value;
          OnPropertyChange();
        }
      }
    }
    public FileSystemPath IntermediateDirectory
    {
      get
      {
        // Example: with Name "Debug" and no explicit path, this resolves to the project location
        // combined with obj\Debug. Reading this requires Project to be set.
        var path = myIntermediateDirPath == string.Empty ? @"obj\" + Name : myIntermediateDirPath;
        return Project.Location.Combine(path);
      }
    }

    public void SetRelativeIntermediateDirectory(string relativePath)
    {
      // No comparison and no OnPropertyChange here, so changing the intermediate path publishes no
      // change, unlike the property setters.
      myIntermediateDirPath = relativePath;
    }

    [NotNull]
    public virtual FileSystemPath OutputAssemblyFilePath
    {
      get { return myOutputAssemblyFilePath; }
      set
      {
        if (myOutputAssemblyFilePath != value)
        {
          myOutputAssemblyFilePath = value;
          OnPropertyChange();
        }
      }
    }

    public int WarningLevel
    {
      get { return myWarningLevel; }
      // Any int is accepted; no range check is made.
      set
      {
        if (myWarningLevel != value)
        {
          myWarningLevel = value;
          OnPropertyChange();
        }
      }
    }

    public bool GenerateSerializationAssemblies
    {
      get { return myGenerateSerializationAssemblies; }
      set
      {
        if (myGenerateSerializationAssemblies != value)
        {
          myGenerateSerializationAssemblies = value;
          OnPropertyChange();
        }
      }
    }

    public bool EnableUnmanagedCodeDebugging
    {
      get { return myEnableUnmanagedCodeDebugging; }
      set
      {
        if (myEnableUnmanagedCodeDebugging != value)
        {
          myEnableUnmanagedCodeDebugging = value;
          OnPropertyChange();
        }
      }
    }
    #endregion

    #region XmlSerializable

    public override void WriteConfiguration(BinaryWriter writer)
    {
      // The stream carries no field names, so this order must match ReadConfiguration exactly. A
      // new field has to go at the same position in both methods, or every later value is read
      // into the wrong field.
      base.WriteConfiguration(writer);

      writer.Write(myConditionalCompilationConstants);
      writer.Write(myEnableUnmanagedCodeDebugging);
      writer.Write(myGenerateSerializationAssemblies);
      writer.Write(myIntermediateDirPath);
      writer.Write(myOptimize);
      writer.Write(myRegisterForCOMInterop);
      writer.Write(myRemoveIntegerChecks);
      writer.Write(mySuppressWarnings);
      writer.Write(myTreatWarningsAsErrors);
      writer.Write(myWarningLevel);
      writer.Write(myXmlDocumentationFile);
      writer.Write(myOutputAssemblyFilePath.FullPath);
    }

    public override void ReadConfiguration(BinaryReader reader)
    {
      // Fields are assigned directly rather than through the setters, so loading publishes no
      // property changes.
      base.ReadConfiguration(reader);

      myConditionalCompilationConstants = reader.ReadString();
      myEnableUnmanagedCodeDebugging = reader.ReadBoolean();
      myGenerateSerializationAssemblies = reader.ReadBoolean();
      myIntermediateDirPath = reader.ReadString();
      myOptimize = reader.ReadBoolean();
      myRegisterForCOMInterop = reader.ReadBoolean();
      myRemoveIntegerChecks = reader.ReadBoolean();
      mySuppressWarnings = reader.ReadString();
      myTreatWarningsAsErrors = reader.ReadBoolean();
      myWarningLevel = reader.ReadInt32();
      myXmlDocumentationFile = reader.ReadString();
      // Rebuilds the output path from the FullPath string written by WriteConfiguration.
      myOutputAssemblyFilePath = FileSystemPath.TryParse(reader.ReadString());
    }

    public override bool UpdateFrom(IProjectConfiguration configuration)
    {
      // A source that is not a ManagedProjectConfiguration leaves this object untouched and yields
      // false. Otherwise, each differing setting assigned through a setter can publish its own
      // change.
      var projectConfiguration = configuration as ManagedProjectConfiguration;

      if (projectConfiguration == null)
        return false;

      ConditionalCompilationConstants = projectConfiguration.ConditionalCompilationConstants;
      EnableUnmanagedCodeDebugging = projectConfiguration.EnableUnmanagedCodeDebugging;
      GenerateSerializationAssemblies = projectConfiguration.GenerateSerializationAssemblies;
      // Copies the raw stored path rather than the resolved IntermediateDirectory. An empty value
      // therefore keeps the obj\ fallback, based on this configuration's own Name, which the base
      // call below sets.
      SetRelativeIntermediateDirectory(projectConfiguration.myIntermediateDirPath);
      Optimize = projectConfiguration.Optimize;
      RegisterForCOMInterop = projectConfiguration.RegisterForCOMInterop;
      RemoveIntegerChecks = projectConfiguration.RemoveIntegerChecks;
      SuppressWarnings = projectConfiguration.SuppressWarnings;
      TreatWarningsAsErrors = projectConfiguration.TreatWarningsAsErrors;
      WarningLevel = projectConfiguration.WarningLevel;
      XmlDocumentationFile = projectConfiguration.XmlDocumentationFile;
      OutputAssemblyFilePath = projectConfiguration.OutputAssemblyFilePath;

      // The source is also a ProjectConfigurationBase, so the base copies Name and the output path
      // and returns true.
      return base.UpdateFrom(configuration);
    }

    #endregion

  }
}
