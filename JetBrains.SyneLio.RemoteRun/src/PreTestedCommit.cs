using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.Application.Components;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.RemoteRun.Settings;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.Util;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The pre-tested commit of the solution's pending changes: each enabled provider's changes are put aside
  /// (PrepareToDelayedCommit) and written into one patch, which goes to the build server as a personal build (a POST of
  /// the change list, one "&lt;change type&gt; &lt;uri&gt;" line a change, an empty line and the patch, to
  /// &lt;build server url&gt;/personalBuild; the answer is "passed" or "failed"). When the build passed and no provider
  /// reports a reason against it (EvaluateCommit), each provider commits its changes (ApplyAndCommit); when it failed,
  /// nothing is committed. Each provider then lets its cookie go (CleanUp).
  /// </summary>
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class PreTestedCommit
  {
    private readonly IEnumerable<IDelayedCommitProvider> myProviders;
    private readonly IPersistenceManager myPersistence;

    public PreTestedCommit([NotNull] IEnumerable<IDelayedCommitProvider> providers, [NotNull] IPersistenceManager persistence)
    {
      myProviders = providers;
      myPersistence = persistence;
    }

    /// <summary>
    /// Each provider step gets a progress of its own (the providers start and stop theirs), sharing the caller's text;
    /// the caller's progress, not yet started, is started here with no known total, as its sub-progresses advance it.
    /// True when the personal build passed and the changes were committed without errors. The comment and what
    /// saveParameters sets (as the commit dialog's pages do) go with each provider's changes; without a comment, the
    /// comment says how many changes there are.
    /// </summary>
    public bool Run([NotNull] IProgressIndicator progress, [NotNull] IErrorManager errorManager, [CanBeNull] string comment = null,
      [CanBeNull] Action<IParametersBag> saveParameters = null)
    {
      var cookies = new List<KeyValuePair<IDelayedCommitProvider, IDelayedCommitCookie>>();
      var allChanges = new List<VcsChange>();
      string patchFile = Path.GetTempFileName();
      progress.Start(0);
      try
      {
        using (var stream = File.Create(patchFile))
        using (var patch = new PatchBuilder(stream))
        {
          foreach (var provider in myProviders.Where(provider => provider.IsEnabled))
          {
            VcsChange[] changes = provider.GetPendingChanges(progress.CreateSubProgress(0)).ToArray();
            Logger.LogMessage("[RemoteRun] {0}: {1} pending change(s) in {2}", provider.PresentableName, changes.Length, provider.DefaultChangelist.Name);
            if (changes.Length == 0)
              continue;
            var parameters = new RemoteRunChangesParameters(changes, comment ?? string.Format("Pre-tested commit of {0} change(s)", changes.Length));
            if (saveParameters != null)
              saveParameters(parameters);
            ICommitEvaluator evaluator = provider.GetCommitEvaluator();
            if (evaluator != null)
            {
              EnableReason reason = evaluator.EvaluateCommitLazy(parameters);
              if (!reason.IsEnabled)
              {
                errorManager.ReportError("{0}: {1}", provider.PresentableName, reason.Reason);
                continue;
              }
            }
            cookies.Add(new KeyValuePair<IDelayedCommitProvider, IDelayedCommitCookie>(provider, provider.PrepareToDelayedCommit(parameters, progress.CreateSubProgress(0))));
            provider.BuildPatch(changes, patch, progress.CreateSubProgress(0));
            allChanges.AddRange(changes);
          }
        }
        if (cookies.Count == 0)
        {
          Logger.LogMessage("[RemoteRun] No changes to send");
          return false;
        }

        string result = SendPersonalBuild(allChanges, patchFile);
        Logger.LogMessage("[RemoteRun] The personal build of {0} change(s) {1}", allChanges.Count, result);
        if (result != "passed")
        {
          errorManager.ReportError("The personal build {0}; nothing was committed.", result);
          return false;
        }

        var context = new ParametersBag();
        foreach (var pair in cookies)
          pair.Key.EvaluateCommit(pair.Value, errorManager, context);
        if (errorManager.HasErrors)
          return false;
        foreach (var pair in cookies)
          pair.Key.ApplyAndCommit(pair.Value, progress.CreateSubProgress(0), errorManager, context);
        return !errorManager.HasErrors;
      }
      finally
      {
        foreach (var pair in cookies)
          pair.Key.CleanUp(pair.Value, progress.CreateSubProgress(0), errorManager);
        File.Delete(patchFile);
        progress.Stop();
      }
    }

    private string SendPersonalBuild(IEnumerable<VcsChange> changes, string patchFile)
    {
      var settings = myPersistence.LoadSingle(new RemoteRunSettings());
      var request = (HttpWebRequest) WebRequest.Create(settings.BuildServerUrl.TrimEnd('/') + "/personalBuild");
      request.Method = "POST";
      request.ContentType = "application/octet-stream";
      var changeList = new StringBuilder();
      foreach (VcsChange change in changes)
        changeList.Append(change.ChangeType).Append(' ').Append(change.Uri).Append('\n');
      changeList.Append('\n');
      using (var body = request.GetRequestStream())
      {
        byte[] header = Encoding.UTF8.GetBytes(changeList.ToString());
        body.Write(header, 0, header.Length);
        using (var patch = File.OpenRead(patchFile))
          patch.CopyTo(body);
      }
      using (var response = request.GetResponse())
      using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        return reader.ReadToEnd().Trim();
    }
  }
}
