/*
 * Base contract of the model: a user-data holder that accepts visitors, returns a non-null
 * solution, stores properties by key, and has a name and validity flag.
 */
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel {
	public interface IProjectModelElement : IUserDataHolder {
		void Accept(ProjectVisitor projectVisitor);

		[NotNull]
		ISolution GetSolution();

	  object GetProperty(Key propertyName);
		void SetProperty(Key propertyName, object propertyValue);

		string Name { get; }
	  bool IsValid();
	}

  internal interface IProjectModelElementInternal : IProjectModelElement  {
    void AssertIsValid();
  }
}
