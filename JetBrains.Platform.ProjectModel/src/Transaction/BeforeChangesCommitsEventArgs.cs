using System;


namespace JetBrains.ProjectModel.Transaction
{
    /// <summary>
    /// Дополнительные аргументы события в котором нужно сделать какие-то изменения в модели
    /// </summary>
    public class BeforeChangesCommitsEventArgs : EventArgs
    {
        /// <summary>
        /// Handlers receive this batch so they can make their own model changes before the commit
        /// proceeds.
        /// </summary>
        private readonly IProjectModelBatchChange myProjectModelBatchChange;

        public BeforeChangesCommitsEventArgs(IProjectModelBatchChange projectModelBatchChange)
        {
            myProjectModelBatchChange = projectModelBatchChange;
        }

        /// <summary>
        /// Returns exactly the batch passed to the constructor; no null check is made.
        /// </summary>
        public IProjectModelBatchChange ProjectModelBatchChange { get { return myProjectModelBatchChange; } }
    }
}
