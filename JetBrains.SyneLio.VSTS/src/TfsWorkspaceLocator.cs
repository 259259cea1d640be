/*
 * Finds the Team Foundation Server workspace bound to the open solution. It asks the Visual Studio
 * integration helper for the version-control extension object and reads that object's
 * SolutionWorkspace property through reflection. The lookup runs through the main-thread
 * dispatcher via DoInMainThread, which blocks the caller until the lookup finishes and rethrows
 * any failure on the calling thread. Each failed lookup step is logged and yields null rather than
 * an exception.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Network.Utils;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.Threading;
using JetBrains.Util;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace JetBrains.SyneLio.VSTS
{
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class TfsWorkspaceLocator
  {
    /// <summary>
    /// Cached after the first successful lookup; while it stays null, each call asks the
    /// integration helper again.
    /// </summary>
    [CanBeNull]
    private object myVersionControlExt;

    [NotNull]
    private readonly VsIntegrationHelper myVSIntegration;

    [NotNull]
    private readonly IThreading myThreading;

    private const string VERSION_CONTROL_EXT_CLASS_NAME = "Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt";
    private const string SOLUTION_WORKSPACE_PROPERTY_NAME = "SolutionWorkspace";

    public TfsWorkspaceLocator([NotNull] VsIntegrationHelper vsIntegration, [NotNull] IThreading threading)
    {
      myVSIntegration = vsIntegration;
      myThreading = threading;
    }

    [CanBeNull]
    public virtual Workspace GetWorkspace()
    {
      return DoInMainThread(() =>
      {
        if (myVersionControlExt == null)
        {
          myVersionControlExt = myVSIntegration.GetObject(VERSION_CONTROL_EXT_CLASS_NAME);
          if (myVersionControlExt == null)
          {
            Logger.LogMessage("[TFS] Version control service object NOT found.");
            return null;
          }

          Logger.LogMessage("[TFS] Version control service object found.");
        }

        var versionControlType = myVersionControlExt.GetType();
        Logger.LogMessage("[TFS, Workspace] Located version control type - {0}", versionControlType.FullName);
        Logger.LogMessage("[TFS, Workspace] Located version control type assembly - {0}", versionControlType.AssemblyQualifiedName);

        // Looked up by name through reflection, so only the object's runtime type has to expose
        // the property.
        var solutionWorkspaceProperty = versionControlType.GetProperty(SOLUTION_WORKSPACE_PROPERTY_NAME);
        if (solutionWorkspaceProperty == null)
        {
          Logger.LogMessage("[TFS, Workspace] {0} property was NOT found ", SOLUTION_WORKSPACE_PROPERTY_NAME);
          return null;
        }

        var solutionWorkspace = solutionWorkspaceProperty.GetValue(myVersionControlExt, new object[0]);
        if (solutionWorkspace == null)
        {
          Logger.LogMessage("[TFS, Workspace] Couldn't locate workspace for currently opened solution.");
          return null;
        }

        // Fails when the returned object's type is not the Workspace type this assembly
        // references, for example a same-named type from another assembly. Both assembly-qualified
        // names are logged so the two can be told apart.
        if (!(solutionWorkspace is Workspace))
        {
          var solutionWorkspaceType = solutionWorkspace.GetType();
          var expectedType = typeof (Workspace);

          Logger.LogMessage("[TFS, Workspace] Located workspace type is incorrect!");
          Logger.LogMessage("[TFS, Workspace] Located workspace type - {0}", solutionWorkspaceType.FullName);
          Logger.LogMessage("[TFS, Workspace] Located workspace type assembly - {0}", solutionWorkspaceType.AssemblyQualifiedName);
          Logger.LogMessage("[TFS, Workspace] Expected workspace type - {0}", expectedType.FullName);
          Logger.LogMessage("[TFS, Workspace] Expected workspace type assembly - {0}", expectedType.AssemblyQualifiedName);
          return null;
        }

        return (Workspace) solutionWorkspace;
      });
    }

    /// <summary>
    /// Hands the action to the dispatcher and waits on a manual-reset event that the action's
    /// finally block sets, so the wait ends whether the action returns or throws. The result and
    /// any caught exception come back through captured locals.
    /// </summary>
    private T DoInMainThread<T>(TDelegate<T> action)
    {
      Exception exception = null;
      var result = default(T);
      var started = false;
      var finished = false;

      var evt = new System.Threading.ManualResetEvent(false);

      myThreading.Dispatcher.BeginOrInvoke("TfsWorkspaceLocator::DoInMainThread", () =>
      {
        started = true;

        try
        {
          result = action();
        }
        catch (TeamFoundationServerUnauthorizedException ex)
        {
          // This exception is captured so it reaches the caller through the rethrow below.
          exception = new VcsUserFriendlyException(ex.Message, ex);
        }
        catch (Exception e)
        {
          exception = e;
        }
        finally
        {
          finished = true;
          evt.Set();
        }
      });

      // Blocks the calling thread until the dispatched action has completed.
      evt.WaitOne();

      if (exception != null)
      {
        Logger.LogExceptionSilently(exception);

        // An exception that is a VcsException stays a VcsException when rethrown; any other
        // exception becomes a plain Exception. In both cases it is logged first and kept as the
        // inner exception.
        if (exception is VcsException)
          throw new VcsException("Rethrown from the UI thread. " + exception.Message, exception);
        throw new Exception("Rethrown from the UI thread. " + exception.Message, exception);
      }

      return result;
    }
  }
}
