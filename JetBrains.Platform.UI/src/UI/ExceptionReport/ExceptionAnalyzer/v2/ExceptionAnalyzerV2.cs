/*
 * Defines the XML-serializable request and response shapes exchanged with the exception analyzer.
 * A request carries product identity, credentials or an anonymous flag, and a list of actions,
 * each with a type, a Guid and typed parameters. The response returns per-action results with
 * issues and errors, plus overall errors and info text.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.ExceptionReport.ExceptionAnalyzer.v2
{
  [Serializable]
  public class RequestBody
  {
    public string Product { get; set; }

    public string ProductVersion { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public List<RequestAction> Actions { get; set; }

    public bool SubmitAnonymously { get; set; }
  }


  [Serializable]
  public class RequestAction
  {
    public ActionType Type { get; set; }

    public string Guid { get; set; }

    public List<RequestParameter> Parameters { get; set; }
  }

  /// <summary>
  /// XmlInclude registers the two derived parameter types so XmlSerializer can write and read them
  /// inside the RequestParameter list.
  /// </summary>
  [Serializable]
  [XmlInclude(typeof (ExceptionParameter))]
  [XmlInclude(typeof (ExceptionParameterWithComment))]
  public class RequestParameter
  {
  }

  [Serializable]
  public class ExceptionParameter : RequestParameter
  {
    public string Guid { get; set; }

    public string Summary { get; set; }

    public string Description { get; set; }
  }

  /// <summary>
  /// Extends the exception parameter with a comment alongside its summary and description.
  /// </summary>
  [Serializable]
  public class ExceptionParameterWithComment : ExceptionParameter
  {
    public string Comment { get; set; }
  }

  [Serializable]
  public class ResponseBody
  {
    public List<ActionResult> ActionResults { get; set; }

    public List<string> Errors { get; set; }

    public string Info { get; set; }
  }

  [Serializable]
  public class ActionResult
  {
    public string Guid { get; set; }

    public List<Issue> Issues { get; set; }

    public List<string> Errors
    {
      get; set; 
    }
 }

  [Serializable]
  public class Issue
  {
    public string Key { get; set; }

    public string Url { get; set; }

    public string Guid { get; set; }
  }
}
