/*
 * Builds a WPF options page for editing web proxy settings, placed under the Environment page. A
 * checkbox chooses between the system proxy and a custom one and toggles which of two panels is
 * visible. The custom panel binds host, port, user name and password two-way to the settings,
 * routing the port through an int property and a string property that convert into each other. A
 * link fills host and port from the current user's Windows proxy registry values. An error banner
 * shows the last recorded proxy failure.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Options;
using JetBrains.UI.Options.Helpers;
using static JetBrains.UI.Resources.OptionsThemedIcons;
using JetBrains.Util;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace JetBrains.UI.Options.OptionPages
{
    [OptionsPage(Pid, "Web Proxy Settings", typeof (ConnectionSettings), ParentId = EnvironmentPage.Pid, HelpKeyword = "Reference__Options__Environment__Web_Proxy_Settings")]
    public class WebProxySettingsPage : AOptionsPage
    {
        public const string Pid = "WebProxySettings";

        public WebProxySettingsPage([NotNull] Lifetime lifetime, OptionsSettingsSmartContext settings) 
            : base(lifetime, Pid)
        {
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");

            // Control is built once here, and every binding inside it lives for the page lifetime.
            Control = InitView(lifetime, settings);
        }

        /// <summary>
        /// Opens the Windows Internet Options control panel; UseShellExecute is required because a
        /// .cpl file is not started as an executable.
        /// </summary>
        static void OpenSystemWebProxySettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo("inetcpl.cpl") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A launch failure is logged and then shown to the user with the exception
                // message, so the dialog itself keeps running.
                Logger.LogExceptionSilently(ex);

                JetBrains.Util.MessageBox.ShowError("System Web proxy settings could not be opened.\n\n" +
                                     ex.Message);
            }
        }

        FrameworkElement InitView(Lifetime lifetime, OptionsSettingsSmartContext settings)
        {
            // Page content is as follows:
            // UseSystem ( True / False )
            // o SystemMode ( StackPanel with "Edit…" button that opens "inetcpl.cpl" ) [ if UseSystem == True ]
            // o CustMode ( StackPanel + [ Error in proxy settings, my last attempt to setup a proxy has failed, ... ] )  [ if UseSystem == False ]

            var container = new StackPanel
            {
                Margin = new Thickness(7),
            };

            // The caption says "use system" while the bound setting is IsCustomProxy, so the
            // checkbox shows the inverse of the setting.
            var useCustomProxyCheckbox = new CheckBox
            {
                Content = "_Use system Web proxy settings when downloading from Internet",
                Margin = new Thickness(3),
            };
            container.AddChild(useCustomProxyCheckbox);

            IProperty<bool> propIsCustomProxyUI = new Property<bool>("Settings.CustomProxy/UI");
            // The setting flows into this intermediate property, which drives both the checkbox
            // and the panel visibility.
            settings.SetBinding(lifetime, (WebProxySettings s) => s.IsCustomProxy, propIsCustomProxyUI);
            // Forward, IsCustomProxy true gives an unchecked box; back, checked (true) gives false
            // and unchecked gives true, while an indeterminate null also gives false, meaning
            // system mode.
            PropertyBinding.CreateBidirectional<bool, bool?>(lifetime, propIsCustomProxyUI, 
                useCustomProxyCheckbox, ToggleButton.IsCheckedProperty, x => !x, x => x.HasValue && !x.Value);

            var systemModePanel = new StackPanel();
            var customModePanel = new StackPanel();
            container.AddChild(systemModePanel);
            container.AddChild(customModePanel);

            // Exactly one panel is visible: the system panel when IsCustomProxy is false, the
            // custom panel when it is true.
            propIsCustomProxyUI.Invert(lifetime).FlowIntoVisibility(lifetime, systemModePanel);
            propIsCustomProxyUI.FlowIntoVisibility(lifetime, customModePanel);

            InitView_SystemMode(lifetime, systemModePanel);
            InitView_CustomMode(lifetime, customModePanel, settings);

            // Track last error in proxy setup, print message if error
            container.AddChild(InitView_LastErrorBanner(settings));

            return container;
        }

        UIElement InitView_LastErrorBanner(OptionsSettingsSmartContext settings)
        {
            // Read once when the page is built; a later change to the setting does not refresh the
            // banner.
            string lastError = settings.GetValue((WebProxySettings x) => x.LastProxyCreationError);
            if (StringUtil.IsEmpty(lastError))
            {
                // A collapsed element is returned so the caller can always add a child, whether or
                // not there is an error.
                return new Rectangle { Visibility = Visibility.Collapsed };
            }

            var messageBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(5),
                Foreground = SystemColors.InfoTextBrush,
            };
            messageBlock.Append(new Run("Error in proxy settings.") { Foreground = Brushes.Maroon, FontWeight = FontWeights.Bold })
                    .Append(" ")
                    .Append("The last attempt to set up a proxy has failed.")
                    .Append(new LineBreak())
                    .Append(lastError);

            return new Border
            {
                BorderBrush = SystemColors.InfoTextBrush,
                BorderThickness = new Thickness(1),
                Background = SystemColors.InfoBrush,
                Margin = new Thickness(5, 15, 5, 5),
                Child = messageBlock,
            };
        }

        /// <summary>
        /// Lays out a two-column grid, labels on the left and editors on the right, adding one
        /// auto-height row per field and per link.
        /// </summary>
        void InitView_CustomMode(Lifetime lifetime, StackPanel stack, OptionsSettingsSmartContext settings)
        {
            /// Add Label "Custom Web Proxy Settings"
            /// 
            /// Add Field "Host:"
            /// Add Field "Port:"
            /// ------------
            /// Add Field "User name:"
            /// Add Field "Password:"
            /// 
            /// Add Link "Copy from System settings"
            /// Add Link "Clear settings"

            // Add Label "Custom Web Proxy Settings"
            stack.AddChild(new Decorator
            {
                Child = new Label { Content = "Custom Web Proxy Settings", FontWeight = FontWeights.Bold },
                Margin = new Thickness(0, 10, 0, 0),
            });

            Grid fieldContainer;
            stack.AddChild(fieldContainer = new Grid());
            // Column 0 sizes to the labels; column 1 takes all remaining width for the text boxes.
            fieldContainer.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
            fieldContainer.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;

            // Each row is inserted at the current row index, and row is incremented after the
            // row's controls are added, so every field sits on its own row.
            fieldContainer.RowDefinitions.Insert(row, new RowDefinition { Height = GridLength.Auto });

            TextBox editHost; 
            fieldContainer.AddChild(editHost = new TextBox { Margin = new Thickness(3), }.InGrid(1, row));

            IProperty<string> propHostUI = new Property<string>("Settings.Host/UI");
            settings.SetBinding(lifetime, (WebProxySettings s) => s.Hostname, propHostUI);
            PropertyBinding.CreateBidirectional(lifetime, propHostUI, editHost, TextBox.TextProperty);

            // Target makes the underscored access key in the label move focus to the text box.
            fieldContainer.AddChild(new Label { Content = "_Host:", Target = editHost }.InGrid(0, row));
            row++;

            fieldContainer.RowDefinitions.Insert(row, new RowDefinition { Height = GridLength.Auto });

            TextBox editPort;
            fieldContainer.AddChild(editPort = new TextBox { Margin = new Thickness(3), }.InGrid(1, row));

            // The port is kept as an int for the settings and as a string for the text box; the
            // two properties convert into each other through PortToString and StringToPort.
            IProperty<int> propPortIntUI = new Property<int>(lifetime, "Settings.Port/UI");
            IProperty<string> propPortStringUI = new Property<string>(lifetime, "Settings.Port/UI/AsString");
            PropertyBinding.CreateBidirectional(lifetime, propPortIntUI, propPortStringUI,
                PortToString, StringToPort);
            PropertyBinding.CreateBidirectional(lifetime, propPortStringUI, editPort, TextBox.TextProperty);

            // The int side is bound to the settings after the string chain is set up, so a stored
            // port is converted into text as it arrives.
            settings.SetBinding(lifetime, (WebProxySettings s) => s.Port, propPortIntUI);

            fieldContainer.AddChild(new Label { Content = "TCP _Port:", Target = editPort }.InGrid(0, row));
            row++;

            fieldContainer.RowDefinitions.Insert(row, new RowDefinition { Height = GridLength.Auto });

            TextBox editUsername;
            fieldContainer.AddChild(editUsername = new TextBox { Margin = new Thickness(3), }.InGrid(1, row));
            // User name and password bind the text box straight to the setting, without an
            // intermediate property.
            settings.SetBinding(lifetime, (WebProxySettings s) => s.Username, editUsername, TextBox.TextProperty);
            fieldContainer.AddChild(new Label { Content = "User_name:", Target = editUsername }.InGrid(0, row));
            row++;

            fieldContainer.RowDefinitions.Insert(row, new RowDefinition { Height = GridLength.Auto });

            TextBox editPassword;
            fieldContainer.AddChild(editPassword = new TextBox { Margin = new Thickness(3), }.InGrid(1, row));
            settings.SetBinding(lifetime, (WebProxySettings s) => s.Password, editPassword, TextBox.TextProperty);
            fieldContainer.AddChild(new Label { Content = "Pass_word:", Target = editPassword }.InGrid(0, row));
            row++;

            fieldContainer.RowDefinitions.Insert(row, new RowDefinition { Height = GridLength.Auto });

            fieldContainer.AddChild(new TextBlock(new Hyperlink(new Run("Copy values from system Web proxy settings"))) { Margin = new Thickness(3) }.OnEvent(Hyperlink.ClickEvent, () =>
                                                                                                  {
                                                                                                      // Clearing the port text first pushes 0 into the int
                                                                                                      // property, so the copied port is then written from
                                                                                                      // a known state and the text box ends up showing the
                                                                                                      // converted system port, or empty for 0.
                                                                                                      propPortStringUI.Value = "";
                                                                                                      CopyValuesFromSystemSettings(propHostUI, propPortIntUI);
                                                                                                  }).InGrid(1, row));

            row ++;
            fieldContainer.RowDefinitions.Insert(row, new RowDefinition { Height = GridLength.Auto });

            fieldContainer.AddChild(new TextBlock(new Hyperlink(new Run("Clear values"))) { Margin = new Thickness(3) }.OnEvent(Hyperlink.ClickEvent, () =>
                                                                                                                      {
                                                                                                                          // Host and port are reset through their properties,
                                                                                                                          // and user name and password through the bound text
                                                                                                                          // boxes, so every change flows back into the
                                                                                                                          // settings.
                                                                                                                          propHostUI.Value = "";
                                                                                                                          propPortStringUI.Value = "";
                                                                                                                          editUsername.Text = "";
                                                                                                                          editPassword.Text = "";
                                                                                                                      }).InGrid(1, row));
        }

        /// <summary>
        /// Writes the system host and port into the UI properties, which pass them on to the text
        /// boxes and the settings.
        /// </summary>
        static void CopyValuesFromSystemSettings([NotNull] IProperty<string> propHost, [NotNull] IProperty<int> propPort)
        {
            if (propHost == null)
                throw new ArgumentNullException("propHost");
            
            if (propPort == null)
                throw new ArgumentNullException("propPort");

            var proxySettings = ReadSystemProxySettings();

            propHost.Value = proxySettings.A;
            propPort.Value = proxySettings.B;
        }

        [NotNull]
        static JetTuple<string, int> ReadSystemProxySettings()
        {
            using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (settings == null)
                    return JetTuple.Of("", 0);

                object enabled = settings.GetValue("ProxyEnable");
                // ProxyEnable counts only when it is stored as an int that converts to true; any
                // other type counts as disabled.
                bool isEnabled = enabled is int && ((int) enabled).ToBool();
                if (!isEnabled) 
                    return JetTuple.Of("", 0);

                // Either 'subject.com' or 'subject.com:port'
                string value = (settings.GetValue("ProxyServer") as string);
                if (StringUtil.IsEmpty(value))
                    return JetTuple.Of("", 0);

                // Splits at the first colon: "proxy:8080" gives host "proxy" and port 8080, while
                // "proxy" gives host "proxy" and port 0.
                int colonPos = value.IndexOf(':');
                string hostName = colonPos != -1 ? value.Substring(0, colonPos) : value;
                int port = 0;

                // A trailing colon, as in "proxy:", is skipped and leaves port 0; text after the
                // colon that is not a number also leaves 0, because TryParse sets port to 0 when
                // it fails.
                if (colonPos != -1 && colonPos < value.Length - 1 )
                    int.TryParse(value.Substring(colonPos + 1), out port);

                return JetTuple.Of(hostName, port);
            }
        }

        static void InitView_SystemMode(Lifetime lifetime, StackPanel stack)
        {
            Button btnEditSystemWebProxySettings;

            // The Edit button is left-aligned with an indent and opens the Windows proxy settings;
            // nothing on this panel is bound to the stored settings.
            stack.AddChild(new Decorator
                                    {
                                        Child = btnEditSystemWebProxySettings = new Button
                                                                                      {
                                                                                          Content = "_Edit…",
                                                                                          Margin = new Thickness(3),
                                                                                          MinHeight = 23,
                                                                                          MinWidth = 75,
                                                                                      }.OnEvent(ButtonBase.ClickEvent, OpenSystemWebProxySettings),
                                        Margin = Helpers.Controls.IndentA,
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                    });
        }

        static string PortToString(int n)
        {
            // Port 0 is shown as an empty box; other values use N0, so in an English culture 8080
            // shows as "8,080".
            return n == 0 ? "" : n.ToString("N0");
        }

        static int StringToPort(string s)
        {
            if (StringUtil.IsEmpty(s))
                return 0;

            int parsed;
            // AllowThousands and the current culture match the N0 format, so "8,080" parses back
            // to 8080; text that cannot be parsed gives 0.
            int.TryParse(s, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed);
            return parsed;
        }
    }
}
