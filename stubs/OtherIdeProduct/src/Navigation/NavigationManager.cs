// Stand-in for the other IDE product: navigation to a code element's declarations. A point's text names the element,
// its file and line; navigating to it (the product opens the file at the name in its editor) is recorded in the log.
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.ReSharper.Feature.Services.Navigation
{
  public interface INavigationPoint
  {
    RichText GetPresentationText();

    void Navigate(NavigationOptions options);
  }

  [SolutionComponent]
  public class NavigationManager
  {
    public IEnumerable<INavigationPoint> GetNavigationPoints(object target)
    {
      var element = target as IDeclaredElement;
      if (element == null)
        return Enumerable.Empty<INavigationPoint>();
      return element.GetDeclarations().Select(declaration => (INavigationPoint) new DeclarationPoint(element, declaration));
    }

    private class DeclarationPoint : INavigationPoint
    {
      private readonly IDeclaredElement myElement;
      private readonly IDeclaration myDeclaration;

      public DeclarationPoint(IDeclaredElement element, IDeclaration declaration)
      {
        myElement = element;
        myDeclaration = declaration;
      }

      public RichText GetPresentationText()
      {
        return new RichText(string.Format("{0} in {1}:{2}", myElement.ShortName, myDeclaration.SourceFile.Name, myDeclaration.Line));
      }

      public void Navigate(NavigationOptions options)
      {
        Logger.LogMessage("[Navigation] '{0}': {1} at offset {2} (line {3}){4}", options.Title.Text, myDeclaration.SourceFile.FullPath,
          myDeclaration.NameOffset, myDeclaration.Line, options.Activate ? ", focused" : "");
      }
    }
  }
}
