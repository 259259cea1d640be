namespace JetBrains.Platform
{
  internal class ProductInformation
  {
    /// <summary>
    /// Constant product metadata; these values are compiled into callers, so changing them needs a
    /// rebuild of every assembly that uses them.
    /// </summary>
    public const string Product = "JetBrains Platform";
    public const string Copyright = "Copyright © 2007 JetBrains s.r.o. All rights reserved.";
    public const string Company = "JetBrains s.r.o.";
    public const string Configuration = "Visual Studio 2005";
    public const string Version = "3.0.0";
    public const string FileVersion = "3.0.0";
  }
}
