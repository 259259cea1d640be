/*
 * Holds the four Visual Basic option settings of a project's build settings and keeps them in step
 * with the base managed settings. Each setter raises OnPropertyChange only when the value actually
 * changes. UpdateFrom copies the options through those setters and then hands off to the base
 * class. The binary form writes the base data first and then one byte per option, and reading must
 * follow that exact order.
 */
using System.IO;

using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.Build
{
  public class VBBuildSettings : ManagedProjectBuildSettings, IVBBuildSettings
  {
    private OptionCompare myOptionCompare;
    private OptionExplicit myOptionExplicit;
    private OptionInfer myOptionInfer;
    private OptionStrict myOptionStrict;

    public OptionCompare OptionCompare
    {
      get { return myOptionCompare; }
      set
      {
        if (myOptionCompare != value)
        {
          myOptionCompare = value;
          OnPropertyChange();
        }
      }
    }

    public OptionExplicit OptionExplicit
    {
      get { return myOptionExplicit; }
      set
      {
        if (myOptionExplicit != value)
        {
          myOptionExplicit = value;
          OnPropertyChange();
        }
      }
    }

    public OptionInfer OptionInfer
    {
      get { return myOptionInfer; }
      set
      {
        if (myOptionInfer != value)
        {
          myOptionInfer = value;
          OnPropertyChange();
        }
      }
    }

    public OptionStrict OptionStrict
    {
      get { return myOptionStrict; }
      set
      {
        if (myOptionStrict != value)
        {
          myOptionStrict = value;
          OnPropertyChange();
        }
      }
    }

    /// <summary>
    /// Returns false and leaves every option untouched when the source is not VBBuildSettings.
    /// Otherwise each option is copied through its setter, so only the options that differ raise
    /// notifications, and the base result becomes the return value.
    /// </summary>
    public override bool UpdateFrom(IBuildSettings settings)
    {
      VBBuildSettings that = settings as VBBuildSettings;
      if (that == null)
        return false;

      OptionCompare = that.OptionCompare;
      OptionExplicit = that.OptionExplicit;
      OptionInfer = that.OptionInfer;
      OptionStrict = that.OptionStrict;
      return base.UpdateFrom(settings);
    }

    public override void WriteBuildSettings(BinaryWriter writer)
    {
      base.WriteBuildSettings(writer);
      // Each enum is narrowed to one byte. The order here must match ReadBuildSettings, or the
      // options are read back into the wrong fields.
      writer.Write((byte) myOptionCompare);
      writer.Write((byte) myOptionExplicit);
      writer.Write((byte) myOptionInfer);
      writer.Write((byte) myOptionStrict);
    }

    public override void ReadBuildSettings(BinaryReader reader)
    {
      base.ReadBuildSettings(reader);
      // Assigns the fields directly instead of through the setters, so loading raises no change
      // notifications.
      myOptionCompare = (OptionCompare) reader.ReadByte();
      myOptionExplicit = (OptionExplicit) reader.ReadByte();
      myOptionInfer = (OptionInfer) reader.ReadByte();
      myOptionStrict = (OptionStrict) reader.ReadByte();
    }
  }
}
