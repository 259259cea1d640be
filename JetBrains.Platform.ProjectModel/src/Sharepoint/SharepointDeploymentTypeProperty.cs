    /*
     * Declares an empty class with no members, fields or behavior.
     */
    namespace JetBrains.ProjectModel.Sharepoint
    {    
      public class SharepointDeploymentTypeProperty
      {

      }
    }
