namespace JetBrains.SyneLio.RsFacade
{
    /// <summary>
    /// A source location of a test that the other IDE product's plug-in found; the add-in side reads it as a tests
    /// support navigation point.
    /// </summary>
    public interface IRsNavigationPoint
    {
    }
}
