/*
 * Holds the configuration-independent build settings of a .NET project, filled either from the
 * solution cache by ReadBuildSettings or from a freshly loaded instance by UpdateFrom. Every
 * setter funnels into OnPropertyChange, which needs Project to be assigned to know which
 * solution's batch change manager to report to. Because UpdateFrom assigns through the setters,
 * each value that differs raises its own change.
 */
using System.IO;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.Properties.Managed
{
  /// <summary>
  /// The configuration-independent build settings of a .NET project. Setters raise a PROPERTIES
  /// change of the project once events are switched on (DoRaiseEvents), and only when the value
  /// really changes.
  /// </summary>
  public class ManagedProjectBuildSettings : IManagedProjectBuildSettings
  {
    /// <summary>
    /// Defaults: OutputType is UNKNOWN and RunPostBuildEventType is ON_SUCCESSFUL_BUILD; the string
    /// fields and ImportedNamespaces start null.
    /// </summary>
    private ProjectOutputType myOutputType = ProjectOutputType.UNKNOWN;
    private string myAssemblyShortName;
    private string myDefaultNamespace;
    private string myApplicationType;
    private string myPreBuildEvent;
    private string myPostBuildEvent;
    private RunPostBuildEventType myRunPostBuildEventType = RunPostBuildEventType.ON_SUCCESSFUL_BUILD;
    private string[] myImportedNamespaces;
    private string myStartupObject;
    private string myOutputAssemblyFileName;

    /// <summary>
    /// Starts false, so values assigned while the project is being set up raise nothing; only this
    /// class can read the flag.
    /// </summary>
    public bool DoRaiseEvents { private get; set; }

    public IProject Project { get; set; }

    protected void OnPropertyChange()
    {
      if (!DoRaiseEvents || Project == null)
        return;
      // The change has no child changes and carries the project's parent folder, location and
      // persistent ID along with the PROPERTIES flag.
      ProjectModelChangeUtil.OnChange(
        Project.GetSolution().BatchChangeManager,
        new ProjectItemChange(EmptyList<ProjectModelChange>.InstanceList, Project, Project.ParentFolder,
                              ProjectModelChangeType.PROPERTIES, Project.Location, Project.GetPersistentID()));
    }

    private void Set<T>(ref T field, T value)
    {
      // The static object.Equals compares strings by content and enums by value, so assigning an
      // equal value, e.g. "App" again, neither writes the field nor raises a change; null assigned
      // over null counts as equal too.
      if (Equals(field, value))
        return;
      field = value;
      OnPropertyChange();
    }

    public ProjectOutputType OutputType
    {
      get { return myOutputType; }
      set { Set(ref myOutputType, value); }
    }

    public string AssemblyShortName
    {
      get { return myAssemblyShortName; }
      set { Set(ref myAssemblyShortName, value); }
    }

    public string DefaultNamespace
    {
      get { return myDefaultNamespace; }
      set { Set(ref myDefaultNamespace, value); }
    }

    /// <summary>The Visual Basic application type (MSBuild's MyType).</summary>
    public string ApplicationType
    {
      get { return myApplicationType; }
      set { Set(ref myApplicationType, value); }
    }

    public string PreBuildEvent
    {
      get { return myPreBuildEvent; }
      set { Set(ref myPreBuildEvent, value); }
    }

    public string PostBuildEvent
    {
      get { return myPostBuildEvent; }
      set { Set(ref myPostBuildEvent, value); }
    }

    public RunPostBuildEventType RunPostBuildEventType
    {
      get { return myRunPostBuildEventType; }
      set { Set(ref myRunPostBuildEventType, value); }
    }

    /// <summary>The namespaces imported project-wide (Visual Basic); null when none were read.</summary>
    /// <summary>The class whose Main starts the program; null when the compiler picks it.</summary>
    public string StartupObject
    {
      get { return myStartupObject; }
      set { Set(ref myStartupObject, value); }
    }

    /// <summary>The file name of the output assembly when it is not the assembly name's (e.g. a .winmd); null otherwise.</summary>
    public string OutputAssemblyFileName
    {
      get { return myOutputAssemblyFileName; }
      set { Set(ref myOutputAssemblyFileName, value); }
    }

    public string[] ImportedNamespaces
    {
      get { return myImportedNamespaces; }
      set
      {
        // Arrays are compared by reference here, so a new array holding the same namespaces still
        // replaces the field and raises a change.
        if (myImportedNamespaces == value)
          return;
        myImportedNamespaces = value;
        OnPropertyChange();
      }
    }

    public virtual bool UpdateFrom(IBuildSettings settings)
    {
      var that = settings as ManagedProjectBuildSettings;
      // Settings of another type are left untouched and reported with false, so the caller can
      // tell that nothing was copied.
      if (that == null)
        return false;
      // Copying through the setters means only the values that differ raise a change, one per
      // property.
      OutputType = that.OutputType;
      AssemblyShortName = that.AssemblyShortName;
      DefaultNamespace = that.DefaultNamespace;
      ApplicationType = that.ApplicationType;
      PreBuildEvent = that.PreBuildEvent;
      PostBuildEvent = that.PostBuildEvent;
      RunPostBuildEventType = that.RunPostBuildEventType;
      ImportedNamespaces = that.ImportedNamespaces;
      StartupObject = that.StartupObject;
      OutputAssemblyFileName = that.OutputAssemblyFileName;
      return true;
    }

    /// <summary>
    /// The field order here must match <see cref="ReadBuildSettings"/>.
    /// </summary>
    public virtual void WriteBuildSettings(BinaryWriter writer)
    {
      // Both enums are stored as a single byte, which their member counts fit in;
      // ReadBuildSettings casts the byte back.
      writer.Write((byte) myOutputType);
      writer.WriteNullableString(myAssemblyShortName);
      writer.WriteNullableString(myDefaultNamespace);
      writer.WriteNullableString(myApplicationType);
      writer.WriteNullableString(myPreBuildEvent);
      writer.WriteNullableString(myPostBuildEvent);
      writer.Write((byte) myRunPostBuildEventType);
      // The flag before the array keeps null apart from an empty array: null writes only false,
      // while an empty array writes true and then a count of 0.
      writer.Write(myImportedNamespaces != null);
      if (myImportedNamespaces != null)
      {
        writer.Write(myImportedNamespaces.Length);
        foreach (string ns in myImportedNamespaces)
          writer.Write(ns);
      }
      writer.WriteNullableString(myStartupObject);
      writer.WriteNullableString(myOutputAssemblyFileName);
    }

    /// <summary>
    /// Sets the fields directly, so reading raises no change.
    /// </summary>
    public virtual void ReadBuildSettings(BinaryReader reader)
    {
      myOutputType = (ProjectOutputType) reader.ReadByte();
      myAssemblyShortName = reader.ReadNullableString();
      myDefaultNamespace = reader.ReadNullableString();
      myApplicationType = reader.ReadNullableString();
      myPreBuildEvent = reader.ReadNullableString();
      myPostBuildEvent = reader.ReadNullableString();
      myRunPostBuildEventType = (RunPostBuildEventType) reader.ReadByte();
      // Resetting first means a false flag leaves null rather than whatever array this instance
      // held before.
      myImportedNamespaces = null;
      if (reader.ReadBoolean())
      {
        // The Int32 count sizes the array, and exactly that many strings follow it.
        var namespaces = new string[reader.ReadInt32()];
        for (int i = 0; i < namespaces.Length; i++)
          namespaces[i] = reader.ReadString();
        myImportedNamespaces = namespaces;
      }
      myStartupObject = reader.ReadNullableString();
      myOutputAssemblyFileName = reader.ReadNullableString();
    }
  }
}
