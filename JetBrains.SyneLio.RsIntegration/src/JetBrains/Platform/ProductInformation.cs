// ReSharper disable CheckNamespace
namespace JetBrains.Platform
{
    /// <summary>
    /// Holds fixed product and version strings as constants; being const, they are copied into any
    /// assembly that references them at compile time.
    /// </summary>
    internal class ProductInformation
    {
        // product
        public const string Product = @"JetBrains Platform";

        // copyright
        public const string Copyright = @"Copyright © 2007 JetBrains s.r.o. All rights reserved.";

        // company
        public const string Company = @"JetBrains s.r.o.";

        // configuration
        public const string Configuration = @"Visual Studio 2005";

        // version
        public const string Version = "3.0.0";

        // file version
        public const string FileVersion = "3.0.0";
    }
}
