/*
 * Looks up services registered per project file type, as one service, a sequence or a tried
 * lookup, and gathers services across every file type; the fileType argument is marked not null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel {
  public interface IProjectFileTypeServices {
		T GetService<T>([NotNull] ProjectFileType fileType) where T : class;

		IEnumerable<T> GetServices<T>([NotNull] ProjectFileType fileType) where T : class;

		T TryGetService<T>([NotNull] ProjectFileType fileType) where T : class;

		IEnumerable<T> GetServicesFromAll<T>() where T : class;

    IEnumerable<T> GetMultipleServicesFromAll<T>() where T : class;
  }
}
