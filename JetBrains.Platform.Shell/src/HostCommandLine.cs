/*
 * Parses process arguments into keyed switches and plain parameters and keeps them for lookup. The
 * constructor and AddParameters both run the static Parse, which turns each argument into a
 * key/value pair. They then run TossParsedParameters, which files the pairs into the key list, the
 * non-keyed list and two key-to-values maps: one exact, one keyed by the invariant lower-case key.
 * Original arguments are kept in order. The parsed parameters are also exposed through an event
 * list, which AddParameters extends only after the maps are filled.
 */
namespace JetBrains.Application
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.Util;
  using JetBrains.Util.Collections;
  using JetBrains.Util.NCover;

  public class HostCommandLine : IHostCommandLine, ICommandLine
  {
    private readonly IList<string> myKeys = new List<string>();
    private readonly IList<string> myKeysAsReadonly;
    private readonly IList<string> myNonKeyedParameters = new List<string>();
    /// <summary>
    /// Both maps keep every value given for a key, in argument order; the second is keyed by the
    /// invariant lower-case form, so a case-insensitive lookup only needs to lower the query.
    /// </summary>
    private readonly OneToListMap<string, string> myMapKeyToValues = new OneToListMap<string, string>();
    private readonly OneToListMap<string, string> myMapLoweredKeyToValues = new OneToListMap<string, string>();
    private readonly IListEvents<CommandLineParameter> myParameters;
    private readonly IList<string> myNonKeyedParametersAsReadOnly;

    public readonly IList<string> myOriginalArgsAsReadonly;
    public readonly IList<string> myOriginalArgs = new List<string>();

    public HostCommandLine([NotNull] string[] args)
    {
      if (args == null)
        throw new ArgumentNullException("args");

      myNonKeyedParametersAsReadOnly = new ReadOnlyList<string>(myNonKeyedParameters);
      myKeysAsReadonly = new ReadOnlyList<string>(myKeys);
      myOriginalArgsAsReadonly = new ReadOnlyList<string>(myOriginalArgs);
      myOriginalArgs.AddRange(args);

      // The maps are filled from the same parsed list that seeds the event list, so both views
      // start in step.
      IList<CommandLineParameter> parameters = Parse(args);

      myParameters = new ListEvents<CommandLineParameter>(
        EternalLifetime.Instance, "CommandLineParameters", parameters, false);

      TossParsedParameters(parameters);
    }

    #region IHostCommandLine Members

    public IList<string> Keys
    {
      [CoverageExclude] get { return myKeysAsReadonly; }
    }

    public bool IsKeyDefined(string key, bool isCaseSensitive)
    {
      return (isCaseSensitive ? myMapKeyToValues : myMapLoweredKeyToValues).ContainsKey(isCaseSensitive ? key : key.ToLowerInvariant());
    }

    /// <summary>
    /// Takes the last value, so a later occurrence wins: /a=1 /a=2 yields "2".
    /// </summary>
    public string TryGetKeyValue(string key, bool isCaseSensitive)
    {
      return GetKeyValues(key, isCaseSensitive).LastOrDefault();
    }

    /// <summary>
    /// Lookups are case-insensitive by default, lowering the query with ToLowerInvariant to match
    /// the keys of the lowered map.
    /// </summary>
    public IList<string> GetKeyValues(string key, bool isCaseSensitive = false)
    {
      return (isCaseSensitive ? myMapKeyToValues : myMapLoweredKeyToValues)[isCaseSensitive ? key : key.ToLowerInvariant()];
    }

    public IList<string> NonKeyedParameters
    {
      [CoverageExclude]
      get { return myNonKeyedParametersAsReadOnly; }
    }

    string IHostCommandLine.MakeFullCommandLineKeyName(string sKeyWithProductDecoration)
    {
      return sKeyWithProductDecoration;
    }

    #endregion

    #region ICommandLine Members

    IListEvents<CommandLineParameter> ICommandLine.Parameters
    {
      [CoverageExclude] get { return myParameters; }
    }

    /// <summary>
    /// The maps and key lists are updated before the event list grows, so lookups already include
    /// the new parameters when the list is extended.
    /// </summary>
    public void AddParameters(string[] args)
    {
      myOriginalArgs.AddRange(args);
      IList<CommandLineParameter> parameters = Parse(args);
      TossParsedParameters(parameters);
      myParameters.AddRange(parameters);
    }

    #endregion

    private void TossParsedParameters([NotNull] IList<CommandLineParameter> parameters)
    {
      if (parameters == null)
        throw new ArgumentNullException("parameters");

      for (int i = 0; i < parameters.Count; i++)
      {
        CommandLineParameter parameter = parameters[i];
        // Null values are stored as empty strings, so a bare switch such as /debug is recorded
        // with value "".
        if (parameter.Key.IsEmpty())
          myNonKeyedParameters.Add(parameter.Value ?? "");
        else
        {
          // Keys are appended once per occurrence, so a repeated switch appears more than once in
          // Keys.
          myKeys.Add(parameter.Key);
          myMapKeyToValues.Add(parameter.Key, parameter.Value ?? "");
          myMapLoweredKeyToValues.Add(parameter.Key.ToLowerInvariant(), parameter.Value ?? "");
        }
      }
    }

    [NotNull]
    public static IList<CommandLineParameter> Parse([NotNull] string[] args)
    {
      if (args == null)
        throw new ArgumentNullException("args");

      IList<CommandLineParameter> parameters = new List<CommandLineParameter>(args.Length);

      for (int i = 0; i < args.Length; i++)
      {
        string arg = args[i];
        // Empty arguments are dropped; any argument not starting with / or - becomes a plain
        // parameter with a null key.
        if (arg.IsEmpty())
          continue;

        if (arg[0] != '/' && arg[0] != '-')
        {
          parameters.Add(new CommandLineParameter(null, arg));
        }
        else
        {
          string key;
          string value = null;
          // '=' is searched first and ':' only when there is no '=', so -out:a=b gives key "out:a"
          // and value "b".
          int index = arg.IndexOf('=');
          if (index == -1)
            index = arg.IndexOf(':');

          if (index == -1)
          {
            key = arg.Substring(1);
          }
          else
          {
            key = arg.Substring(1, index - 1);
            // A trailing separator gives value "", while a switch with no separator keeps a null
            // value; /x= and /x both yield key "x".
            value = index == (arg.Length - 1) ? "" : arg.Substring(index + 1);
          }

          parameters.Add(new CommandLineParameter(key, value));
        }
      }

      return parameters;
    }

    [NotNull]
    public IList<string> OriginalArgs
    {
      [CoverageExclude] get { return myOriginalArgsAsReadonly; }
    }
  }
}
