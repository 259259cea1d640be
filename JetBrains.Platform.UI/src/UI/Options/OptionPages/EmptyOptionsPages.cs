/*
 * Defines two options pages, Environment and Root, that have no control and accept every OK and
 * validation request. Environment serves as the parent id for other pages, and Root can build its
 * own descriptor from the attribute on its class.
 */
using JetBrains.Extension;
using JetBrains.UI.CrossFramework;
using JetBrains.Annotations;

namespace JetBrains.UI.Options.OptionPages
{
    [OptionsPage(Pid, "Environment", null, Sequence = 0, HelpKeyword = "Reference__Options__Environment")]
    public class EnvironmentPage : IOptionsPage
    {
        public const string Pid = "Environment";

        public bool OnOk()
        {
            return true;
        }

        public bool ValidatePage()
        {
            return true;
        }

        /// <summary>
        /// No control, so the page has no content of its own.
        /// </summary>
        public EitherControl Control { get { return null; } }
        public string Id { get { return Pid; } }
    }


    [OptionsPage(PID, "Options", null)]
    public class RootOptionsPage : IOptionsPage
    {
        public const string PID = "Root";

        /// <summary>
        /// Builds the descriptor from RootOptionsPage's own OptionsPage attribute, read without
        /// inheritance, with null as the second descriptor argument.
        /// </summary>
        internal static OptionsPageDescriptor CreateDescriptor()
        {
            return new OptionsPageDescriptor(new OptionsPageEntity(typeof(RootOptionsPage), typeof(RootOptionsPage).GetCustomAttributeNoInherit<OptionsPageAttribute>()), null);
        }

        public bool OnOk()
        {
            return true;
        }

        public bool ValidatePage()
        {
            return true;
        }

        public EitherControl Control { get { return null; } }
        public string Id { get { return PID; } }
    }
}
