// Stand-in for DevExpress XtraEditors repository items (the product is not to be had here): the settings of an
// in-place editor kind, which make the view info of a cell through the editor registration.
using System;
using System.ComponentModel;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.ViewInfo;

namespace DevExpress.XtraEditors.Repository
{
  public class RepositoryItem : Component, ISupportInitialize
  {
    private int myLockUpdate;
    private bool myAutoHeight = true;

    public string Name { get; set; }

    public virtual string EditorTypeName
    {
      get { return string.Empty; }
    }

    public virtual bool AutoHeight
    {
      get { return myAutoHeight; }
      set { myAutoHeight = value; }
    }

    /// <summary>
    /// Only Name and AutoHeight are copied in this stub, unlike DevExpress, whose Assign also
    /// copies the item's other settings.
    /// </summary>
    public virtual void Assign(RepositoryItem item)
    {
      if (item == null)
        return;
      Name = item.Name;
      myAutoHeight = item.myAutoHeight;
    }

    public void BeginUpdate()
    {
      myLockUpdate++;
    }

    /// <summary>
    /// Only the lock count drops here: in this stub, ending the last update tells no editor that
    /// the item's settings changed, unlike DevExpress, which notifies them then.
    /// </summary>
    public void EndUpdate()
    {
      if (myLockUpdate > 0)
        myLockUpdate--;
    }

    public void BeginInit()
    {
      BeginUpdate();
    }

    public void EndInit()
    {
      EndUpdate();
    }

    /// <summary>Makes a view info of the registered view info type of this editor kind.</summary>
    public virtual BaseEditViewInfo CreateViewInfo()
    {
      EditorClassInfo info = EditorRegistrationInfo.Default.Editors[EditorTypeName];
      if (info == null || info.ViewInfoType == null)
        return new BaseEditViewInfo(this);
      return (BaseEditViewInfo)Activator.CreateInstance(info.ViewInfoType, this);
    }
  }

  public class RepositoryItemCheckEdit : RepositoryItem
  {
    static RepositoryItemCheckEdit()
    {
      EditorRegistrationInfo.Default.Editors.Add(new EditorClassInfo("CheckEdit", typeof(BaseEdit), typeof(RepositoryItemCheckEdit),
                                                                     typeof(BaseEditViewInfo), new Drawing.CheckEditPainter(), true));
    }

    public override string EditorTypeName
    {
      get { return "CheckEdit"; }
    }

    public event EventHandler CheckedChanged;

    /// <summary>Raised by the tree when the user toggles a check cell.</summary>
    internal void RaiseCheckedChanged(object sender)
    {
      if (CheckedChanged != null)
        CheckedChanged(sender, EventArgs.Empty);
    }
  }

  public class RepositoryItemTextEdit : RepositoryItem
  {
    private readonly LookAndFeel.UserLookAndFeel myLookAndFeel = new LookAndFeel.UserLookAndFeel(null);
    private readonly Utils.AppearanceObject myAppearance = new Utils.AppearanceObject();

    public LookAndFeel.UserLookAndFeel LookAndFeel
    {
      get { return myLookAndFeel; }
    }

    public Utils.AppearanceObject Appearance
    {
      get { return myAppearance; }
    }
  }

  public class RepositoryItemComboBox : RepositoryItemTextEdit
  {
    private readonly System.Collections.Generic.List<object> myItems = new System.Collections.Generic.List<object>();

    public Controls.TextEditStyles TextEditStyle { get; set; }

    /// <summary>The values offered in the drop-down.</summary>
    public System.Collections.Generic.List<object> Items
    {
      get { return myItems; }
    }
  }

  public class RepositoryItemCollection : System.Collections.CollectionBase
  {
    public RepositoryItem this[int index]
    {
      get { return (RepositoryItem)List[index]; }
    }

    public void Add(RepositoryItem item)
    {
      List.Add(item);
    }

    public void AddRange(RepositoryItem[] items)
    {
      foreach (var item in items)
        Add(item);
    }
  }
}
