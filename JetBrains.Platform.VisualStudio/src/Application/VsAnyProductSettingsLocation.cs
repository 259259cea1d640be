/*
 * Finds the settings directories that earlier installs of a product left under the roaming
 * application-data folder, and adds the Visual Studio hive to the parameters that settings path
 * suffixes are built from. The scan walks
 * <AppData>\<company>\<product>\v<major>.<minor>\vs<major>.<minor><suffix> and parses both version
 * pairs from the directory names. It sorts the hits so that the newest product version comes
 * first, then the newest VS version, and returns each VS directory paired with its product
 * version. The hive comes from the IVsEnvironmentInformation injected at construction, and that is
 * the only member of it this class reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Application
{
    [EnvironmentComponent(Sharing.Common)]
    public class VsAnyProductSettingsLocation : AnyProductSettingsLocation
    {
        private readonly IVsEnvironmentInformation myVsEnvironmentInformation;

        public VsAnyProductSettingsLocation(IVsEnvironmentInformation vsEnvironmentInformation)
        {
            myVsEnvironmentInformation = vsEnvironmentInformation;
        }

        public override IEnumerable<JetTuple<FileSystemPath, Version>> GetLegacyUserSettingsRoamingLegacyDirs(
            IProductNameAndVersion product)
        {
            var baseDir = Environment.SpecialFolder.ApplicationData.ToFileSystemPath()
                .Combine(CompanyInfo.Name)
                .Combine(product.ProductName);

            // Each tuple holds A the VS-level directory, B the product version, C the VS version
            // and D the root suffix. C and D are kept only to order the results and are dropped
            // before returning.
            var result = new List<JetTuple<FileSystemPath, Version, Version, string>>();

            // The pattern is anchored and matched case-insensitively, so "v7.1" and "V7.1" match,
            // while "v7.1beta" or "v7" are skipped.
            var versionDirectoryRegex = new Regex(@"^v(?<ProductVersionMajor>\d+)\.(?<ProductVersionMinor>\d+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (var productVersionDir in baseDir.GetChildDirectories())
            {
                var productVersionMatch = versionDirectoryRegex.Match(productVersionDir.Name);
                if (!productVersionMatch.Success)
                    continue;
                int productVersionMajor;

                // The pattern accepts any number of digits, so a name like "v99999999999.0"
                // matches but overflows int. TryParse then fails, and the directory is skipped
                // rather than throwing.
                if (!int.TryParse(productVersionMatch.Groups["ProductVersionMajor"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out productVersionMajor))
                    continue;

                int productVersionMinor;
                if (!int.TryParse(productVersionMatch.Groups["ProductVersionMinor"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out productVersionMinor))
                    continue;

                var productVersion = new Version(productVersionMajor, productVersionMinor);

                // Whatever follows the VS version becomes the root suffix. "vs10.0Exp" gives 10, 0
                // and "Exp", and "vs10.0" gives 10, 0 and an empty suffix.
                var versionVsDirectoryRegex = new Regex(@"^vs(?<VsVersionMajor>\d+)\.(?<VsVersionMinor>\d+)(?<VsRootSuffix>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                foreach (var vsVersionDir in productVersionDir.GetChildDirectories())
                {
                    var vsVersionMatch = versionVsDirectoryRegex.Match(vsVersionDir.Name);
                    if (!vsVersionMatch.Success)
                        continue;

                    int vsVersionMajor;
                    if (!int.TryParse(vsVersionMatch.Groups["VsVersionMajor"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out vsVersionMajor))
                        continue;

                    int vsVersionMinor;
                    if (!int.TryParse(vsVersionMatch.Groups["VsVersionMinor"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out vsVersionMinor))
                        continue;

                    var vsRootSuffix = vsVersionMatch.Groups["VsRootSuffix"].Value;

                    var vsVersion = new Version(vsVersionMajor, vsVersionMinor);
                    result.Add(JetTuple.Of(vsVersionDir, productVersion, vsVersion, vsRootSuffix));
                }
            }

            // Product version and VS version sort descending, and the suffix sorts ascending. For
            // example, (7.1, 10.0, "") precedes (7.1, 10.0, "Exp"), which precedes (7.1, 9.0, ""),
            // which precedes (7.0, 10.0, "").
            result.Sort((x, y) =>
            {
                var cmp1 = -x.B.CompareTo(y.B);
                if (cmp1 != 0) return cmp1;
                var cmp2 = -x.C.CompareTo(y.C);
                if (cmp2 != 0) return cmp2;
                return x.D.CompareTo(y.D);
            });

            // The list is pre-sized to the match count and keeps only the path and the product
            // version, in sorted order.
            var dirs = new List<JetTuple<FileSystemPath, Version>>(result.Count);
            dirs.AddRange(result.Select(tuple => JetTuple.Of(tuple.A, tuple.B)));
            return dirs;
        }

        /// <summary>
        /// Appends the pair ("vs", hive), for example ("vs", "10.0Exp"), to whatever the base class
        /// supplies. If the base returns null, the result is that single pair.
        /// </summary>
        public override IList<JetTuple<string, string>> GetSettingsPathSuffixAdditionalParameters()
        {
            var baseSkeletizeParams = base.GetSettingsPathSuffixAdditionalParameters();
            var vsHiveParam = JetTuple.Of("vs", myVsEnvironmentInformation.VsHive);
            if (baseSkeletizeParams == null)
                return new[] { vsHiveParam };
            return baseSkeletizeParams.Concat(vsHiveParam).ToList();
        }
    }
}
