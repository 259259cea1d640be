/*
 * Assembly attribute holding a file pattern. The binder passes the pattern to Directory.GetFiles
 * to find more component assemblies to load and bind.
 */
using System;

namespace JetBrains.Container
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class DependentAssemblyWithComponentsAttribute : Attribute
  {
    private readonly string myNameWoildcard;

    public DependentAssemblyWithComponentsAttribute(string nameWoildcard)
    {
      myNameWoildcard = nameWoildcard;
    }

    public string NameWoildcard
    {
      get { return myNameWoildcard; }
    }
  }
}
