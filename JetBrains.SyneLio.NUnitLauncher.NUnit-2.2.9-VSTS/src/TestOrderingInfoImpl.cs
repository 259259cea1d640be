/*
 * Builds the test ordering settings from agent build parameters. The risk-group mode is
 * RECENTLY_FAILED when the mode parameter contains the recently-failed value, and DISABLED
 * otherwise. Test names come from an optional file named by a second parameter. A failure while
 * reading that file leaves the name list empty, and both settings are logged.
 */
using System;
using System.Collections;
using System.IO;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;
using log4net;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  [ComponentImplementation]
  public class TestOrderingInfoImpl: TestOrderingInfo
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly RiskGroupMode myMode;
    private readonly string[] myTestNames = new string[0];

    public TestOrderingInfoImpl(IAgentParameters util)
    {
      string buildParameter = util.GetBuildParameter(RUN_RISK_GROUP_TESTS_FIRST_PARAM);
      myMode = buildParameter != null && StringUtil.Contains(buildParameter, RECENTLY_FAILED_VALUE)
                 ? RiskGroupMode.RECENTLY_FAILED
                 : RiskGroupMode.DISABLED;
      LOG.Info("Recently failed tests mode: " + myMode);
      string orderFile = util.GetBuildParameter(RECENTLY_FAILED_TESTS_FILE_PARAM);
      // A missing parameter or file leaves myTestNames as its initial empty array.
      if (orderFile != null && File.Exists(orderFile))
      {
        LOG.DebugFormat("Parsing {0} for testNames", orderFile);
        try
        {
          ArrayList list = new ArrayList();
          using(TextReader reader = File.OpenText(orderFile))
          {
            string key;
            while ((key = reader.ReadLine()) != null)
            {
              // Lines are trimmed and blank ones skipped; for example, the lines "A", "", "  B "
              // give ["A", "B"].
              key = key.Trim();
              if (key.Length == 0)
                continue;
              list.Add(key);
            }
          }
          // Assigned only after the whole file has been read, so a failure midway keeps the empty
          // array rather than a partial list.
          myTestNames = (string[]) list.ToArray(typeof (string));
        }
        catch (Exception ex)
        {
          LOG.Warn("Failed to load testnames from " + orderFile, ex);
        }
      }
      if (LOG.IsInfoEnabled)
      {
        LOG.InfoFormat("RiskTestGroup mode is {0}, environment value is '{1}'", myMode, buildParameter);
        LOG.InfoFormat("TestOrderNames are [{0}]", string.Join(", ", myTestNames));
      }
    }

    public override RiskGroupMode Mode
    {
      get
      {
        return myMode;
      }
    }

    public override string[] TestNames
    {
      get
      {
        return myTestNames;
      }
    }
  }
}
