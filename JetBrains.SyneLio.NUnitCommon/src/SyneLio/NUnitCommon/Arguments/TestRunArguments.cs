/*
 * Concrete, XML-serializable settings of one test run: halt and exit-code options, an optional
 * exit-code file path and a list of plugin entries, on top of the inherited platform attributes.
 * The plugin list is a plain array that is replaced, not resized in place, whenever an entry is
 * added or removed, and lookups match names case-insensitively through EqualName. Clone copies the
 * whole object by an XML round trip.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    [Serializable][XmlRoot("args")]
    public class TestRunArguments : PlatfromTypeInfo, ITestRunArguments
    {
        [XmlArray("plugins"), XmlArrayItem("plugin")][CanBeNull]
        public PluginArgument[] Plugins
        {
            get
            {
                return myPlugins;
            }
            set
            {
                myPlugins = value;
            }
        }

        /// <summary>
        /// Array covariance lets the PluginArgument[] be returned as IPluginArgument[] without
        /// copying; null stays null.
        /// </summary>
        IPluginArgument[] ITestRunArguments.Plugins
        {
            get
            {
                return Plugins;
            }
        }

        [XmlAttribute("halt-on-error")]
        public bool HaltOnError
        {
            get
            {
                return myHaltOnError;
            }
            set
            {
                myHaltOnError = value;
            }
        }

        [XmlAttribute("halt-on-first-test-failure")]
        public bool HaltOnFirstFailure
        {
            get
            {
                return myHaltOnFirstFailure;
            }
            set
            {
                myHaltOnFirstFailure = value;
            }
        }

        [XmlAttribute("halt-on-failure-at-end")]
        public bool HaltOnFailureAtEnd
        {
            get
            {
                return myHaltOnFailureAtEnd;
            }
            set
            {
                myHaltOnFailureAtEnd = value;
            }
        }

        [XmlAttribute("return-zero-exit-code")]
        public bool ReturnZeroExitCode
        {
            get
            {
                return myReturnZeroExitCode;
            }
            set
            {
                myReturnZeroExitCode = value;
            }
        }

        [XmlElement("return-exit-code-to-file")]
        public string ReturnExitCodeToFile
        {
            get
            {
                return myReturnExitCodeFile;
            }
            set
            {
                myReturnExitCodeFile = value;
            }
        }


        public void AddPlugin(IPluginArgument arg)
        {
            // Storing a clone keeps later changes to the caller's object out of this list. No
            // duplicate check is made: a second entry with the same name is appended, and
            // GetPlugin keeps returning the first.
            var copy = arg.Clone();
            
            if (Plugins != null) 
            {
                // Grows by one: with 2 entries the new array has length 3 and the copy lands at
                // index 2.
                PluginArgument[] tmp = new PluginArgument[Plugins.Length + 1];
                Array.Copy(Plugins, tmp, Plugins.Length);
                tmp[Plugins.Length] = copy;
                Plugins = tmp;
            }
            else
            {
                Plugins = new PluginArgument[] { copy };
            }
        }

        public void RemovePlugin(String name)
        {
            if (Plugins == null) return;
            // Drops every entry whose name matches, not only the first; if all match, Plugins
            // becomes an empty array rather than null.
            ArrayList kept = new ArrayList(Plugins.Length);
            foreach (var argument in Plugins)
                if (!argument.EqualName(name)) 
                    kept.Add(argument);
            Plugins = (PluginArgument[]) kept.ToArray(typeof (PluginArgument));
        }

        IPluginArgument ITestRunArguments.GetPlugin(String name)
        {
            return GetPlugin(name);
        }

        public PluginArgument GetPlugin(String name)
        {
            if (Plugins == null) return null;
            // Linear scan returning the first case-insensitive match, or null when nothing matches
            // or there is no list.
            foreach (var arg in Plugins)
                if (arg.EqualName(name)) return arg;
            return null;
        }

        /// <summary>
        /// Generic "clone" solution
        /// </summary>
        /// <returns>Copy of the object</returns>
        public TestRunArguments Clone()
        {
            return (TestRunArguments) XmlSerializerFactory.Clone(this);
        }

        #region Private data members
        private PluginArgument[] myPlugins;
        private bool myHaltOnError;
        private bool myHaltOnFirstFailure;
        private bool myHaltOnFailureAtEnd;
        private bool myReturnZeroExitCode;
        private string myReturnExitCodeFile;

        #endregion
    }
}
