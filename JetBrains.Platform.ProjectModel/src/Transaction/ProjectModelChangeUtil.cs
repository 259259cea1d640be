/*
 * Feeds project model changes into a batch change manager. OnChange propagates a change and adds
 * it as a one-item batch. AddPropertyChange builds a properties change for one project item,
 * records the old and new value of one property on it, and submits it through OnChange.
 */
#region
using JetBrains.Annotations;
using JetBrains.Util;

#endregion
namespace JetBrains.ProjectModel.Transaction
{
    public static class ProjectModelChangeUtil
    {
        public static void OnChange([NotNull] this IProjectModelBatchChangeManager batchChangeManager, [NotNull] ProjectModelChange changeDelta)
        {
            var propagatedDelta = changeDelta.Propagate();
            batchChangeManager.AddChanges(new[] {propagatedDelta});
        }

        /// <summary>
        /// An invalid item is logged and no change is recorded.
        /// </summary>
        public static void AddPropertyChange([NotNull] IProjectModelBatchChangeManager batchChangeManager, IProjectItem item, System.Type propetyType, object oldValue, object newValue)
        {
            if (!item.IsValid())
            {
                Logger.LogError("Project item {0} is invalid", item.Name);
                return;
            }

            // The change has no child deltas and is identified by the item's location and
            // persistent id; its property change below carries the type with old and new values.
            var result = new ProjectItemChange(
                ProjectModelChange.EMPTY_DELTAS,
                item,
                item.ParentFolder,
                ProjectModelChangeType.PROPERTIES, item.Location, item.GetPersistentID());
            result.PropertyChangeSupport.OnPropertyChanged(propetyType, oldValue, newValue);
            OnChange(batchChangeManager, result);
        }
    }
}
