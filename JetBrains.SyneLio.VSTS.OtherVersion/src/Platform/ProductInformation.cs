using System;
using System.Windows.Forms;

namespace JetBrains.Platform
{
  /// <summary>
  /// Assembly product constants.
  /// </summary>
  internal class ProductInformation
  {
    public const string Product = "Example Platform";
    public const string Copyright = "Copyright © 2007 Example Software Ltd. All rights reserved.";
    public const string Company = "Example Software Ltd.";
    public const string Configuration = "Visual Studio 2005";

    public const string Version = "3.0.0";
    public const string FileVersion = "3.0.0";
  }
}
