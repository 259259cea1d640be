/*
 * Describes the local machine and product in a form XmlSerializer can write under a LocalInfo
 * root: session id, license, operating system, product, runtime, display DPI and colors. Nested
 * classes group the fields, and their XmlAttribute and XmlElement markings fix the XML shape. A
 * second set of UpdatesLocalInfoManager attributes marks some fields as single query-string
 * parameters and some members as containers to descend into. Most nested classes have
 * parameterless constructors, as XmlSerializer needs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.Application.License;

namespace JetBrains.UI.Updates
{
  [XmlType]
  [XmlRoot(RootElementName)]
  [Serializable]
  [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
  public class UpdateLocalEnvironmentInfo
  {
    public const string RootElementName = "LocalInfo";
    /// <summary>
    /// Stays Guid.Empty until assigned.
    /// </summary>
    [XmlElement, UpdatesLocalInfoManager.QueryStringParam]
    public Guid SessionId;
    /// <summary>
    /// Each group is created at construction, so none starts out null, matching the NotNull
    /// markings.
    /// </summary>
    [NotNull, XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
    public LicenseSubInfo License = new LicenseSubInfo();
    [NotNull, XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
    public OsSubInfo Os = new OsSubInfo();
    [NotNull, XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
    public ProductSubInfo Product = new ProductSubInfo();
    [NotNull, XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
    public RuntimeSubInfo Runtime = new RuntimeSubInfo();
    [NotNull, XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
    public DisplayInfo Display = new DisplayInfo();
    [NotNull, XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
    public ColorsInfo Colors = new ColorsInfo();

    public class DateTimeSubInfo
    {
      [XmlAttribute]
      public string Date;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string DateTime;
      [XmlAttribute]
      public int Day;
      [XmlAttribute]
      public int Days2000;
      [XmlAttribute]
      public int Hour;
      [XmlAttribute]
      public int Miniute;
      [XmlAttribute]
      public int Month;
      [XmlAttribute]
      public int Second;
      [XmlAttribute]
      public string Time;
      [XmlAttribute]
      public int Year;

      /// <summary>
      /// Stores the same moment in several forms: sortable "s" text, separate date and time
      /// strings, single components, and whole days since the start of 2000.
      /// </summary>
      public DateTimeSubInfo(DateTime value)
      {
        DateTime = value.ToString("s");
        Date = value.ToString("yyyy-MM-dd");
        Time = value.ToString("hh:mm:ss");
        Year = value.Year;
        Month = value.Month;
        Day = value.Day;
        Hour = value.Hour;
        Miniute = value.Minute;
        Second = value.Second;
        // TotalDays is truncated toward zero, so 36 hours after that start gives 1. Moments before
        // it give negative counts.
        Days2000 = (int) (value - new DateTime(2000, 1, 1)).TotalDays;
      }

      /// <summary>
      /// Leaves every field null or zero. It exists for deserialization.
      /// </summary>
      public DateTimeSubInfo()
      {
      }
    }

    /// <summary>
    /// Only Edition, LicenseType and Mode carry the query-string marking; the remaining license
    /// fields appear only in the XML.
    /// </summary>
    public class LicenseSubInfo
    {
      [XmlAttribute]
      public string CompanyName;
      [XmlAttribute]
      public int CustomerId;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string Edition;
      [XmlAttribute]
      public int EditionCode;
      [XmlElement]
      public DateTimeSubInfo ExpiresOn;
      [XmlElement]
      public DateTimeSubInfo GeneratedOn;
      [XmlAttribute]
      public bool IsEndless;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public LicenseType LicenseType;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public LicenseMode Mode;
      [XmlAttribute]
      public string UserName;
      [XmlElement]
      public VersionSubInfo ProductVersion = new VersionSubInfo();
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    [Serializable]
    public class OsSubInfo
    {
      [XmlAttribute]
      public string FullName;
      [XmlAttribute]
      public string Platform;
      [XmlAttribute]
      public string ServicePack;
      /// <summary>
      /// Not initialized here, so it stays null until assigned, unlike the product version inside
      /// LicenseSubInfo.
      /// </summary>
      [XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
      public VersionSubInfo Version;
      [XmlElement, UpdatesLocalInfoManager.QueryStringParam]
      public string ProcessorArchitecture;
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    [Serializable]
    public class ProductSubInfo
    {
      [XmlElement]
      public DateTimeSubInfo BuiltOn;
      [XmlAttribute]
      public string CompanyName;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string Edition;
      [XmlAttribute]
      public string FullName;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string Name;
      [XmlElement, UpdatesLocalInfoManager.QueryStringContainer]
      public VersionSubInfo Version;
      /// <summary>
      /// Plugins is a single string attribute, so any list of plugins must be packed into one
      /// value.
      /// </summary>
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string Plugins;
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    [Serializable]
    public class RuntimeSubInfo
    {
      [XmlAttribute]
      public string AllAssembliesResourceName;
      /// <summary>
      /// Gets the type name of the application type descriptor.
      /// </summary>
      [XmlAttribute]
      public string ApplicationDescriptorTypeFullName;
      /// <summary>
      /// Gets the configuration under which the current assembly and the app were built.
      /// </summary>
      [XmlAttribute]
      public string AssemblyConfiguration;
      /// <summary>
      /// Gets the directory the applicaton is run from.
      /// </summary>
      [XmlAttribute]
      public string InstallDir;
      /// <summary>
      /// <c>true</c> when internal mode is turned on.
      /// </summary>
      [XmlAttribute]
      public bool IsInInternalMode;
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    [Serializable]
    public class VersionSubInfo
    {
      [XmlAttribute()]
      public int Build;
      [XmlAttribute()]
      public string Dot2;
      [XmlAttribute()]
      public string Dot3;
      [XmlAttribute(), UpdatesLocalInfoManager.QueryStringParam]
      public string Dot4;
      [XmlAttribute()]
      public int Major;
      [XmlAttribute()]
      public int Minor;
      [XmlAttribute()]
      public int Revision;

      public VersionSubInfo(Version version)
      {
        Major = Math.Max(version.Major, 0);
        Minor = Math.Max(version.Minor, 0);
        Build = Math.Max(version.Build, 0);
        Revision = Math.Max(version.Revision, 0);
        Dot4 = string.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
        Dot3 = string.Format("{0}.{1}.{2}", Major, Minor, Build);
        Dot2 = string.Format("{0}.{1}", Major, Minor);
      }

      public VersionSubInfo()
        : this(new Version(1, 0, 0, 0))
      {
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    [Serializable]
    public class DisplayInfo
    {
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public float DpiX;

      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public float DpiY;
      /// <summary>
      /// Zero DPI in both axes is the value left when nothing was measured.
      /// </summary>
      public DisplayInfo() : this(0, 0) {}

      public DisplayInfo(float dpiX, float dpiY)
      {
        DpiX = dpiX;
        DpiY = dpiY;
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    [Serializable]
    public class ColorsInfo
    {
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string WindowColor;
      [XmlAttribute, UpdatesLocalInfoManager.QueryStringParam]
      public string TextColor;

      /// <summary>
      /// Empty strings rather than null, so both attributes still appear with empty values.
      /// </summary>
      public ColorsInfo() : this(string.Empty, string.Empty) { }
      public ColorsInfo(string windowColor, string textColor)
      {
        WindowColor = windowColor;
        TextColor = textColor;
      }
    }
  }
}
