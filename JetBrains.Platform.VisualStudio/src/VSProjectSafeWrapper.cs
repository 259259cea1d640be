/*
 * Reads a project's references, logging any exception silently and returning null instead of
 * throwing.
 */
using System;
using JetBrains.Util;
using VSLangProj;
using EnvDTE;

public static class VSProjectSafeWrapper
{
  public static VSLangProj.References GetReferences(VSLangProj.VSProject @this)
  {
    try
    {
      return @this.References;
    }
    catch (System.Exception ex)
    {
      Logger.LogExceptionSilently(ex);
      return null;
    }
  }
}
