/*
 * Assembly attribute holding a plugin title, which PluginPresentation reads and PluginManager uses
 * as the plugin's identity and saved-state key.
 */
using System;

namespace JetBrains.Application.PluginSupport
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public class PluginTitleAttribute : Attribute
  {
    private readonly string myText;

    public PluginTitleAttribute(string text)
    {
      myText = text;
    }

    public string Text
    {
      get { return myText; }
    }
  }
}
