/*
 * Reads two build parameters once, at construction: one decides whether recently failed tests run
 * first, and the other names a file listing those tests. Both results are exposed read-only
 * through Mode and TestNames.
 */
using System;
using System.Collections;
using System.IO;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  [ComponentImplementation]
  public class TestOrderingInfoImpl : TestOrderingInfo
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly RiskGroupMode myMode;
    private readonly string[] myTestNames = new string[0];

    public TestOrderingInfoImpl(IAgentParameters util)
    {
      String groupTestsMode = util.GetBuildParameter(RUN_RISK_GROUP_TESTS_FIRST_PARAM);

      // Any value containing the recently-failed token turns the mode on; a missing value or any
      // other value turns it off.
      myMode = groupTestsMode == null || !StringUtil.Contains(groupTestsMode, RECENTLY_FAILED_VALUE)
               ? RiskGroupMode.DISABLED
               : RiskGroupMode.RECENTLY_FAILED;
      LOG.Info("Recently failed tests mode: " + myMode);
      String riskTestFileParam = util.GetBuildParameter(RECENTLY_FAILED_TESTS_FILE_PARAM);
      // If the parameter or the file is missing, TestNames stays the empty array it was
      // initialised with.
      if (riskTestFileParam != null && File.Exists(riskTestFileParam))
      {
        LOG.DebugFormat("Parsing {0} for testNames", riskTestFileParam);
        try
        {
          string line;
          var list = new ArrayList();
          using (TextReader reader = File.OpenText(riskTestFileParam))
          {
            while ((line = reader.ReadLine()) != null)
            {
              line = line.Trim();
              // Lines are trimmed and blank ones dropped, so lines " A.B ", "" and "C" yield
              // ["A.B", "C"].
              if (line.Length == 0) continue;
              list.Add(line);
            }
          }
          myTestNames = (string[])list.ToArray(typeof(string));
        }
        catch (Exception e)
        {
          // A read error is logged and the list stays empty; names read before the error are lost,
          // because the array is assigned only after the whole file has been read.
          LOG.Warn("Failed to load testnames from " + riskTestFileParam, e);
        }
      }
      if (LOG.IsInfoEnabled)
      {
        LOG.InfoFormat("RiskTestGroup mode is {0}, environment value is '{1}'", myMode, groupTestsMode);
        LOG.InfoFormat("TestOrderNames are [{0}]", String.Join(", ", myTestNames));
      }
    }

    public override RiskGroupMode Mode
    {
      get { return myMode; }
    }

    public override string[] TestNames
    {
      get { return myTestNames; }
    }
  }
}
