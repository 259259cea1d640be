/*
 * Repeats the request and response shapes with the same members. Each action result also gets a
 * list of follow-up actions, each carrying text, a key and a numeric code. ActionCollection wraps
 * such a list on its own.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.ExceptionReport.ExceptionAnalyzer.v3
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
  /// Registers the derived parameter types so XmlSerializer can handle them inside the
  /// RequestParameter list.
  /// </summary>
  [Serializable]
  [XmlInclude(typeof (ExceptionParameterWithComment))]
  [XmlInclude(typeof (ExceptionParameter))]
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
    public List<string> Errors { get; set; }
    /// <summary>
    /// Within this namespace, Action names the class declared below rather than System.Action, so
    /// this is a list of data objects.
    /// </summary>
    public List<Action> Actions { get; set; }

  }

  [Serializable]
  public class Issue
  {
    public string Key { get; set; }

    public string Url { get; set; }

    public string Guid { get; set; }
  }

  [Serializable]
  public class Action
  {
    /// <summary>
    /// XmlSerializer calls this constructor before filling in the elements it finds. An action with
    /// missing elements therefore keeps empty text and key and a code of -1.
    /// </summary>
    public Action()
    {
      Text = string.Empty;
      Key = string.Empty;
      Code = -1;
    }

    public string Text { get; set; }

    public string Key { get; set; }

    public int Code { get; set; }
  }

  [Serializable]
  public class ActionCollection
  {
    public ActionCollection()
    {
      // The list starts empty rather than null, so callers can add to it straight away.
      Actions = new List<Action>();
    }

    public List<Action> Actions { get; set; }  
  }
}
