/*
 * Marker attributes for action methods: an optional action name, a flag for caret-moving methods,
 * a flag for methods that edit text, and any number of key shortcuts. ActionSystemAdapter and
 * StandaloneTextControlWin32Adapter read them by reflection to build actions, handlers and key
 * bindings.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.TextControl.Actions
{
  [AttributeUsage(AttributeTargets.Method)]
  [MeansImplicitUse]
  public class ActionAttribute : Attribute
  {
    private readonly string myName;

    /// <summary>
    /// With no name, the adapters build the id as "TextControl." plus the method name.
    /// </summary>
    public ActionAttribute()
    {
      myName = null;
    }

    public ActionAttribute(string name)
    {
      myName = name;
    }

    public string Name
    {
      get { return myName; }
    }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class CaretAttribute : Attribute
  {
    public CaretAttribute()
    {
    }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class EditingAttribute : Attribute
  {
    public EditingAttribute()
    {
    }
  }

  /// <summary>
  /// AllowMultiple lets one method be bound to several keys.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class ShortcutAttribute : Attribute
  {
    private readonly System.Windows.Forms.Keys myKey;

    public ShortcutAttribute(System.Windows.Forms.Keys key)
    {
      myKey = key;
    }

    public System.Windows.Forms.Keys Key
    {
      get { return myKey; }
    }
  }
}
