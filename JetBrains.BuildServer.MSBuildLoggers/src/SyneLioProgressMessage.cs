/*
 * Logs one progress message action carrying Text; an unset Text is sent as an empty string, so the
 * action never receives null.
 */
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [GenerateTaskUsage]
    public class SyneLioProgressMessage : ServiceMessageTaskBase
    {
        private string myText;

        [Used]
        public string Text
        {
            get { return myText; }
            set { myText = value; }
        }

        protected override void ExecuteTask()
        {

            LogCustomAction(new LogProgressMessage(myText ?? ""));
        }
    }
}
