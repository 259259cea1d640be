/*
 * Reads properties of a project reference without letting COM failures escape. Each accessor wraps
 * its call in try/catch and falls back to false, null or an empty string. Most failures are logged
 * silently, but EmbedInteropTypes, CopyLocal, Path and SourceProject swallow them without logging.
 * GetAssemblyName combines the private identity, version, public key token and culture readers
 * into one AssemblyNameInfo, and skips any part that failed.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using EnvDTE;
using VSLangProj;
using VSLangProj80;

namespace JetBrains.VsIntegration.ProjectModel
{
  internal static class ReferenceExtension
  {
    #region Reference.EmbedInteropTypes

    /// <summary>
    /// Reads EmbedInteropTypes by name through reflection instead of a typed interface. Any
    /// exception is swallowed.
    /// </summary>
    public static bool GetEmbedInteropTypes([NotNull] this Reference reference)
    {
      object value = null;
      try
      {
        var type = reference.GetType();
        value = type.InvokeMember("EmbedInteropTypes",
                                  BindingFlags.GetProperty | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy,
                                  null, reference, EmptyArray<object>.Instance);
      }
      catch (Exception)
      {
        // this is ok..
      }
      // A failed lookup leaves value null, and a non-bool result also fails the type test, so both
      // give false.
      return value is bool && (bool)value;
    }

    /// <summary>
    /// Returns null when the reference is not a Reference3 or when reading Aliases throws.
    /// Otherwise it returns the aliases string.
    /// </summary>
    public static string GetAliases([NotNull] this Reference reference)
    {
      string aliases = null;
      var reference3 = reference as Reference3;
      if (reference3 != null)
      {
        try
        {
          aliases = InternCommonAliases(reference3.Aliases);
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }
      return aliases;
    }

    /// <summary>
    /// Maps "global" and "" to literal instances so that common values share one string. Any other
    /// string passes through unchanged.
    /// </summary>
    private static string InternCommonAliases(string aliases)
    {
      if (aliases == "global")
        return "global";
      if (aliases == "")
        return string.Empty;
      return aliases;
    }

    #endregion

    #region Reference.CopyLocal

    /// <summary>
    /// Any exception from the COM property reads as false.
    /// </summary>
    public static bool GetCopyLocal([NotNull] this Reference reference)
    {
      try
      {
        return reference.CopyLocal;
      }
      catch (Exception)
      {
        return false;
      }
    }

    #endregion

    #region Reference.Path

    /// <summary>
    /// Returns string.Empty instead of throwing when the path cannot be read.
    /// </summary>
    public static string GetReferencePath([NotNull] this Reference reference)
    {
      try
      {
        return reference.Path;
      }
      catch
      {
        // there is no good info in the exceptions anyway
        return string.Empty;
      }
    }

    #endregion

    #region Reference.Identity, Reference.Name, Reference.Type

    [NotNull]
    public static AssemblyNameInfo GetAssemblyName(this Reference pReference)
    {
      AssemblyNameInfo anRef = new AssemblyNameInfo { Name = GetIdentity(pReference) };
      var version = GetVersion(pReference);
      if (version != null)
      {
        try
        {
          anRef.Version = new Version(version);
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
        }
      }
      string sPublicKeyToken = GetPublicKeyToken(pReference);
      if (!string.IsNullOrEmpty(sPublicKeyToken))
      {
        anRef.SetPublicKeyToken(sPublicKeyToken.GetPublicKeyToken());
      }
      string sCulture = GetCulture(pReference);
      if (sCulture != null)
        anRef.CultureInfo = sCulture;
      return anRef;
    }

    /// <summary>
    /// Uses Name for assembly references or when the identity looks like a rooted path. Otherwise
    /// it uses the identity with NUL characters trimmed. An identity that can't be read, or that
    /// Path.IsPathRooted rejects, counts as rooted, so Name is used.
    /// </summary>
    private static string GetIdentity(this Reference pReference)
    {
      string normalizedIdentity = null;
      bool bPathRooted = false;
      try
      {
        string sIdentity = pReference.Identity;
        normalizedIdentity = sIdentity.Trim('\0');
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }
      if (normalizedIdentity != null)
      {
        try
        {
          bPathRooted = Path.IsPathRooted(normalizedIdentity);
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
          bPathRooted = true;
        }
      }
      else
      {
        bPathRooted = true;
      }

      try
      {
        // If reading Type or Name throws, the result is null, and AssemblyNameInfo then gets a
        // null Name.
        if ((pReference.Type == prjReferenceType.prjReferenceTypeAssembly) || bPathRooted)
        {
          return pReference.Name;
        }
        return normalizedIdentity;
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    [CanBeNull]
    private static string GetVersion(this Reference pReference)
    {
      try
      {
        return pReference.Version;
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    [CanBeNull]
    private static string GetCulture(this Reference pReference)
    {
      try
      {
        return pReference.Culture;
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    [CanBeNull]
    private static string GetPublicKeyToken(this Reference pReference)
    {
      try
      {
        return pReference.PublicKeyToken;
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    #endregion

    #region Reference.SourceProject

    /// <summary>
    /// Null when the reference has no source project or the property throws.
    /// </summary>
    [CanBeNull]
    public static Project GetSourceProject([NotNull] this Reference reference)
    {
      try
      {
        return reference.SourceProject;
      }
      catch
      {
        // "The source project information isn't available for this reference". This is ok.
        return null;
      }
    }

    #endregion
  }
}
