using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.VsIntegration.WindowManagement;

#pragma warning disable 1591		// Ignore missing XML documentation

namespace JetBrains.SyneLio.Product.VisualStudio.Customization
{
	/// <summary>
	/// The tool windows' frame icon resource ids of this package assembly, in the form the package emitter writes
	/// (VsPackageEmitToolWindowIcons): one map entry per tool window icon among the assembly's bitmap resources. This
	/// assembly carries no native bitmap resources, so the map holds none and every tool window frame gets the IDE's
	/// default icon (resource id 0, see VsTopLevelToolWindowFrameFactory).
	/// </summary>
	[EnvironmentComponent(Sharing.Product)]
	public sealed class VsToolWindowIconResourceIds : IVsToolWindowIconResourceIds
	{
		private IDictionary<string, int> MapProductNeutralIdToResourceIdField;

		public VsToolWindowIconResourceIds()
		{
			MapProductNeutralIdToResourceIdField = new Dictionary<string, int>();
		}

		int? IVsToolWindowIconResourceIds.TryGetIconResourceId(string ProductNeutralId)
		{
			if (ProductNeutralId == null) {
				throw new ArgumentNullException("ProductNeutralId");
			}
			int Value;
			if (MapProductNeutralIdToResourceIdField.TryGetValue(ProductNeutralId, out Value)) {
				return Value;
			}
			return default(int?);
		}
	}
}
