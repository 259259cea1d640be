/*
 * Exposes an integer priority that PriorityComparer uses for ordering.
 */
namespace JetBrains.SyneLio.NUnitCommon
{
    #region Child interfaces

    public interface IPriority
    {
        int Priority { get; }
    }

    #endregion
}
