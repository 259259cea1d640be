// Stand-in for DevExpress XtraEditors.Registrator (the product is not to be had here): the process-wide list of
// editor kinds by name, with the types and painter each kind uses.
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors.Drawing;

namespace DevExpress.XtraEditors.Registrator
{
  public class EditorClassInfo
  {
    public EditorClassInfo(string name, Type editorType, Type propertiesType, Type viewInfoType, BaseEditPainter painter,
      bool designTimeVisible)
    {
      Name = name;
      ViewInfoType = viewInfoType;
      Painter = painter;
    }

    public string Name { get; private set; }
    public Type ViewInfoType { get; private set; }
    public BaseEditPainter Painter { get; private set; }
  }

  public class EditorClassInfoCollection
  {
    private readonly Dictionary<string, EditorClassInfo> myInfos = new Dictionary<string, EditorClassInfo>();

    /// <summary>Registers a kind; a later registration of the same name replaces the earlier one.</summary>
    public void Add(EditorClassInfo info)
    {
      lock (myInfos)
        myInfos[info.Name] = info;
    }

    public EditorClassInfo this[string name]
    {
      get
      {
        EditorClassInfo info;
        lock (myInfos)
          return name != null && myInfos.TryGetValue(name, out info) ? info : null;
      }
    }
  }

  public class EditorRegistrationInfo
  {
    private static readonly EditorRegistrationInfo ourDefault = new EditorRegistrationInfo();
    private readonly EditorClassInfoCollection myEditors = new EditorClassInfoCollection();

    public static EditorRegistrationInfo Default
    {
      get { return ourDefault; }
    }

    public EditorClassInfoCollection Editors
    {
      get { return myEditors; }
    }
  }
}
