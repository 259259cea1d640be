using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace JetBrains.VsIntegration.resources
{
  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), DebuggerNonUserCode]
  internal class SR
  {
    private static ResourceManager resourceMan;

    private static CultureInfo resourceCulture;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals(resourceMan, null))
        {
          ResourceManager manager = new ResourceManager("JetBrains.VsIntegration.resources.SR", typeof(SR).Assembly);
          resourceMan = manager;
        }
        return resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get
      {
        return resourceCulture;
      }
      set
      {
        resourceCulture = value;
      }
    }

    internal static string ConnectionPointCookie_AdviseFail
    {
      get
      {
        return ResourceManager.GetString("ConnectionPointCookie_AdviseFail", resourceCulture);
      }
    }

    internal static string ConnnectionPointCookie_CantFindNoReason
    {
      get
      {
        return ResourceManager.GetString("ConnnectionPointCookie_CantFindNoReason", resourceCulture);
      }
    }

    internal static string ConnnectionPointCookie_CantFindWithReason
    {
      get
      {
        return ResourceManager.GetString("ConnnectionPointCookie_CantFindWithReason", resourceCulture);
      }
    }

    internal static string Editor_FileOpenFail_Generic
    {
      get
      {
        return ResourceManager.GetString("Editor_FileOpenFail_Generic", resourceCulture);
      }
    }

    internal static string Editor_FileOpenFail_NoProject
    {
      get
      {
        return ResourceManager.GetString("Editor_FileOpenFail_NoProject", resourceCulture);
      }
    }

    internal static string Editor_OpenForEditing
    {
      get
      {
        return ResourceManager.GetString("Editor_OpenForEditing", resourceCulture);
      }
    }

    internal SR()
    {
    }
  }
}
