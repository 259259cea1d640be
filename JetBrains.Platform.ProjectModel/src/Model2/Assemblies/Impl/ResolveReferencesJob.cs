/*
 * Background job that re-resolves a fixed batch of module-to-assembly references. For each
 * reference it enters a TryWriteLockCookie scope, skips the reference if it is no longer valid,
 * and asks ModuleReferenceResolveManager to resolve the target for the owner module. It then hands
 * the result back to the same manager to update and fire.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl {
	public class ResolveReferencesJob : Job {
		private readonly ModuleReferenceResolveManager myModuleReferenceResolveManager;
		private readonly IShellLocks myLocks;
		private readonly IModuleToAssemblyReference[] myModuleToAssemblyReferences;

		public ResolveReferencesJob([NotNull] IEnumerable<IModuleToAssemblyReference> references, [NotNull] ModuleReferenceResolveManager moduleReferenceResolveManager, IShellLocks locks) {
			myModuleReferenceResolveManager = moduleReferenceResolveManager;
			myLocks = locks;
			// Copied to an array so the job works on a fixed snapshot and progress.Start gets a
			// known total.
			myModuleToAssemblyReferences = references.ToArray();
		}

		public override string Description => "Resolve selected module-to-assembly references";

		public override void Do(IProgressIndicator progress) {
			progress.Start(myModuleToAssemblyReferences.Length);
			foreach (IModuleToAssemblyReference reference in myModuleToAssemblyReferences) {
				ResolveAssemblyReference(reference, progress);
				progress.CheckForInterrupt();
				progress.Advance(1);
			}
		}

		void ResolveAssemblyReference([NotNull] IModuleToAssemblyReference reference, [NotNull] IProgressIndicator progress) {
			using (TryWriteLockCookie.Create(progress, myLocks, null, 200)) {
				// Validity is checked inside the lock scope, so the resolve and the update act on
				// a reference that was valid under that same scope.
				if (!reference.IsValid()) return;
				AssemblyReferenceResolveResult result = myModuleReferenceResolveManager.Resolve(reference.ReferenceTarget, reference.OwnerModule);
				myModuleReferenceResolveManager.UpdateReferenceAndFire(reference, result);
			}
		}
	}
}
