using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;





#pragma warning disable 1591

namespace JetBrains.Build.AllAssemblies {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.312")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    [System.Xml.Serialization.XmlRootAttribute("AllAssemblies", Namespace="urn:shemas-jetbrains-com:all-assemblies-xml", IsNullable=false)]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class AllAssembliesXml {
        
        private KnownValueXml[] knownConfigurationsField;
        
        private ConfigurationAliasXml[] configurationAliasesField;
        
        private ProductEditionXml[] productEditionsField;
        
        private ProductAssemblyXml[] assembliesField;
        
        private PlatformReferencesXml[] platformReferencesField;
        
        private ReferenceAssemblyXml[] productReferencesField;
        
        private GacAssemblyXml[] gacReferencesField;
        
        private string productField;

        [System.Xml.Serialization.XmlArrayItemAttribute("KnownConfiguration", IsNullable=false)]
        public KnownValueXml[] KnownConfigurations {
            get {
                return this.knownConfigurationsField;
            }
            set {
                this.knownConfigurationsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("ConfigurationAlias", IsNullable=false)]
        public ConfigurationAliasXml[] ConfigurationAliases {
            get {
                return this.configurationAliasesField;
            }
            set {
                this.configurationAliasesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("ProductEdition", IsNullable=false)]
        public ProductEditionXml[] ProductEditions {
            get {
                return this.productEditionsField;
            }
            set {
                this.productEditionsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Assembly", IsNullable=false)]
        public ProductAssemblyXml[] Assemblies {
            get {
                return this.assembliesField;
            }
            set {
                this.assembliesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("PlatformReferences")]
        public PlatformReferencesXml[] PlatformReferences {
            get {
                return this.platformReferencesField;
            }
            set {
                this.platformReferencesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Reference", IsNullable=false)]
        public ReferenceAssemblyXml[] ProductReferences {
            get {
                return this.productReferencesField;
            }
            set {
                this.productReferencesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Gac", IsNullable=false)]
        public GacAssemblyXml[] GacReferences {
            get {
                return this.gacReferencesField;
            }
            set {
                this.gacReferencesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Product {
            get {
                return this.productField;
            }
            set {
                this.productField = value;
            }
        }




        ///<summary>The document schema as an XmlSchema.</summary>
        public static XmlSchema AllAssembliesXmlSchema {
            get {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(AllAssembliesXml).Namespace + ".AllAssemblies.xsd")) {
                    return XmlSchema.Read(stream, null);
                }
            }
        }





        //  ======= non-serialized members ========

        [NotNull]
        public ProductEdition DefaultProductEdition => new ProductEdition(ProductEditions.IsEmpty() ? KnownValue.UniversalValue : ProductEditions.First().Name, this);



        /// <summary>
        /// Deserializes an all-assemblies XML from a stream.
        /// </summary>
        /// <param name="stream"><see cref="Stream"/> instance to read the all-assemblies XML from.</param>
        /// <returns>A <see cref="AllAssembliesXml"/> instance, which represents the given XML.</returns>
        public static AllAssembliesXml Load(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException(nameof(stream));
            }

            var xmlsettings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            xmlsettings.Schemas.Add(AllAssembliesXmlSchema);

            AllAssembliesXml asmxml;
            using (var reader = XmlReader.Create(stream, xmlsettings)) {
                asmxml = (AllAssembliesXml) new XmlSerializer(typeof (AllAssembliesXml)).Deserialize(reader);
            }
            asmxml.LoadCore();
            return asmxml;
        }

        public bool ExecuteConfigurationExpression([NotNull] string expression, [NotNull] JetHashSet<string> activeconfigs) {
            if (expression == null) {
                throw new ArgumentNullException(nameof(expression));
            }
            if (activeconfigs == null) {
                throw new ArgumentNullException(nameof(activeconfigs));
            }
            if (StringUtil.IsEmpty(expression)) {
                return true;
            }
            try {
                var configs = activeconfigs;
                var stack = new Stack<bool>();
                foreach (var terminal in ExecuteConfigurationExpression_GetTerminals(expression))
                    if (myLogicalExpressionOperators.TryGetValue(terminal, out var mapaction))
                        mapaction(stack);
                    else
                        stack.Push(configs.Contains(terminal));

                return stack.Single("The assembly configuration expression evaluated and resulted in no value.", "The assembly configuration expression had too many operands and failed to produce the single result.");

            } catch (Exception ex) {
                throw new InvalidOperationException($"Failed to execute the assembly configuration expression {StringUtil.QuoteIfNeeded(expression)}. {ex.Message}", ex);
            }
        }

        [NotNull]
        public IEnumerable<string> GetOrphanedConfigs() =>
            from pair in myKnownAssemblyConfigurations where !pair.Value select pair.Key;

        [NotNull]
        public AssemblyConfiguration ParseAssemblyConfiguration([NotNull] string value) {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }
            return new AssemblyConfiguration(value, this);
        }

        [NotNull]
        public ProductEdition ParseProductEdition([NotNull] string value) {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }
            return new ProductEdition(value, this);
        }



        /// <summary>
        /// Determines the <see cref="ProductEdition"/> whose assembly configurations list 
        /// matches the product-edition configurations among the given assembly configurations.
        /// </summary>
        /// <param name="bAllowOtherConfigurations">Pass `false` to report an error when some of the given assembly configurations 
        ///                                         don't belong to any of the product editions’ configuration lists.</param>
        /// <returns>A <see cref="ProductEdition"/> object corresponding to the given assembly configurations list.</returns>
        [NotNull]
        public ProductEdition ProductEditionFromAssemblyConfigurations([NotNull] ICollection<AssemblyConfiguration> assemblyconfigurations, bool bAllowOtherConfigurations, [NotNull] Action<Exception> FOnError) {
            if (assemblyconfigurations == null) {
                throw new ArgumentNullException(nameof(assemblyconfigurations));
            }
            if (FOnError == null) {
                throw new ArgumentNullException(nameof(FOnError));
            }

            void FOnErrorCommented(Exception ex) {
                FOnError(ex);
            }

            var properconfigs = assemblyconfigurations.Where(asscon => {
                if (myHashProductEditionAssemblyConfigurations.Contains(asscon))
                    return true;
                if (!bAllowOtherConfigurations)
                    FOnErrorCommented(new ArgumentException("The assembly configurations list parameter contains configurations that do not belong to any product editions."));
                return false;
            });
            if (ProductEditions.IsEmpty() && properconfigs.IsEmpty())
                return ParseProductEdition(KnownValue.UniversalValue);

            if (assemblyconfigurations.IsEmpty())
                FOnErrorCommented(new ArgumentException("Assembly configurations list parameter must not be empty when product edition license-to-configuration mapping is supported by the product."));

            var key = (from cfg in properconfigs select cfg.Value).OrderBy(JetFunc<string>.Identity).AggregateString(" ");

            if (!myMapAssemblyConfigurationsToProductEdition.TryGetValue(key, out var productEdition)) {
                FOnErrorCommented(new InvalidOperationException("There is no product edition for this assembly configurations set."));
                return ParseProductEdition(KnownValue.UniversalValue);
            }
            return productEdition;
        }




        [NotNull]
        public ICollection<AssemblyConfiguration> ProductEditionToAssemblyConfigurations([NotNull]ProductEdition productedition, [NotNull]OnError onerror) {
            if (productedition == null) {
                throw new ArgumentNullException(nameof(productedition));
            }
            if (onerror == null) {
                throw new ArgumentNullException(nameof(onerror));
            }
            if (ProductEditions.IsEmpty() && productedition.IsUniversal) {
                return EmptyList<AssemblyConfiguration>.InstanceList;
            }

            void FOnErrorCommented(Exception ex) {
                onerror.Handle(ex);
            }

            if (!myMapProductEditionToAssemblyConfigurations.TryGetValue(productedition, out var configs)) {
                FOnErrorCommented(new InvalidOperationException("Undefined product edition name."));
                return EmptyList<AssemblyConfiguration>.InstanceList;
            }
            if (configs == null || configs.IsEmpty()) {
                FOnErrorCommented(new InvalidOperationException("Empty assembly configuration list for a product edition license name."));
                return EmptyList<AssemblyConfiguration>.InstanceList;
            }
            return configs;
        }

        public List<AssemblyConfiguration> ResolveConfigurations([NotNull]string configurations) => (from cfg in ResolveConfigurationsCore(configurations, false).Distinct().OrderBy(JetFunc<string>.Identity)
                                                                                                     select new AssemblyConfiguration(cfg, this, false)).ToList();

        [CanBeNull]
        public ProductAssemblyXml TryGetProductAssembly([NotNull]string name) {
            if (name == null) {
                throw new ArgumentNullException(nameof(name));
            }
            return myMapProductAssemblies.TryGetValue(name);
        }

        [NotNull]
        public ProductAssemblyXml GetProductAssembly([NotNull]string name) {
            if (name == null) {
                throw new ArgumentNullException(nameof(name));
            }
            var asm = myMapProductAssemblies.TryGetValue(name);
            if (asm == null)
                throw new ArgumentOutOfRangeException(nameof(name), name, "There is no product assembly with such a name.");
            return asm;
        }

        [NotNull]
        public Subplatform GetSubplatformOfAssembly([NotNull] ProductAssemblyXml assembly) {
            if (assembly == null) {
                throw new ArgumentNullException(nameof(assembly));
            }
            return (from sp in AllSubplatforms where sp.Assemblies.Contains(assembly) select sp).Single();
        }

        [NotNull] private readonly Dictionary<string, string> myAssemblyConfigurationAliases = new Dictionary<string, string>();
        [NotNull] private readonly Dictionary<string, bool> myKnownAssemblyConfigurations = new Dictionary<string, bool>();
        [NotNull] private readonly Dictionary<string, Action<Stack<bool>>> myLogicalExpressionOperators = InitLogicalExpressionOperators();

        [NotNull]
        private static Dictionary<string, Action<Stack<bool>>> InitLogicalExpressionOperators() =>
            new Dictionary<string, Action<Stack<bool>>> {
                { "OR", stack => {
                        bool op2 = stack.Pop("Not enough operands for the OR operation.");
                        bool op1 = stack.Pop("Not enough operands for the OR operation.");
                        stack.Push(op2 || op1);
                    }
                },
                {
                    "AND", stack => {
                        bool op2 = stack.Pop("Not enough operands for the AND operation.");
                        bool op1 = stack.Pop("Not enough operands for the AND operation.");
                        stack.Push(op2 && op1);
                    }
                },
                {
                    "NOT", stack => {
                        bool op = stack.Pop("Not enough operands for the NOT operation.");
                        stack.Push(!op);
                    }
                },
                {
                    "FALSE", stack => stack.Push(false)
                },
                {
                    "TRUE", stack => stack.Push(true)
                }
            };


        [NotNull]
        public readonly IList<Subplatform> AllSubplatforms = new List<Subplatform>();




        [NotNull]
        private IEnumerable<AssemblyNameXml> EnumAllPossibleAssemblies() =>
                            Assemblies.Concat<AssemblyNameXml>(ProductReferences)
                                    .Concat(from prs in PlatformReferences from reference in prs.Reference select reference)
                                    .Concat(GacReferences);

        [NotNull]
        private IEnumerable<string> ExecuteConfigurationExpression_GetTerminals([NotNull] string expression) {
            if (expression == null) {
                throw new ArgumentNullException(nameof(expression));
            }
            foreach (string exprpart in expression.Split(' '))
            foreach (var terminal in Get(exprpart))
                yield return terminal;

            yield break;

            IEnumerable<string> Get(string symbol) {
                if (myLogicalExpressionOperators.ContainsKey(symbol))
                    yield return symbol;
                else if (myKnownAssemblyConfigurations.ContainsKey(symbol))
                    yield return symbol;
                else if (myAssemblyConfigurationAliases.TryGetValue(symbol, out var expr2))
                    foreach (var terminal in ExecuteConfigurationExpression_GetTerminals(expr2))
                        yield return terminal;
                else
                    throw new InvalidOperationException($"Unresolved symbol {StringUtil.QuoteIfNeeded(symbol)} in assembly configuration expression. There is no such operator, configuration, or alias defined.");
            }
        }

        private void LoadCore() {
            if (Assemblies == null) {
                throw new InvalidOperationException($"There must be at least one assembly in the setup.");
            }

            LoadCore_NullToEmptyArray();
            LoadCore_UniqueNames();
            LoadCore_CollectConfigs();
            LoadCore_CollectConfigAliases();
            LoadCore_ResolveAssemblyConfigs();
            LoadCore_CacheProductEditions();
            LoadCore_CacheProductAssemblies();
            LoadCore_Subplatforms();
        }

        private void LoadCore_Subplatforms() {
            var subplatforms = new Dictionary<string, Subplatform>();

            foreach (var assembly in Assemblies) {
                var subplatform = subplatforms.GetOrCreateValue(assembly.Subplatform, s => new Subplatform(s));
                subplatform.Assemblies.Add(assembly);
            }

            var platform = subplatforms["Platform"];
            subplatforms.Values.Except(platform).ForEach(sp => sp.ReferencedSubplatforms.Add(platform));

            AllSubplatforms.AddRange(subplatforms.Values);
        }

        private void LoadCore_CacheProductAssemblies() {
            myMapProductAssemblies = Assemblies.ToDictionary(ass => ass.Name, JetFunc<ProductAssemblyXml>.Identity);
        }

        private void LoadCore_CacheProductEditions() {
            if (myMapProductEditionToAssemblyConfigurations != null && myMapAssemblyConfigurationsToProductEdition != null && myHashProductEditionAssemblyConfigurations != null) {
                return;
            }
            if (ProductEditions == null) {
                ProductEditions = EmptyArray<ProductEditionXml>.Instance;
            }

            ProductEditions.ForEach(ped => {
                if (StringUtil.IsEmpty(ped.Name))
                    throw new InvalidOperationException($"Empty product edition ID.");
                if (StringUtil.IsEmpty(ped.DisplayName))
                    throw new InvalidOperationException($"Empty product edition display name.");
                if (StringUtil.IsEmpty(ped.Description))
                    throw new InvalidOperationException($"Empty product edition description.");
                if (ped.AssemblyConfigurationRef == null || ped.AssemblyConfigurationRef.IsEmpty())
                    throw new InvalidOperationException($"Empty assembly configuration list for a product edition.");
            });

            myMapProductEditionToAssemblyConfigurations = new Dictionary<ProductEdition, JetHashSet<AssemblyConfiguration>>(ProductEditions.Length);
            ProductEditions.ForEach(ped => myMapProductEditionToAssemblyConfigurations.Add(ParseProductEdition(ped.Name), EnumerableExJet.ToHashSet(from cfgref in ped.AssemblyConfigurationRef select ParseAssemblyConfiguration(cfgref.Name))));

            myMapAssemblyConfigurationsToProductEdition = new Dictionary<string, ProductEdition>(ProductEditions.Length);
            ProductEditions.ForEach(ped => myMapAssemblyConfigurationsToProductEdition.Add((from cfgref in ped.AssemblyConfigurationRef select cfgref.Name).OrderBy(JetFunc<string>.Identity).AggregateString(" "), ParseProductEdition(ped.Name)));

            myHashProductEditionAssemblyConfigurations = new JetHashSet<AssemblyConfiguration>();
            myMapProductEditionToAssemblyConfigurations.Values.ForEach(configs => myHashProductEditionAssemblyConfigurations.UnionWith(configs));

        }

        private void LoadCore_CollectConfigAliases() {
            foreach (var fn in ConfigurationAliases ?? EmptyArray<ConfigurationAliasXml>.Instance) {
                if (myKnownAssemblyConfigurations.ContainsKey(fn.Name)) {
                    throw new InvalidOperationException($"Redefenition: the assembly configuration alias “{fn.Name}” has the same name as an assembly configuration.");
                }
                if (myAssemblyConfigurationAliases.ContainsKey(fn.Name)) {
                    throw new InvalidOperationException($"Redefenition: the assembly configuration alias “{fn.Name}” is defined more than once.");
                }
                if (string.IsNullOrEmpty(fn.Configurations)) {
                    throw new InvalidOperationException($"The assembly configuration alias {StringUtil.QuoteIfNeeded(fn.Name)} maps to an empty set of configurations.");
                }
                ResolveConfigurationsCore(fn.Configurations, true);

                myAssemblyConfigurationAliases.Add(fn.Name, fn.Configurations);
            }
        }

        private void LoadCore_CollectConfigs() {
            foreach (var value in KnownConfigurations) {
                if (myKnownAssemblyConfigurations.ContainsKey(value.Name)) {
                    throw new InvalidOperationException($"Redefenition: the assembly configuration “{value.Name}” is defined more than once.");
                }
                myKnownAssemblyConfigurations.Add(value.Name, false);
            }
        }

        private void LoadCore_NullToEmptyArray() {
            if (KnownConfigurations == null) {
                KnownConfigurations = EmptyArray<KnownValueXml>.Instance;
            }

            (from block in PlatformReferences where block.Reference == null select block)
                    .ForEach(block => block.Reference = EmptyArray<ReferenceAssemblyXml>.Instance);
        }

        private void LoadCore_ResolveAssemblyConfigs() {
            (from assemblyxml in EnumAllPossibleAssemblies().OfType<ConfiguredAssemblyXml>() select assemblyxml)
                    .ForEach(assemblyxml => {
                                Logger.Annotate(() => ResolveConfigurationsCore(assemblyxml.Configurations, true).ForEach(cfg => myKnownAssemblyConfigurations[cfg] = true), ex => { });
                    });
        }

        private void LoadCore_UniqueNames() {
            var myKnownNames = new Dictionary<string, string>();

            ((from @group in new []
                        {
                                new {Name="Product Assemblies", List=(IEnumerable<AssemblyNameXml>) Assemblies},
                                new {Name="Product References", List=(IEnumerable<AssemblyNameXml>) ProductReferences},
                                new {Name="GAC References", List=(IEnumerable<AssemblyNameXml>) GacReferences}
                        } select @group)
                            .Concat(from @group in PlatformReferences select new {Name=@group.PlatformName+" References", List=(IEnumerable<AssemblyNameXml>) @group.Reference}))
                        .ToList()
                        .ForEach(asmblock => CollectionUtil.ForEach(asmblock.List, assname => {
                            if (myKnownNames.ContainsKey(assname.Name)) {
                                throw new InvalidOperationException($"Duplicate assembly name in AllAssemblies lists.");
                            }
                            myKnownNames.Add(assname.Name, asmblock.Name);
                        }));

            EnumAllPossibleAssemblies().Where(assname => !myKnownNames.ContainsKey(assname.Name)).ForEach(
                        assname => {
                            throw new InvalidOperationException($"Missed an assembly. Assembly blocks list is out of date.");
                        });

            if (PlatformReferences.Any(block => StringUtil.IsEmpty(block.PlatformName))) {
                throw new InvalidOperationException($"Platform names on platform assembly references blocks must not be empty. Do not specify the attribute to use the default value for the JetBrains .NET Platform (the main one).");
            }
            var platformnames = (from block in PlatformReferences select block.PlatformName).ToList();
            if (platformnames.Count != ((from platformname in platformnames.Distinct() select platformname).Count())) {
                throw new InvalidOperationException($"Duplicate platform names on platform assembly references blocks.");
            }
        }

        private Dictionary<string, ProductAssemblyXml> myMapProductAssemblies;
        private Dictionary<ProductEdition, JetHashSet<AssemblyConfiguration>> myMapProductEditionToAssemblyConfigurations;
        private JetHashSet<AssemblyConfiguration> myHashProductEditionAssemblyConfigurations;
        private Dictionary<string, ProductEdition> myMapAssemblyConfigurationsToProductEdition;

        [NotNull]
        private IList<string> ResolveConfigurationsCore([NotNull]string configurations, bool bIgnoreOperators) {
            if (configurations == null) {
                throw new ArgumentNullException(nameof(configurations));
            }
            if (StringUtil.IsEmpty(configurations)) {
                throw new InvalidOperationException($"The configurations string must not be empty. Depending on the context, there're two kinds of configuration strings allowed: space-separated list of active configurations, and a logical expression on the configurations.");
            }

            var result = new List<string>();
            foreach (var symbol in configurations.Split(' ')) {
                if (myLogicalExpressionOperators.ContainsKey(symbol)) {
                    if (bIgnoreOperators == false) {
                        throw new InvalidOperationException($"The logical expression operators are not allowed in this configuration string.");
                    }
                }
                else if (myKnownAssemblyConfigurations.ContainsKey(symbol)) {
                    result.Add(symbol);
                }
                else {
                    if (myAssemblyConfigurationAliases.ContainsKey(symbol)) {
                        result.AddRange(ResolveConfigurationsCore(myAssemblyConfigurationAliases[symbol], bIgnoreOperators));
                    }
                    else {
                        throw new InvalidOperationException($"Could not resolve the assembly configuration {StringUtil.QuoteIfNeeded(symbol)} in the configurations string {StringUtil.QuoteIfNeeded(configurations)}. There is no known configuration or configuration alias with such a name.");
                    }
                }
            }
            return result;
        }

        #region Nested type: Subplatform

        public class Subplatform {
            // ReSharper disable InconsistentNaming
            public readonly string Name;
            [NotNull] public readonly IList<ProductAssemblyXml> Assemblies = new List<ProductAssemblyXml>();
            [NotNull] public readonly IList<Subplatform> ReferencedSubplatforms = new List<Subplatform>();
            // ReSharper restore InconsistentNaming
            public Subplatform([NotNull]string name) {
                if (name == null) {
                    throw new ArgumentNullException(nameof(name));
                }
                Name = name;
            }

            public override string ToString() => Name;
        }

        #endregion
    }
}

#pragma warning restore 1591
