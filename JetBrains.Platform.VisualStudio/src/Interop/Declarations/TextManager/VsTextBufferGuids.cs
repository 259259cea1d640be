/*
 * Collects GUID keys for text buffer user data. Moniker is read from the IVsUserData interface
 * type's own GUID. The rest are fixed literals grouped under the
 * VSConstants.VsTextBufferUserDataGuid region.
 */
using System;
using System.Text;

using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.TextManager
{
  public static class VsTextBufferGuids
  {
    public static readonly Guid Moniker = typeof (IVsUserData).GUID;
    
    #region VSConstants.VsTextBufferUserDataGuid
    
    /// <summary>
    /// Each literal is parsed once, when the type is initialized; a malformed string would make
    /// that initialization throw.
    /// </summary>
    public static readonly Guid DetectCharSet = new Guid("{36358D1F-BF7E-11D1-B03A-00C04FB68006}");
    public static readonly Guid DetectLangSID = new Guid("{17F375AC-C814-11D1-88AD-0000F87579D2}");
    public static readonly Guid Encoding = new Guid("{212729AC-D6BB-11D0-AE75-00C04FB68006}");
    public static readonly Guid EncodingPromptOnLoad = new Guid("{99EC03F0-C843-4C09-BE74-CDCA5158D36C}");
    public static readonly Guid EncodingVSTFF = new Guid("{16417F39-A6B7-4C90-89FA-770D2C60440B}");
    public static readonly Guid IsDiskFile = new Guid("{D9126592-1473-11D3-BEC6-0080C747D9A0}");
    #endregion
  }
}
