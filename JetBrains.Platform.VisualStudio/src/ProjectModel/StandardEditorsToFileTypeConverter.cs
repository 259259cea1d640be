/*
 * Maps a Visual Studio editor GUID, optionally with a file extension, to the project file type of
 * the files that editor opens. A fixed table gives each known editor GUID one file type, with
 * several GUIDs sharing a type; GUIDs not listed yield UnknownProjectFileType. A second table
 * overrides the result for particular extensions under particular editor GUIDs. Both tables are
 * built once when the shell component is created and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  [ShellComponent]
  public class StandardEditorsToFileTypeConverter : IVsEditorGuidToFileTypeConverter
  {
    /// <summary>
    /// Each GUID may appear only once: the collection initializer calls Add, which throws on a
    /// duplicate key and would fail the component's construction.
    /// </summary>
    private readonly Dictionary<Guid, ProjectFileType> myEditorsMap = new Dictionary<Guid, ProjectFileType>
      {
        {new Guid("{08467b34-b90f-4d91-bdca-eb8c8cf3033a}"), CSharpProjectFileType.Instance},
        {new Guid("{A6C744A8-0E4A-4FC6-886A-064283054674}"), CSharpProjectFileType.Instance},
        {new Guid("{2C015C70-C72C-11D0-88C3-00A0C9110049}"), VBProjectFileType.Instance},
        {new Guid("{6C33E1AA-1401-4536-AB67-0E21E6E569DA}"), VBProjectFileType.Instance},
        {new Guid("{32CC8DFA-2D70-49b2-94CD-22D57349B778}"), XmlProjectFileType.Instance},
        {new Guid("{6D2695F9-5365-4A78-89ED-F205C045BFE6}"), XmlProjectFileType.Instance},
        {new Guid("{412B8852-4F21-413B-9B47-0C9751D3EBFB}"), XmlProjectFileType.Instance},
        {new Guid("{FA3CD31E-987B-443A-9B81-186104E8DAC1}"), XmlProjectFileType.Instance},
        {new Guid("{b465b5ad-8799-4507-b90a-ee29acf36af9}"), XmlProjectFileType.Instance},
        {new Guid("{c14bd170-3ebb-dace-8c07-dd9dbf72940e}"), XmlProjectFileType.Instance},
        {new Guid("{c99aea30-8e36-4515-b76f-496f5a48a6aa}"), XmlProjectFileType.Instance},
        {new Guid("{07AC752B-D2B0-4dcd-AD9C-237BF561A30A}"), XsdProjectFileType.Instance},
        {new Guid("{dee6cef9-3bca-449a-82a6-fc757d6956fb}"), XsdProjectFileType.Instance},
        {new Guid("{39398A2C-C7EC-417c-850D-06C3CAEBF76A}"), AspProjectFileType.Instance},
        {new Guid("{25B02EE5-DB4E-48bd-A9BB-4FD280EB058B}"), AspProjectFileType.Instance},
        {new Guid("{F390D63C-F7D8-4E74-AA04-57C1ECF53D4D}"), AspProjectFileType.Instance},
        {new Guid("{4D30FDB3-AB3E-4810-B6F2-64627BCCA384}"), AspProjectFileType.Instance},
        {new Guid("{57312C73-6202-49E9-B1E1-40EA1A6DC1F6}"), AspProjectFileType.Instance},
        {new Guid("{D704C95A-F138-4c97-8B90-AE8287758DD1}"), AspProjectFileType.Instance},
        {new Guid("{9D5CE001-788A-4856-A350-4EB6AC570047}"), AspProjectFileType.Instance},
        {new Guid("{B30AFBFF-D992-43b7-B62D-2642580A2883}"), AspProjectFileType.Instance},
        {new Guid("{5FA86C67-6204-4eed-81DE-E9A98BD4E207}"), AsxxProjectFileType.Instance},
        {new Guid("{DAB1E6DB-4119-49a3-ACE3-0FE8F3E0669F}"), AsxxProjectFileType.Instance},
        {new Guid("{80323CE9-9455-4f20-8F50-DC4916F5BF9E}"), AsxxProjectFileType.Instance},
        {new Guid("{FB9167C9-D3B8-4EDA-8083-9AF6B6F6DA62}"), AsxxProjectFileType.Instance},
        {new Guid("{8281C572-2171-45AA-A642-7D8BC1662F1C}"), HtmlProjectFileType.Instance},
        {new Guid("{C76D83F8-A489-11D0-8195-00A0C91BBEE3}"), HtmlProjectFileType.Instance},
        {new Guid("{A764E89A-518D-11d2-9A89-00C04F79EFC3}"), CssProjectFileType.Instance},
        {new Guid("{C2AAB90C-EEF4-4ba3-AC36-8AB8F3D89BA1}"), CssProjectFileType.Instance},
        {new Guid("{29947C11-E110-4596-85B8-42A21EF46F6B}"), JavaScriptProjectFileType.Instance},
        {new Guid("{A52A054C-5228-4819-B568-E5B8040801B5}"), JavaScriptProjectFileType.Instance},
        {new Guid("{AB74981D-EB87-4694-B260-42DC4594B42A}"), XamlProjectFileType.Instance},
        {new Guid("{e9b8485c-1217-4277-9ed6-c825a5ac1968}"), XamlProjectFileType.Instance},
        {new Guid("{d4d9fcbc-b26a-4c41-ab9f-11fd2466829a}"), XamlProjectFileType.Instance},
        {new Guid("{ff4d6aca-9352-4a5f-821e-f4d6ebdcab11}"), ResxProjectFileType.Instance},
      };

    /// <summary>
    /// Per-editor overrides keyed by extension, compared case-insensitively; both GUIDs here also
    /// map to HtmlProjectFileType above, and for them .asa and .asp files become
    /// UnknownProjectFileType instead.
    /// </summary>
    private readonly Dictionary<Guid, IDictionary<string, ProjectFileType>> myEditorExtensionsMap = new Dictionary<Guid, IDictionary<string, ProjectFileType>>
                            {
                                {new Guid("{8281C572-2171-45AA-A642-7D8BC1662F1C}"), new Dictionary<string, ProjectFileType>(StringComparer.OrdinalIgnoreCase) {{".asa", UnknownProjectFileType.Instance}, {".asp", UnknownProjectFileType.Instance}}},
                                {new Guid("{C76D83F8-A489-11D0-8195-00A0C91BBEE3}"), new Dictionary<string, ProjectFileType>(StringComparer.OrdinalIgnoreCase) {{".asa", UnknownProjectFileType.Instance}, {".asp", UnknownProjectFileType.Instance}}},
                            };

    #region IVsEditorGuidToFileTypeConverter Members

    /// <summary>
    /// Extension is matched against the override keys as given, so it must include the leading dot.
    /// For example, one of the two overridden GUIDs with ".ASP" first gives HtmlProjectFileType,
    /// then the override map matches .asp ignoring case and returns UnknownProjectFileType; with
    /// ".htm" the lookup misses and HtmlProjectFileType stays.
    /// </summary>
    public ProjectFileType GetFileType(Guid editorGuid, string extension = null)
    {
      // Unlisted GUIDs fall back to UnknownProjectFileType, which is also the base result an
      // override miss returns.
      var fileType = myEditorsMap.TryGetValue(editorGuid, UnknownProjectFileType.Instance);
      // Without an extension no override is considered.
      if (string.IsNullOrEmpty(extension)) return fileType;

      IDictionary<string, ProjectFileType> extensionMap;
      // GUIDs without an override table, or extensions not in it, keep the type found above.
      return myEditorExtensionsMap.TryGetValue(editorGuid, out extensionMap) ? extensionMap.TryGetValue(extension, fileType) : fileType;
    }

    #endregion
  }
}
