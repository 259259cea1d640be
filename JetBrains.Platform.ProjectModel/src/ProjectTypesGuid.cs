/*
 * Holds Guid values that name kinds of projects, language services and solution entries, for
 * comparison against the type Guids found in solutions and projects. Each value is parsed once
 * when the class is first used. Every field is static readonly except
 * RegularProjectAsWebsiteForTests.
 */
using System;

namespace JetBrains.ProjectModel
{
  public static class ProjectTypesGuid
  {
    /// <summary>
    /// Guid parsing accepts upper- and lower-case hex digits alike, so the mixed casing across
    /// these literals does not affect equality.
    /// </summary>
    public static readonly Guid Vs2005WebSite            = new Guid("{E24C65DC-7377-472b-9ABA-BC803B73C61A}");
    public static readonly Guid VsPerformanceAnalyzerProject = new Guid("{F858EAAA-2832-4197-BEF8-F52BC8470D8F}");
    public static readonly Guid InstallShieldProject     = new Guid("{CDC7591A-E77D-4C96-ABD4-C8403CC3F22B}");
    public static readonly Guid InstallShieldProjectLight = new Guid("{DC050A0B-BFD2-423A-8B3A-480DD85AFE46}");    
    public static readonly Guid SilverlightProject       = new Guid("{A1591282-1198-4647-A2B1-27E5FF5F6F3B}");    
    public static readonly Guid WorkflowProject          = new Guid("{32f31d43-81cc-4c15-9de6-3fc5453562b6}");    
    public static readonly Guid DBProject                = new Guid("{c8d11400-126e-41cd-887f-60bd40844f9e}");
    public static readonly Guid WindowsPhone             = new Guid("{C089C8C0-30E0-4E22-80C0-CE093F111A43}");
    public static readonly Guid VBLangService            = new Guid("{E34ACDC0-BAAE-11D0-88BF-00A0C9110049}");
    public static readonly Guid CSharpLangService        = new Guid("{694DD9B6-B865-4C5B-AD85-86356E9C88DC}");
    public static readonly Guid SolutionItemsProject     = new Guid("{D1DCDB85-C5E8-11d2-BFCA-00C04F990235}");
    public static readonly Guid SolutionFolder           = new Guid("{2150E333-8FDC-42A3-9474-1A3956D46DE8}");
    public static readonly Guid VBSmartDevice            = new Guid("{68B1623D-7FB9-47D8-8664-7ECEA3297D4F}");
    public static readonly Guid FSharp                   = new Guid("{05988fb9-70de-47f4-8c13-d0675bc11509}");
    public static readonly Guid UnloadedProject          = new Guid("{76E22BD3-C2EC-47F1-802B-53197756DAE8}");
    /// <summary>
    /// Microsoft.CSharp.ProjectTypes.WindowsCSharp
    /// </summary>
    public static readonly Guid WindowsCSharp            = new Guid("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}");
    public static readonly Guid MetroStyleAppGuid        = new Guid("{bc8a1ffa-bee3-4634-8014-f334798102b3}");
    /// <summary>
    /// Unlike the others this field is not readonly, so any code can reassign it, and readers see
    /// whatever value it holds at that moment.
    /// </summary>
    public static Guid RegularProjectAsWebsiteForTests = new Guid("{1172E416-EC37-4F88-AAB8-76C205C9E181}");
  }
}
