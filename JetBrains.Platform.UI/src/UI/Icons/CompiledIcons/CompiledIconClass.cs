/*
 * Abstract base whose protected constructor lets only derived classes be instantiated.
 */
namespace JetBrains.UI.Icons.CompiledIcons {
    public abstract class CompiledIconClass {
        protected CompiledIconClass() { }
    }
}
