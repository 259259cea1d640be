using System.Collections.Generic;

namespace JetBrains.UI.ToolWindowManagement
{
    /// <summary>
    /// Passed to handlers before tool windows close; handlers can edit InstancesToClose or set
    /// Cancel to stop the sequence.
    /// </summary>
    public class QueryCloseInstancesArgs
    {
        /// <summary>
        /// True when the close sequence is to be cancelled.
        /// </summary>
        public bool Cancel;
        /// <summary>
        /// Tool windows instances selected to be closed.
        /// </summary>
        public readonly List<ToolWindowInstance> InstancesToClose = new List<ToolWindowInstance>();
    }
}
