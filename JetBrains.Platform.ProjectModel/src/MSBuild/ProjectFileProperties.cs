/*
 * Holds the MSBuild properties of one project file. Every setter goes through Set, which ignores a
 * value equal to the current one. Otherwise it raises a property change on the solution's batch
 * change manager, or, while a notification cookie is open, only records that something changed.
 * Cookies nest through a counter, and closing the last one raises at most one change.
 * WriteProjectFileProperties and ReadProjectFileProperties store the fields in one fixed order.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.MSBuild
{
  /// <summary>
  /// The properties of a project file as its project holds them. A value that really changes
  /// raises a PROPERTIES change of the file (see <see cref="CreateDisableNotificationCookie"/>).
  /// </summary>
  public class ProjectFileProperties : IProjectFileProperties
  {
    /// <summary>
    /// The file whose validity and solution decide whether a change is raised and where it goes.
    /// </summary>
    [NotNull] private readonly IProjectFile myProjectFile;

    private bool myIsHidden;
    private ItemSubType mySubType = ItemSubType.UNKNOWN;
    private bool myIsDesignTimeBuildInput;
    private bool myIsCustomToolOutput;
    /// <summary>
    /// Strings start empty, but they are written and read with the nullable string helpers, so code
    /// using them should allow for null.
    /// </summary>
    private string myCustomTool = string.Empty;
    private string myCustomToolNamespace = string.Empty;
    private string myCustomToolOutput = string.Empty;
    private BuildAction myBuildAction = BuildAction.UNKNOWN;
    private string myDependsUponItemName = string.Empty;
    private bool myIsSdkReferenceContent;

    /// <summary>
    /// The number of cookies from CreateDisableNotificationCookie that are still open; changes are
    /// only recorded while it is above zero.
    /// </summary>
    private int myDisableNotificationCount;
    /// <summary>
    /// Set sets this flag while notifications are off. The cookie that brings the count to zero
    /// clears it.
    /// </summary>
    private bool myChangedWhileDisabled;

    public ProjectFileProperties([NotNull] IProjectFile projectFile)
    {
      myProjectFile = projectFile;
    }

    public bool IsHidden
    {
      get { return myIsHidden; }
      set { Set(ref myIsHidden, value); }
    }

    public ItemSubType SubType
    {
      get { return mySubType; }
      set { Set(ref mySubType, value); }
    }

    public bool IsDesignTimeBuildInput
    {
      get { return myIsDesignTimeBuildInput; }
      set { Set(ref myIsDesignTimeBuildInput, value); }
    }

    public bool IsCustomToolOutput
    {
      get { return myIsCustomToolOutput; }
      set { Set(ref myIsCustomToolOutput, value); }
    }

    public string CustomTool
    {
      get { return myCustomTool; }
      set { Set(ref myCustomTool, value); }
    }

    public string CustomToolNamespace
    {
      get { return myCustomToolNamespace; }
      set { Set(ref myCustomToolNamespace, value); }
    }

    public string CustomToolOutput
    {
      get { return myCustomToolOutput; }
      set { Set(ref myCustomToolOutput, value); }
    }

    public BuildAction BuildAction
    {
      get { return myBuildAction; }
      set { Set(ref myBuildAction, value); }
    }

    public string DependsUponItemName
    {
      get { return myDependsUponItemName; }
      set { Set(ref myDependsUponItemName, value); }
    }

    public bool IsSdkReferenceContent
    {
      get { return myIsSdkReferenceContent; }
      set { Set(ref myIsSdkReferenceContent, value); }
    }

    /// <summary>
    /// Example: with two nested cookies, setting BuildAction to a new value raises the count to 2
    /// and sets the flag. Closing the inner cookie leaves the count at 1 and returns. Closing the
    /// outer cookie brings it to 0 and raises one change. The shouldNotify of the cookie closed
    /// last decides: when it is false, the flag is still cleared and nothing is raised.
    /// </summary>
    public IDisposable CreateDisableNotificationCookie(bool shouldNotify = true)
    {
      myDisableNotificationCount++;
      return Disposable.CreateAction(() =>
        {
          myDisableNotificationCount--;
          if (myDisableNotificationCount > 0)
            return;
          bool changed = myChangedWhileDisabled;
          myChangedWhileDisabled = false;
          if (changed && shouldNotify)
            RaiseChange();
        });
    }

    /// <summary>
    /// Equals(object, object) compares null strings and boxed enums by value, so setting the
    /// current value again neither marks the flag nor raises a change.
    /// </summary>
    private void Set<T>(ref T field, T value)
    {
      if (Equals(field, value))
        return;
      field = value;
      if (myDisableNotificationCount > 0)
        myChangedWhileDisabled = true;
      else
        RaiseChange();
    }

    private void RaiseChange()
    {
      // Files not yet in a valid project (e.g. while the project is being read) raise nothing.
      if (!myProjectFile.IsValid())
        return;
      // Adds a property change for this file, with no old value and this object as the new value,
      // to the solution's batch of project model changes.
      ProjectModelChangeUtil.AddPropertyChange(myProjectFile.GetSolution().BatchChangeManager, myProjectFile,
                                               typeof(ProjectFileProperties), null, this);
    }

    /// <summary>
    /// The field order here must match <see cref="ReadProjectFileProperties"/>.
    /// </summary>
    public void WriteProjectFileProperties(BinaryWriter writer)
    {
      writer.Write(myIsHidden);
      // Enums are stored as one byte each and cast back when read, so the order of the ItemSubType
      // and BuildAction members is part of the stored form.
      writer.Write((byte) mySubType);
      writer.Write(myIsDesignTimeBuildInput);
      writer.Write(myIsCustomToolOutput);
      writer.WriteNullableString(myCustomTool);
      writer.WriteNullableString(myCustomToolNamespace);
      writer.WriteNullableString(myCustomToolOutput);
      writer.Write((byte) myBuildAction);
      writer.WriteNullableString(myDependsUponItemName);
      writer.Write(myIsSdkReferenceContent);
    }

    /// <summary>
    /// Sets the fields directly, so reading raises no change.
    /// </summary>
    [NotNull]
    public static ProjectFileProperties ReadProjectFileProperties(BinaryReader reader, [NotNull] IProjectFile projectFile)
    {
      // Object initializers run in the order written, which keeps each read in line with the field
      // order WriteProjectFileProperties uses. All the constructor's defaults are overwritten.
      return new ProjectFileProperties(projectFile)
        {
          myIsHidden = reader.ReadBoolean(),
          mySubType = (ItemSubType) reader.ReadByte(),
          myIsDesignTimeBuildInput = reader.ReadBoolean(),
          myIsCustomToolOutput = reader.ReadBoolean(),
          myCustomTool = reader.ReadNullableString(),
          myCustomToolNamespace = reader.ReadNullableString(),
          myCustomToolOutput = reader.ReadNullableString(),
          myBuildAction = (BuildAction) reader.ReadByte(),
          myDependsUponItemName = reader.ReadNullableString(),
          myIsSdkReferenceContent = reader.ReadBoolean(),
        };
    }
  }
}
