/*
 * Assembly-level declaration of one keyboard binding scope, read by VSKeyboardBindingScope;
 * AllowMultiple lets an assembly declare several.
 */
namespace JetBrains.VsIntegration.WindowManagement
{
  using System;

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class VSKeyboardBindingScopeAttribute : Attribute
  {
    public bool AllowNavKeyBinding { get; set; }
    public string KeyboardBindingScopeGuid { get; set; }
    public string PackageGuid { get; set; }
    public string ResourceID { get; set; }
  }
}
