namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// Values are explicit, 0 to 3, and not flags, so a view has exactly one kind. Wpf is 0, the
  /// value of an unset field and the RegisterManually default.
  /// </summary>
  public enum ViewKind : int
  {
    /// <summary>
    /// Wpf view is used in application ui. If XAML has markup extensions or special XAML constructions
    /// then you must use only Wpf view and the corresponding model.
    /// </summary>
    Wpf = 0,

    /// <summary>
    /// WindowlessControl equivalent of any view is used for custom rendering for example in table-like lists. WindowlessControl helps to use text rendering via Gdi subsystem
    /// </summary>
    WindowlessControl = 1,
    
    /// <summary>
    /// WinForms control is used usually for UI reusage e.g. "Options page", "Error stripe", "Tabbed panel"
    /// </summary>
    WinForms = 2,

    /// <summary>
    /// Designed for view that can be attended/unattended in the solution events flow.
    /// </summary>
    Unattended = 3
  }
}
