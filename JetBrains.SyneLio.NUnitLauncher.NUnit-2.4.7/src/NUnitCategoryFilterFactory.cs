/*
 * Builds one NUnit filter from category expressions. Null or empty input, or entries that give no
 * filter, yield null. Exactly one usable entry is returned directly; several are ORed. Example:
 * ["A", "", "B "] gives an OrFilter of A and B.
 */
using System;
using JetBrains.SyneLio.Utils;
using NUnit.Core;
using NUnit.Core.Filters;
using NUnit.Util;
using TestFilter=NUnit.Core.TestFilter;

namespace JetBrains.SyneLio.NUnitLauncher
{
	public class NUnitCategoryFilterFactory
	{
		public static ITestFilter CreateFilter(string[] categories)
		{
			if (categories != null && categories.Length > 0)
			{
				OrFilter orFilter = new OrFilter();

				foreach (string category in categories)
				{
					if (StringUtil.IsNullOrEmpty(category)) continue;
					
					TestFilter filter = new CategoryExpression(category.Trim()).Filter;
					
					if (filter == null || filter.IsEmpty) continue;

					orFilter.Add(filter);
				}

				return orFilter.Filters.Length == 0
					? null
					: (orFilter.Filters.Length == 1 ? orFilter.Filters[0] : orFilter);
			}

			return null;
		}
	}
}
