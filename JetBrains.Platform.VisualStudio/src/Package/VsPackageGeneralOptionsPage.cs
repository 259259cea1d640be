/*
 * Builds the WPF content of a product's General page in the Visual Studio Options dialog: a
 * header, a product-state banner, an Options button, Resume and Suspend sections, and a version
 * footer. The host-based CreateView looks up components in the host environment's container and
 * watches RunningProducts for this product's own container. It derives the options, about-box and
 * configuration properties from that container and passes them to the property-based CreateView.
 * That overload lays out a grid and calls the private builders in order. Every element is bound to
 * reactive properties under the given lifetime, so visibility and text follow state changes
 * without rebuilding the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.About;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.Options;
using JetBrains.UI.Resources;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using JetBrains.VsIntegration.Resources;
using JetBrains.Util;
using JetBrains.Util.Special;
namespace JetBrains.VsIntegration.Package {
    /// <summary>
    /// View for the General page of the Options dialog.
    /// </summary>
    /// <remarks>Is crated as content of a tab in DevEnv Options dialog using IVsPackage.
    /// <see cref=" PackageSettings">See for more details.</see></remarks>
    public static class VsPackageGeneralOptionsPage {
        /// <summary>
        /// Builds and returns the View for the General page of the Options dialog. See the remarks.
        /// </summary>
        /// <remarks>Is crated as content of a tab in DevEnv Options dialog using IVsPackage.
        /// <see cref=" PackageSettings">See for more details.</see></remarks>
        [NotNull]
        public static Visual CreateView(
          [NotNull] Lifetime lifetime,
          [NotNull] IVsApplicationDescriptor product,
          [NotNull] JetVisualStudioHost host) {              
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (product == null) throw new ArgumentNullException("product");
            if (host == null) throw new ArgumentNullException("host");

            // TryGetComponent yields null when no SuspendResume is registered. In that case
            // isSuspended and isResumed are never set and stay false, so both the Resume and the
            // Suspend sections remain hidden.
            var suspendResume = new Property<SuspendResume>(lifetime, "SuspendResume");
            suspendResume.Value = host.Environment.Container.TryGetComponent<SuspendResume>();

            // A null command line component only drops the command-line-key entry from the
            // expanded Details list of each section.
            var commandline = new Property<IProductCommandLine>(lifetime, "ProductCommandLine",
              host.Environment.Container.TryGetComponent<IProductCommandLine>());

            // Starts out null and receives the product's container only while that container is
            // listed as composed. A null value reads as "product not running" throughout the view.
            var containerProduct = new Property<IComponentContainer>(lifetime, "ProductContainer");
            var runningProducts = host.Environment.Container.TryGetComponent<RunningProducts>();
            // Without RunningProducts, containerProduct stays null. The banner then reports the
            // product as not running, and the Options button and the about-box link never appear.
            if (runningProducts != null)
                runningProducts.ProductContainersComposed.ForEachItem(lifetime, delegate(Lifetime lp, KeyValuePair<IApplicationDescriptor, IComponentContainer> p) {
                    // Keys are compared with ==, which on these interface-typed operands is
                    // reference identity, so only this exact descriptor instance matches. The
                    // value is set under the entry's own lifetime lp rather than the page
                    // lifetime.
                    if (p.Key == product) containerProduct.SetValue(lp, p.Value);
                });

            // Each derived property is recomputed whenever containerProduct changes. Each yields
            // null when there is no container or when the container lacks that component.
            var isProductRunning = containerProduct.Select(lifetime, "IsRunning", container => container != null);
            var optionsManager = containerProduct.Select(lifetime, "OptionsManmager",
              container => container != null ? container.TryGetComponent<OptionsManager>() : null);
            var aboutbox = containerProduct.Select(lifetime, "AboutBox",
              container => container != null ? container.TryGetComponent<AboutBox>() : null);
            var configuration = containerProduct.Select(lifetime, "ProductConfigurations",
              container => container != null ? container.TryGetComponent<ProductConfigurations>() : null);

            // vsVersion2 stays null when IVsEnvironmentInformation is absent; the banner icons
            // then keep the icon manager's default theme.
            var vsVersion2 = host.Environment.Container.TryGetComponent<IVsEnvironmentInformation>()
                .IfNotNull(information => information.VsVersion2);

            return CreateView(
                lifetime, suspendResume, optionsManager, isProductRunning, product, aboutbox, configuration, commandline, vsVersion2);
        }


        /// <summary>
        /// Appends two explanatory rows and a 5px spacer to grid. At most one row is visible at a
        /// time: the suspended text while isSuspended is true, and the warning only while the
        /// product is neither running nor suspended.
        /// </summary>
        private static void CreateView_ProductStateBanner(Lifetime lifetime, IProperty<bool> isProductRunning, IApplicationDescriptor product, IProperty<bool> isSuspended, Grid grid, [CanBeNull] Version vsVersion2) {

            // A standalone icon manager is built here so the banner icons can be resolved without
            // the product's own container, which may not exist yet.
            var iconMan = CreateView_ProductStateBanner_IconMan(lifetime, vsVersion2);

            TextBlock tb_suspended;
            grid.AddRowChild("Auto", tb_suspended = new TextBlock { Foreground = SystemColors.ControlTextBrush, TextWrapping = TextWrapping.Wrap }
                .Append(InsertImage(iconMan.GetIcon<VsIntegrationThemedIcons.ProductSuspended>().CurrentImageSource)).Append(" ")
                .Append("The product is not running because it has been suspended.").Append(new LineBreak()).Append(new LineBreak())
                .Append(string.Format("This means that all of the {0} actions are now unavailable, the background analyses are not running, " +
                                      "the memory is freed, and CPU consumption is ceased.", product.ProductName)));
            isSuspended.FlowIntoVisibility(lifetime, tb_suspended);

            TextBlock tb_not_running;
            grid.AddRowChild("Auto", tb_not_running = new TextBlock { Foreground = SystemColors.ControlTextBrush, TextWrapping = TextWrapping.Wrap }
                .Append(InsertImage(iconMan.GetIcon<CommonThemedIcons.Warning>().CurrentImageSource)).Append(" ")
                .Append("The product is not running, even though it has not been suspended. Probably, the license is not available. " +
                        "Suspend and resume to retry."));
            // Example: running=false and suspended=false gives true AND true, so the warning
            // shows. If suspended becomes true, the warning hides and the suspended text shows
            // instead.
            PropertyBinding.CreateAnd(lifetime, isProductRunning.Invert(lifetime), isSuspended.Invert(lifetime)).FlowIntoVisibility(lifetime, tb_not_running);

            grid.AddRowChild("5px", new Rectangle());
        }


        /// <summary>
        /// Creates a themed icon manager whose catalogue covers exactly the two assemblies that
        /// hold CommonThemedIcons and VsIntegrationThemedIcons. That is what lets GetIcon resolve
        /// ProductSuspended and Warning. The invocator and the manager both live for the given
        /// lifetime.
        /// </summary>
        [NotNull]
        private static IThemedIconManager CreateView_ProductStateBanner_IconMan(
          [NotNull] Lifetime lifetime, [CanBeNull] Version vsVersion2) {
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            var loggerInterface = Logger.Interface;
            var invocator = new Invocator(lifetime);
            var iconIdOwner = new CompiledIconIdOwner(lifetime,
                new PartsCatalogueSet(lifetime) {
                    new AssemblyPartsCatalogue(typeof(CommonThemedIcons).Assembly, new FlyweightPartFactory()),
                    new AssemblyPartsCatalogue(typeof(VsIntegrationThemedIcons).Assembly, new FlyweightPartFactory())},
                invocator, loggerInterface);
            IThemedIconManager resultIconMan = new ThemedIconManager(lifetime, invocator,
                ThemedIconManager.IconIdOwnersMap.Create(lifetime, iconIdOwner), loggerInterface, null);

            // The theme is chosen only when the Visual Studio version is known, using the generic
            // theme that VsPackageAssemblyConstants maps to that version.
            if (vsVersion2 != null) {
                resultIconMan.CurrentIconTheme.Value = IconTheme.FromSingleAspect(VsPackageAssemblyConstants.GetDefaultGenericIconThemeForVs(vsVersion2, false));
            }
            return resultIconMan;
        }

        /// <summary>
        /// Wraps the image at a fixed 16x16 size inside an inline container. Bottom baseline
        /// alignment keeps the icon sitting on the text line instead of rising above it.
        /// </summary>
        private static Inline InsertImage(ImageSource src) {            
            var inlineUiContainer = new InlineUIContainer(
                new Image {Width = 16d, Height = 16d, Source = src});
            inlineUiContainer.BaselineAlignment = BaselineAlignment.Bottom;
            return inlineUiContainer;
        }


        /// <summary>
        /// Adds a row holding the Options button and its caption. The row is hidden while no
        /// OptionsManager is available.
        /// </summary>
        private static void CreateView_Options(
          Lifetime lifetime, IProperty<OptionsManager> optionsManager, IApplicationDescriptor product, Grid grid) {

            Grid grid_options;
            grid.AddRowChild("Auto", grid_options = new Grid { Margin = new Thickness(0, 5, 0, 5) });
            PropertyBinding.CreateIsNotNull(optionsManager, lifetime).FlowIntoVisibility(lifetime, grid_options);

            var button_options = new Button {Content = "_Options", MinWidth = 75, MinHeight = 23,
              VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left};
            // The click reads optionsManager.Value at click time, so a manager that appeared after
            // the view was built is used. WithNotNull makes the click a no-op if the manager is
            // gone. The call goes through ReentrancyGuard.Current.ExecuteOrQueue under the key
            // ShowOptions rather than running directly in the handler.
            grid_options.AddColumnChild("Auto", button_options.OnEvent(Button.ClickEvent,
              () => ReentrancyGuard.Current.ExecuteOrQueue("ShowOptions",
                () => optionsManager.Value.WithNotNull(ioptman => ioptman.BeginShowOptions(null)))));

            grid_options.AddColumnChild("*", new TextBlock {Foreground = SystemColors.ControlTextBrush, Margin = new Thickness(10, 4, 0, 0)}
                .Append(string.Format("{0} Options.", product.ProductName)).Append(new LineBreak()).Append(new LineBreak())
                .Append(string.Format("This action is normally available from {0} Main menu.", product.ProductName)));
        }        


        /// <summary>
        /// Builds one action section and is called once per mode: isResumeNotSuspend picks the
        /// button label, the action invoked and the texts. propShouldBeVisible decides when the
        /// section shows, so exactly one of the two sections is visible once SuspendResume reports
        /// a state.
        /// </summary>
        private static void CreateView_ResumeOrSuspend(
            Lifetime lifetime, IProperty<SuspendResume> suspendResume, IApplicationDescriptor product,
            IProperty<IProductCommandLine> commandline, Grid grid, IProperty<bool> propShouldBeVisible, bool isResumeNotSuspend) {

            Grid grid_resume;
            grid.AddRowChild("Auto", grid_resume = new Grid { Margin = new Thickness(0, 5, 0, 5) });
            propShouldBeVisible.FlowIntoVisibility(lifetime, grid_resume);

            Button button_resume;            
            // The (Action) cast is needed because a conditional expression cannot pick between two
            // untyped method groups. SuspendResume is read again at click time, and nothing
            // happens if it is null.
            grid_resume.AddColumnChild("Auto", button_resume = new Button {
              Content = (isResumeNotSuspend ? "_Resume" : "_Suspend"), MinWidth = 75, MinHeight = 23,
              VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left}
                .OnEvent(Button.ClickEvent, () => ReentrancyGuard.Current.ExecuteOrQueue(
                    "SuspendResume", () => suspendResume.Value.WithNotNull(sr => {
                        (isResumeNotSuspend ? (Action)sr.Resume : sr.Suspend)();
                    }))));

            var document = new FlowDocument { Foreground = SystemColors.ControlTextBrush, TextAlignment = TextAlignment.Left}.SetSystemFont();
            grid_resume.AddColumnChild("*", new FlowDocumentScrollViewer
              {VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Document = document,
               HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top,
               Margin = new Thickness(5, 0, 0, 0), Padding = new Thickness(0)}.SetSystemFont());
            document.AddPara().Append(isResumeNotSuspend ?
                string.Format("Resumes {0} after it was suspended.", product.ProductName) :
                string.Format("Suspends {0}.", product.ProductName));
            // The warning about lost functionality is added only to the Suspend section.
            if (!isResumeNotSuspend) {
                document.AddPara()
                    .Append(string.Format("All of the {0} actions will be unavailable, the background analyses will not be running, " +
                                          "the memory will be freed, and CPU consumption will cease.", product.ProductName)).Append(" ")
                    .Append(string.Format("To restore {0} functionality, you will have to resume it manually", product.ProductName));
            }

            // spanMore holds the "Details >>" link at the end of the paragraph, and it is emptied
            // once the details are expanded.
            var spanMore = new Span();
            document.AddPara().Append(string.Format(
                "Besides this page, the {0} action is also available as a Visual Studio command and a command line key.",
                isResumeNotSuspend ? "Resume" : "Suspend")).Append(spanMore);
            // The hyperlink lambda captures the FDetails variable, not its value, so clicks always
            // run whatever delegate is current. It starts as a no-op and is replaced by the
            // expansion body just below.
            Action FDetails = EmptyAction.Instance;
            spanMore.Append(" ").Append(new Hyperlink(new Run("Details >>")).OnEventC(Hyperlink.ClickEvent,
                (sender, e) => FDetails()));
            // Expansion is one-shot. The delegate resets itself to a no-op and removes the link
            // before adding the list, so the entries are appended to the document only once.
            FDetails = () => {
                FDetails = EmptyAction.Instance;
                spanMore.Inlines.Clear();

                List entries;
                document.Blocks.Add(entries = new List());

                // Renders command names and keys as bold runs in the editor font so they stand out
                // from the prose.
                Func<string, Run> FEditorFont = s => new Run(s).SetEditorFontC().With(r => r.FontWeight = FontWeights.Bold);

                // The command line key line is added only when an IProductCommandLine component is
                // present. The key name is built from SuspendResume.CmdLineResume or SuspendResume.CmdLineSuspend, by mode.
                commandline.Value.WithNotNull(cmdl => entries.AddPara().Append(FEditorFont(
                    "/" + cmdl.MakeFullCommandLineKeyName(isResumeNotSuspend ? SuspendResume.CmdLineResume : SuspendResume.CmdLineSuspend))).Append(": Visual Studio command line key. " +
                    string.Format("Ensures the product is {0} when Visual Studio starts.",
                        isResumeNotSuspend ? "not suspended" : "suspended")));

                // Command names are the product name plus a suffix. For a product named Foo, this
                // gives Foo_Resume or Foo_Suspend here and Foo_ToggleSuspended below.
                entries.AddPara().Append(FEditorFont(product.ProductName + "_" + (isResumeNotSuspend ? "Resume" : "Suspend"))).Append(
                    ": visual studio command. " + (isResumeNotSuspend ? "Resumes a suspended product." : "Suspends a running product."));
                entries.AddPara().Append(FEditorFont(product.ProductName + "_ToggleSuspended")).Append(
                    ": visual studio command. Resumes a suspended product or suspends a running product, depending on the current state.");
                entries.AddPara().Append("With Visual Studio user interface customization, " + 
                    "these commands could be added to menus, toolbars, or assigned a keyboard shortcut.");
            };
            document.Blocks.FirstBlock.As<Paragraph>().WithNotNull(para => para.Margin = new Thickness(double.NaN, 4, double.NaN, double.NaN));
            // The first block is the description paragraph. Zeroing its margin, padding and border
            // lets the text start level with the top of the button beside it.
            document.Blocks.FirstBlock.Margin = new Thickness(0);
            document.Blocks.FirstBlock.Padding = new Thickness(0);
            document.Blocks.FirstBlock.BorderThickness = new Thickness(0);
        }


        /// <summary>
        /// Builds and returns the View for the General page of the Options dialog. See the remarks.
        /// </summary>
        /// <remarks>Is crated as content of a tab in DevEnv Options dialog using IVsPackage.
        /// <see cref=" PackageSettings">See for more details.</see></remarks>
        [NotNull]
        public static Visual CreateView(
          [NotNull] Lifetime lifetime, [NotNull] IProperty<SuspendResume> suspendResume,
          [NotNull] IProperty<OptionsManager> optionsManager, [NotNull] IProperty<bool> isProductRunning,
          [NotNull] IApplicationDescriptor product, [NotNull] IProperty<AboutBox> aboutbox,
          [NotNull] IProperty<ProductConfigurations> configuration, IProperty<IProductCommandLine> commandline,
          [CanBeNull] Version vsVersion2) {
            
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (suspendResume == null) throw new ArgumentNullException("suspendResume");
            if (optionsManager == null) throw new ArgumentNullException("optionsManager");
            if (isProductRunning == null) throw new ArgumentNullException("isProductRunning");
            if (product == null) throw new ArgumentNullException("product");
            if (aboutbox == null) throw new ArgumentNullException("aboutbox");
            if (configuration == null) throw new ArgumentNullException("configuration");            

            // The root grid has four rows in order: header, 5px spacer, scrolling content that
            // takes the remaining height, and the version footer.
            var grid = new Grid {Background = SystemColors.ControlBrush};

            // isSuspended and isResumed mirror SuspendResume.IsSuspended as opposites, each value
            // set under its own lifetime lv. Both stay false while no SuspendResume exists.
            // Example: when IsSuspended turns true, the Resume section and the suspended banner
            // show, and the Suspend section hides.
            IProperty<bool> isSuspended = new Property<bool>(lifetime, "IsSuspended");
            IProperty<bool> isResumed = new Property<bool>(lifetime, "IsResumed");
            suspendResume.ForEachValue_NotNull(lifetime, (lsr, sr) => sr.IsSuspended.ForEachValue(lsr, (lv, v) => {
                isSuspended.SetValue(lv, v);
                isResumed.SetValue(lv, !v);
            }));

            grid.AddRowChild("Auto", new TextBlock {Foreground = SystemColors.ControlTextBrush}
              .Append(InsertImage(product.ProductIcon.ToAvalonImageSource()))
              .Append(" " + CompanyInfo.Name + " " + product.ProductFullName, FontWeights.Bold));
            grid.AddRowChild("5px", new Rectangle());
            Grid grid_content;
            // The content grid sits in a ScrollViewer so long text wraps and scrolls vertically
            // inside the star-sized row instead of pushing the footer out of view.
            grid.AddRowChild("*", new ScrollViewer {Foreground = SystemColors.ControlTextBrush, Content = grid_content = new Grid(),
              VerticalScrollBarVisibility = ScrollBarVisibility.Auto});

            // Each builder appends rows to grid_content, so the order of these calls is the
            // top-to-bottom order on the page.
            CreateView_ProductStateBanner(lifetime, isProductRunning, product, isSuspended, grid_content, vsVersion2);
            CreateView_Options(lifetime, optionsManager, product, grid_content);
            CreateView_ResumeOrSuspend(lifetime, suspendResume, product, commandline, grid_content, isSuspended, true);
            CreateView_ResumeOrSuspend(lifetime, suspendResume, product, commandline, grid_content, isResumed, false);
            // The trailing star-sized row absorbs leftover height so the sections stay packed at
            // the top.
            grid_content.AddRowChild("*", new Rectangle());

            grid.AddRowChild("Auto", InitView_BottomLabelVersionInfo(lifetime, product, aboutbox, configuration));
            
            return grid;
        }

        /// <summary>
        /// Builds the dimmed footer line. Its version text is recomputed from the current
        /// ProductConfigurations, and null configurations are passed when there are none. A
        /// "Details…" link follows that opens the about box.
        /// </summary>
        private static FrameworkElement InitView_BottomLabelVersionInfo(Lifetime lifetime, IApplicationDescriptor product, 
          IProperty<AboutBox> aboutbox, IProperty<ProductConfigurations> configuration) {
            
            var bottomRunBindable = new RunBindable();
            configuration.FlowInto(lifetime, bottomRunBindable.Text, conf => product.GetVersionStringForAboutBox(true, conf == null ? null : conf.Configurations));
            var spanAboutBoxLink = new Span();
            // The space and the link are added under the lifetime lbox of the current AboutBox
            // value. They appear only while an AboutBox exists, and the click shows the box
            // captured with them.
            aboutbox.ForEachValue_NotNull(lifetime, (lbox, box) => {
                spanAboutBoxLink.Inlines.Add(lbox, new Run(" "));
                spanAboutBoxLink.Inlines.Add(lbox, new Hyperlink(new Run("Details…"))
                    .OnEventC(Hyperlink.ClickEvent, (sender, e) => box.Show()));
            });

            return new TextBlock {Foreground = SystemColors.ControlTextBrush, Opacity = 0.5}
                .Append(bottomRunBindable).Append(spanAboutBoxLink);                
        }
    }
}
