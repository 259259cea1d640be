namespace JetBrains.SyneLio.NUnitCommon
{
    public class NUnitNameUtil
    {
        /// <summary>
        /// Puts a short name under its suite: "Fixture" under "Ns" gives "Ns.Fixture". A name that
        /// is already full (holds a dot or a path) stands as it is.
        /// </summary>
        public static string MergeName(string suite, string name)
        {
            if (suite == null || suite.Length == 0) return name;
            if (name == null || name.Length == 0) return suite;
            if (name.IndexOfAny(new[] {'.', '/', '\\'}) >= 0) return name;
            return suite + "." + name;
        }
    }
}
