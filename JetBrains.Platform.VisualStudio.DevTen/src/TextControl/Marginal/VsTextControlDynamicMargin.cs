/*
 * Adds a caller-supplied WPF view to an existing text view as an extra margin at run time.
 * AddToTextControl finds the host's margin container for the requested Dock side by calling its
 * GetTextViewMargin dynamically. It wraps Data in a Provider and builds a
 * Lazy<IWpfTextViewMarginProvider, IWpfTextViewMarginMetadata> whose metadata object comes from a
 * type emitted at run time. It then calls the container's AddMargin by reflection, trying the
 * three-parameter form first and the two-parameter form second. The margin reports Data.Width as
 * its size, answers GetTextViewMargin only for Data.Id, and builds its visual once, on first read,
 * through Data.CreateView.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Reflection;
using JetBrains.Util;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Utilities;
using JetBrains.VsIntegration.DevTen.Interop.Extension;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
    public class VsTextControlDynamicMargin : IWpfTextViewMargin
    {
        /// <summary>
        /// Describes one dynamic margin: the id that GetTextViewMargin matches, the size reported
        /// as MarginSize, and a factory that receives a lifetime and returns the visual.
        /// </summary>
        public class Data
        {
            [NotNull]
            public readonly string Id;

            [NotNull]
            private readonly Func<Lifetime, FrameworkElement> myFCreateView;

            /// <summary>
            /// Once this lifetime has terminated, CreateView stops calling the factory and returns
            /// a placeholder.
            /// </summary>
            private readonly Lifetime myLifetime;
            public readonly double Width;
            /// <summary>
            /// Every argument is checked. The id must be non-empty, and the width must be strictly
            /// positive, so a width of 0 or -5 throws ArgumentOutOfRangeException.
            /// </summary>
            public Data(
                [NotNull] Lifetime lifetime,
                [NotNull] string id,
                double width,
                [NotNull] Func<Lifetime, FrameworkElement> FCreateView
                )
            {
                if (lifetime == null)
                {
                    throw new ArgumentNullException("lifetime");
                }

                if (FCreateView == null)
                {
                    throw new ArgumentNullException("FCreateView");
                }

                if (id.IsEmpty())
                {
                    throw new ArgumentNullException("id");
                }

                if (width <= 0)
                {
                    throw new ArgumentOutOfRangeException("width", width, "Width must be positive.");
                }

                myLifetime = lifetime;
                Id = id;
                myFCreateView = FCreateView;
                Width = width;
            }

            /// <summary>
            /// Hands the factory a lifetime nested under myLifetime and returns whatever the
            /// factory produced.
            /// </summary>
            [NotNull]
            public FrameworkElement CreateView()
            {
                // This placeholder is what gets returned when myLifetime has already terminated
                // and the factory is never called.
                FrameworkElement view = new Rectangle();
                if (!myLifetime.IsTerminated)
                {
                    Lifetimes.Define(
                        myLifetime,
                        null,
                        (def, lifeView) =>
                        {
                            view = myFCreateView(lifeView);
                        });
                }


                return view;
            }
        }

        /// <summary>
        /// Adapts Data to the editor's provider interface. Each CreateMargin call builds a new
        /// margin, and all of them share the same Data instance.
        /// </summary>
        public class Provider : IWpfTextViewMarginProvider
        {
            private readonly Data myCreationData;

            public Provider([NotNull] Data creationData)
            {
                if (creationData == null)
                {
                    throw new ArgumentNullException("creationData");
                }
                myCreationData = creationData;
            }

            /// <summary>
            /// The clone refers to the same Data object; Data is not copied.
            /// </summary>
            [NotNull]
            public Provider Clone()
            {
                return new Provider(myCreationData);
            }

            [NotNull]
            public IWpfTextViewMargin CreateMargin()
            {
                return new VsTextControlDynamicMargin(myCreationData);
            }

            #region IWpfTextViewMarginProvider Members

            /// <summary>
            /// The host and container arguments are ignored, so the resulting margin depends only
            /// on Data.
            /// </summary>
            IWpfTextViewMargin IWpfTextViewMarginProvider.CreateMargin(
                IWpfTextViewHost wpfTextViewHost,
                IWpfTextViewMargin marginContainer
                )
            {
                return CreateMargin();
            }

            #endregion
        }

        /// <summary>
        /// This lifetime definition is rooted in the eternal lifetime and is terminated by Dispose;
        /// nothing else in this class uses it.
        /// </summary>
        [NotNull]
        private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance);

        /// <summary>
        /// Filled on the first read of VisualElement. If creation leaves it null, the next read
        /// tries again.
        /// </summary>
        private FrameworkElement myCachedUiElement;

        private readonly Data myData;

        public VsTextControlDynamicMargin(
            [NotNull] Data data
            )
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            myData = data;
        }

        /// <summary>
        /// Throws InvalidOperationException when the host has no container for the dock side, or
        /// when the two-type-argument Lazy type cannot be found.
        /// </summary>
        public static void AddToTextControl(
            [NotNull] IWpfTextView textview,
            [NotNull] Data data,
            Dock dock,
            IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService,
            IApplicationDescriptor applicationDescriptor
            )
        {
            if (textview == null)
            {
                throw new ArgumentNullException("textview");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var textViewHost = textview.GetTextViewHost(vsEditorAdaptersFactoryService);
            // The dock value's name selects the container, so Dock.Top asks the host for the
            // margin named "Top".
            var container = (ITextViewMargin) textViewHost.InvokeDynamicMethod("GetTextViewMargin", dock.ToString());
            if (container == null)
            {
                var ex = new InvalidOperationException(string.Format("Could not find the dock container."));
                throw ex;
            }

            // The two-type-argument Lazy type is looked up by name in the assembly that defines
            // ExportAttribute; if it is not there, the method falls through to the final throw.
            var assemblyContainingLazy = typeof (System.ComponentModel.Composition.ExportAttribute).Assembly;
            var typeLazy2NonSpec = assemblyContainingLazy.GetType("System.Lazy`2");
            if (typeLazy2NonSpec != null)
            {
                AddMarginThruLazy(data, container, typeLazy2NonSpec, applicationDescriptor);
                return;
            }

            throw new InvalidOperationException(string.Format("Cannot add margin. Unsupported API version."));
        }

        /// <summary>
        /// Builds the metadata Lazy, then passes a freshly created margin to whichever AddMargin
        /// overload the container type offers.
        /// </summary>
        private static void AddMarginThruLazy(
            Data data,
            ITextViewMargin container,
            Type typeLazy2NonSpec,
            IApplicationDescriptor applicationDescriptor
            )
        {
            var provider = new Provider(data);
            // Type.GetType with throwOnError true throws if the editor's metadata interface cannot
            // be resolved.
            var typeLazyAbstract = typeLazy2NonSpec.MakeGenericType(
                typeof (IWpfTextViewMarginProvider),
                Type.GetType("Microsoft.VisualStudio.Text.Utilities.IWpfTextViewMarginMetadata, Microsoft.VisualStudio.Platform.VSEditor", throwOnError: true));
            // Single requires exactly one one-parameter constructor and throws if there are none
            // or several. The Lazy therefore carries only metadata and no provider factory.
            var ctorLazyMarginProviderAndMetadata = typeLazyAbstract.GetConstructors().Single(c => (c.GetParameters().Length == 1));

            var lazyMetadata = ctorLazyMarginProviderAndMetadata.Invoke(new[] { CreateWpfTextViewMarginMetadata(data.Id, applicationDescriptor) });

            var sAddMarginMethodName = "AddMargin";
            var typeMargin = container.GetType();
            // Non-public instance methods are searched as well, so an AddMargin that is not public
            // is still found.
            var methodAddMarginList =
                typeMargin.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Where(meth => (meth.Name == sAddMarginMethodName))
                    .ToList();
            if (methodAddMarginList.IsEmpty())
            {
                throw new InvalidOperationException("Missing AddMargin method.");
            }

            // The three-parameter form is preferred; passing true as isBefore asks for the new
            // margin to be placed before the others.
            var methodAddMargin = methodAddMarginList.FirstOrDefault(meth => (meth.GetParameters().Length == 3));
            if (methodAddMargin != null)
            {
                // methodAddMargin is:  void AddMargin(IWpfTextViewMargin margin, Lazy<IWpfTextViewMarginProvider, IWpfTextViewMarginMetadata> providerMetadata, bool isBefore)

                methodAddMargin.Invoke(
                    container,
                    new object[]
                    {
                        provider.CreateMargin(), 
                        lazyMetadata,
                        /*isBefore*/ true
                    }
                    );
                return;
            }


            // Fallback used only when no three-parameter overload exists.
            var methodAddMarginInVs11 = methodAddMarginList.FirstOrDefault(meth => (meth.GetParameters().Length == 2));
            if (methodAddMarginInVs11 != null)
            {
                // methodAddMarginInVs11 is:  void AddMargin(IWpfTextViewMargin margin, Lazy<IWpfTextViewMarginProvider, IWpfTextViewMarginMetadata> providerMetadata)

                methodAddMarginInVs11.Invoke(
                    container,
                    new object[]
                    {
                        provider.CreateMargin(), 
                        lazyMetadata
                    }
                    );
                return;
            }


            throw new InvalidOperationException("Cannot use an AddMargin method with either two or three parameters.");
        }

        /// <summary>
        /// Emits a public sealed type that implements the editor's margin metadata interface, then
        /// returns an instance of it. The getters return null for After, Before, ContentTypes,
        /// MarginContainer and TextViewRoles, 0.0 for GridCellLength, 0 for GridUnitType, and the
        /// given name for Name. Each call defines a new run-only dynamic assembly and type.
        /// </summary>
        [NotNull]
        private static object CreateWpfTextViewMarginMetadata(
            string name,
            IApplicationDescriptor applicationDescriptor
            )
        {
            // Create an instance of the interface, using runtime type generation (ie. produce a heavily disguised, lazily-typed POCO)
            // This is necessary because the metadata instance is required to support an interface, perhaps IWpfTextViewMarginMetadata.

            var typeToImpersonate = Type.GetType("Microsoft.VisualStudio.Text.Utilities.IWpfTextViewMarginMetadata, Microsoft.VisualStudio.Platform.VSEditor", throwOnError: false);
            if (typeToImpersonate == null)
            {
                typeToImpersonate = Type.GetType("Microsoft.VisualStudio.Text.Utilities.IWpfTextViewMarginMetadata, Microsoft.VisualStudio.Platform.VSEditor", throwOnError: false);
            }
            // Without the interface there is nothing to implement, so the method fails here rather
            // than at CreateType.
            if (typeToImpersonate == null)
            {
                throw new InvalidOperationException("Could not find the Microsoft.VisualStudio.Text.Utilities.IWpfTextViewMarginMetadata interface.");
            }

            var assematybuildThisAssemblyName = new System.Reflection.AssemblyName(applicationDescriptor.ProductName + "MethDynamic");
            var assemblybuildThisAssembly =
                AppDomain.CurrentDomain.DefineDynamicAssembly(assematybuildThisAssemblyName, System.Reflection.Emit.AssemblyBuilderAccess.Run);
            var modulebuildThisModule = assemblybuildThisAssembly.DefineDynamicModule("Main");
            var typebuildThisType = modulebuildThisModule.DefineType(
                applicationDescriptor.ProductName + "WpfTextViewMarginMetadata"
                ,
                System.Reflection.TypeAttributes.Public | System.Reflection.TypeAttributes.Sealed
                , null
                , new[]
                  {
                      typeToImpersonate
                  }
                );

            // Each property listed here gets a getter body; an interface member left without one
            // would make CreateType throw TypeLoadException.
            CreateWpfTextViewMarginMetadata_EmitNullProp(typebuildThisType, "After");
            CreateWpfTextViewMarginMetadata_EmitNullProp(typebuildThisType, "Before");
            CreateWpfTextViewMarginMetadata_EmitNullProp(typebuildThisType, "ContentTypes");
            CreateWpfTextViewMarginMetadata_EmitProp(
                typebuildThisType,
                "GridCellLength",
                ilgen =>
                    {
                        // Ldc_R8 pushes the double constant 0.0, so GridCellLength always reads 0.
                        ilgen.Emit(System.Reflection.Emit.OpCodes.Ldc_R8, 0D);
                        ilgen.Emit(System.Reflection.Emit.OpCodes.Ret);
                    }
                );
            CreateWpfTextViewMarginMetadata_EmitProp(
                typebuildThisType,
                "GridUnitType",
                ilgen =>
                    {
                        // Ldc_I4_0 pushes the integer 0, which is read as the enum member whose
                        // underlying value is 0.
                        ilgen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_0);
                        ilgen.Emit(System.Reflection.Emit.OpCodes.Ret);
                    }
                );
            CreateWpfTextViewMarginMetadata_EmitNullProp(typebuildThisType, "MarginContainer");
            CreateWpfTextViewMarginMetadata_EmitProp(
                typebuildThisType,
                "Name",
                ilgen =>
                    {
                        // Ldstr bakes the margin id into the emitted getter as a string constant.
                        ilgen.Emit(System.Reflection.Emit.OpCodes.Ldstr, name);
                        ilgen.Emit(System.Reflection.Emit.OpCodes.Ret);
                    }
                );
            CreateWpfTextViewMarginMetadata_EmitNullProp(typebuildThisType, "TextViewRoles");

            // CreateType finalizes the type; Activator then uses the parameterless constructor
            // that the type builder supplies by default.
            var typeWpfTextViewMarginMetadata = typebuildThisType.CreateType();
            return Activator.CreateInstance(typeWpfTextViewMarginMetadata);
        }

        /// <summary>
        /// Writes a getter body that pushes null and returns, for properties of reference type.
        /// </summary>
        private static void CreateWpfTextViewMarginMetadata_EmitNullProp(
            System.Reflection.Emit.TypeBuilder type,
            string sPropName)
        {
            Action<System.Reflection.Emit.ILGenerator> fWriteInto_BasicEmitNull = ilgen =>
                                                                                       {
                                                                                           ilgen.Emit(System.Reflection.Emit.OpCodes.Ldnull);
                                                                                           ilgen.Emit(System.Reflection.Emit.OpCodes.Ret);
                                                                                       };
            CreateWpfTextViewMarginMetadata_EmitProp(
                type,
                sPropName,
                fWriteInto_BasicEmitNull
                );
        }

        /// <summary>
        /// Searches breadth-first through the builder's single interface and the interfaces it
        /// inherits, and takes the first one that declares sPropName. Single throws unless exactly
        /// one interface is implemented, and First throws when no interface declares the property.
        /// The method whose body FEmit writes takes no parameters and returns the property's type;
        /// it becomes the getter of a new property and the implementation of the interface getter.
        /// </summary>
        private static void CreateWpfTextViewMarginMetadata_EmitProp(
            System.Reflection.Emit.TypeBuilder type,
            string sPropName,
            Action<System.Reflection.Emit.ILGenerator> FEmit
            )
        {
            var lstTypesIface =
                type.GetInterfaces().Single().EnumerateRecursivelyBfs(iface => iface.GetInterfaces()).Distinct();
            var typeProp = lstTypesIface.SelectNotNull(iface => iface.GetProperty(sPropName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)).First();

            // This is the interface accessor that the emitted method must implement.
            var methodGet = typeProp.GetGetMethod(nonPublic: true);
            var methodSet = type.DefineMethod(
                "set_" + sPropName,
                System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Virtual
                , typeProp.PropertyType
                , EmptyArray<Type>.Instance);
            FEmit(methodSet.GetILGenerator());

            var prop = type.DefineProperty(
                sPropName
                , System.Reflection.PropertyAttributes.None
                , typeProp.PropertyType
                , EmptyArray<Type>.Instance);
            prop.SetGetMethod(methodSet);
            // The emitted method is named set_ plus the property name, not the interface getter's
            // name, so this explicit override is what binds it to the interface getter.
            type.DefineMethodOverride(methodSet, methodGet);
        }

        #region Implementation of IDisposable
        void IDisposable.Dispose()
        {
            Disposables.Terminate();
        }
        #endregion

        #region Implementation of ITextViewMargin

        /// <summary>
        /// Compared with the string != operator, so "Foo" does not match "foo"; any other name gets
        /// null.
        /// </summary>
        ITextViewMargin ITextViewMargin.GetTextViewMargin(string marginName)
        {
            if (marginName != myData.Id)
            {
                return null;
            }
            return this;
        }

        bool ITextViewMargin.Enabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Data's constructor guarantees this is positive.
        /// </summary>
        double ITextViewMargin.MarginSize
        {
            get
            {
                return myData.Width;
            }
        }

        #endregion

        #region Implementation of IWpfTextViewMargin

        FrameworkElement IWpfTextViewMargin.VisualElement
        {
            get
            {
                if (myCachedUiElement == null)
                {
                    // Creation runs inside Logger.Catch; the result is cached only in the field,
                    // so later reads reuse the same element.
                    Logger.Catch(() => myCachedUiElement = myData.CreateView());
                }

                return myCachedUiElement;
            }
        }

        #endregion
    }
}
