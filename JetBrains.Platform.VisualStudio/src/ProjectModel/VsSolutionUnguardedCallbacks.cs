/*
 * Per solution instance, exposes the unguarded callback merger owned by the solution manager, read
 * once in the constructor and returned unchanged by the property.
 */
namespace JetBrains.VsIntegration.ProjectModel
{
    using JetBrains.ProjectModel;
    using JetBrains.Util.Concurrency;

    [SolutionInstanceComponent]
    public class VsSolutionUnguardedCallbacks
    {
        readonly UnguardedCallbackMerger myUnguardedCallbacks;

        public VsSolutionUnguardedCallbacks(VSSolutionManager vsSolutionManager)
        {
            myUnguardedCallbacks = vsSolutionManager.UnguardedCallbacks;
        }
        
        public UnguardedCallbackMerger UnguardedCallbacks
        {
            get { return myUnguardedCallbacks; }
        }
    }
}
