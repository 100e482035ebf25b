/*
 * Turns the sections and nodes of a template session into WinUI controls and menus. BuildPage
 * walks the session's sections and adds a translated header for each, followed by one row per node
 * from BuildRow. BuildRow picks a control by node type and reads current values through
 * ScorpioPlayer2027TemplateSession.GetValue. User edits are not stored here; they go out through
 * the onAction callback as Navigate, Setting, Invoke or OpenUrl actions. BuildMenu renders a
 * template into a MenuFlyout and recurses into PageGroup nodes by rendering a fresh session for
 * each nested page key, down to a fixed depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace WelnoVik
{
    /// <summary>
    /// Renders ScorpioPlayer2027 template sessions with WinUI controls.
    /// </summary>
    public static class ScorpioPlayer2027TemplateUI
    {
        /// <summary>
        /// Each brush property builds a new SolidColorBrush on every access, so no two controls
        /// share a brush instance.
        /// </summary>
        static SolidColorBrush Bg { get { return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x11, 0x17, 0x22)); } }
        static SolidColorBrush Fg { get { return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xCC, 0xD6, 0xE0)); } }
        static SolidColorBrush Dim { get { return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x5D, 0x6B, 0x84)); } }
        static SolidColorBrush Accent { get { return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x4C, 0x9A, 0xFF)); } }

        /// <summary>
        /// Settings page: each section header followed by its rows.
        /// </summary>
        public static UIElement BuildPage(ScorpioPlayer2027TemplateSession session, Action<ScorpioPlayer2027TemplateAction> onAction)
        {
            StackPanel stack = new StackPanel { Spacing = 2, Padding = new Thickness(4, 4, 4, 12) };
            foreach (string section in session.Sections())
            {
                // A section with an empty name gets no header, but its rows are still added under
                // the previous content.
                if (!string.IsNullOrEmpty(section))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = ScorpioPlayer2027Templates.Translate(section),
                        FontSize = 12,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        Foreground = Accent,
                        Margin = new Thickness(2, 12, 2, 6),
                        TextWrapping = TextWrapping.Wrap
                    });
                }
                foreach (ScorpioPlayer2027Node node in session.ItemsOfSection(section))
                {
                    UIElement row = BuildRow(node, onAction);
                    if (row != null)
                    {
                        stack.Children.Add(row);
                    }
                }
            }
            // The placeholder text is shown only when no section produced either a header or a
            // row.
            if (stack.Children.Count == 0)
            {
                stack.Children.Add(new TextBlock { Text = "No rows on this page.", Foreground = Dim, Margin = new Thickness(4, 8, 4, 8), TextWrapping = TextWrapping.Wrap });
            }
            return stack;
        }

        public static UIElement BuildRow(ScorpioPlayer2027Node node, Action<ScorpioPlayer2027TemplateAction> onAction)
        {
            // Separators are tested before the type, so a separator node becomes a thin line
            // whatever its Type holds.
            if (node.IsSeparator)
            {
                return new Border { Height = 1, Background = Dim, Opacity = 0.35, Margin = new Thickness(2, 6, 2, 6) };
            }
            // A null type becomes empty so the string tests below cannot throw. An empty type
            // reaches the fallback unless node.Handler is set.
            string type = node.Type ?? "";
            // The checks run in order and the first match wins. For example, a PageGroup node that
            // also has a Handler becomes a navigation button, not an invoke button.
            if (type == "PageGroup" || type.EndsWith("DisclosureIndicator", StringComparison.Ordinal) || type == "NavigationLink")
            {
                Button nav = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Bg, Padding = new Thickness(8, 8, 8, 8), Tag = node };
                StackPanel navContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                navContent.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 14, Foreground = Dim });
                navContent.Children.Add(new TextBlock { Text = node.Text, FontSize = 13, Foreground = Fg, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                nav.Content = navContent;
                nav.Click += delegate { onAction(ScorpioPlayer2027TemplateAction.Navigate(node)); };
                return nav;
            }
            if (type == "ToggleSwitch" || type == "Switch")
            {
                // The stored value, or the default when nothing is stored, is compared with "True"
                // ignoring case. Any other text, including null, shows the switch as off.
                bool checkedState = string.Equals(ScorpioPlayer2027TemplateSession.GetValue(node.Key, node.DefaultValue, ItemStoreScope.Local), "True", StringComparison.OrdinalIgnoreCase);
                // Template title + off-on switch only: no on/off words.
                ToggleSwitch toggle = new ToggleSwitch
                {
                    Header = node.Text,
                    OnContent = "",
                    OffContent = "",
                    IsOn = checkedState,
                    FontSize = 13,
                    Foreground = Fg,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(2, 2, 2, 2)
                };
                // Reports the new state as the string "True" or "False" through the callback.
                toggle.Toggled += delegate
                {
                    string value = toggle.IsOn ? "True" : "False";
                    onAction(ScorpioPlayer2027TemplateAction.Setting(node, value));
                };
                return toggle;
            }
            if (type == "Slider")
            {
                double current;
                // The TryParse result is ignored, so a missing or unparsable value leaves current
                // at 0. Parsing uses the current culture.
                double.TryParse(ScorpioPlayer2027TemplateSession.GetValue(node.Key, node.DefaultValue, ItemStoreScope.Local), out current);
                StackPanel box = new StackPanel { Spacing = 2, Margin = new Thickness(2, 4, 2, 4) };
                box.Children.Add(new TextBlock { Text = node.Text, FontSize = 12, Foreground = Fg });
                // The range is fixed at 0 to 100, so a stored 150 shows as 100 and -5 shows as 0.
                // Value is set before ValueChanged is attached, so building the row reports
                // nothing.
                Slider slider = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 1, Value = Math.Clamp(current, 0, 100) };
                TextBlock readout = new TextBlock { Text = ((int)slider.Value).ToString(), FontSize = 11, Foreground = Dim };
                // The value is truncated to an int for both the readout and the reported string,
                // so 42.7 gives "42".
                slider.ValueChanged += delegate { readout.Text = ((int)slider.Value).ToString(); onAction(ScorpioPlayer2027TemplateAction.Setting(node, ((int)slider.Value).ToString())); };
                box.Children.Add(slider);
                box.Children.Add(readout);
                return box;
            }
            if (type == "MultiValue" || type == "MultiValueEXT" || type == "RadioButton")
            {
                StackPanel box = new StackPanel { Spacing = 2, Margin = new Thickness(2, 4, 2, 4) };
                box.Children.Add(new TextBlock { Text = node.Text, FontSize = 12, Foreground = Fg });
                ComboBox combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 12 };
                int selectedIndex = -1;
                // The loop does not stop at the first match, so the last entry that matches the
                // stored value is selected. The default entry is taken only while nothing is
                // selected yet, so a stored value before the default in the list still wins.
                for (int i = 0; i < node.Values.Count; i++)
                {
                    ScorpioPlayer2027NodeValue value = node.Values[i];
                    combo.Items.Add(new ComboBoxItem { Content = value.Text, Tag = value.Key, IsEnabled = value.Enabled });
                    // Example: the entries are A, B and C, the default is A and the stored value
                    // is C. At i=0 the default matches, giving 0; at i=2 the stored value matches,
                    // giving 2; C is selected. The stored value is read again for every entry.
                    if ((selectedIndex < 0 && string.Equals(value.Key, node.DefaultValue, StringComparison.OrdinalIgnoreCase))
                        || string.Equals(ScorpioPlayer2027TemplateSession.GetValue(node.Key, node.DefaultValue, ItemStoreScope.Local), value.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                    }
                }
                // When nothing matches, the first entry is selected; an empty list gets -1. This
                // runs before SelectionChanged is attached, so the initial selection emits no
                // action.
                combo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : (combo.Items.Count > 0 ? 0 : -1);
                combo.SelectionChanged += delegate
                {
                    ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                    if (item != null)
                    {
                        // The reported value is the entry's key held in Tag, not its displayed
                        // text. Items without a string Tag report nothing.
                        string key = item.Tag as string;
                        if (key != null)
                        {
                            onAction(ScorpioPlayer2027TemplateAction.Setting(node, key));
                        }
                    }
                };
                box.Children.Add(combo);
                return box;
            }
            if (type == "TextBox" || type == "TextBoxWithLabel")
            {
                StackPanel box = new StackPanel { Spacing = 2, Margin = new Thickness(2, 4, 2, 4) };
                box.Children.Add(new TextBlock { Text = node.Text, FontSize = 12, Foreground = Fg });
                TextBox text = new TextBox
                {
                    Text = ScorpioPlayer2027TemplateSession.GetValue(node.Key, node.DefaultValue, ItemStoreScope.Local),
                    PlaceholderText = string.IsNullOrEmpty(node.Placeholder) ? node.Text : node.Placeholder,
                    FontSize = 12
                };
                // Reports on every focus loss, even when the text is unchanged. Text typed without
                // leaving the box is not reported.
                text.LostFocus += delegate { onAction(ScorpioPlayer2027TemplateAction.Setting(node, text.Text)); };
                box.Children.Add(text);
                return box;
            }
            // This is tested before NativeHandler, so a RuntimeConfig type that also has a Handler
            // renders without the handler caption.
            if (type.StartsWith("RuntimeConfig", StringComparison.Ordinal))
            {
                Button cfg = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Bg, Padding = new Thickness(8, 8, 8, 8), Tag = node };
                StackPanel content = new StackPanel { Spacing = 2 };
                content.Children.Add(new TextBlock { Text = node.Text, FontSize = 13, Foreground = Fg, TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrEmpty(node.Subtitle))
                {
                    content.Children.Add(new TextBlock { Text = node.Subtitle, FontSize = 11, Foreground = Dim, TextWrapping = TextWrapping.Wrap });
                }
                cfg.Content = content;
                cfg.Click += delegate { onAction(ScorpioPlayer2027TemplateAction.Invoke(node)); };
                return cfg;
            }
            // Matches on a type substring or on any non-empty Handler, so a node of any other type
            // that has a Handler becomes an invoke button.
            if (type.IndexOf("NativeHandler", StringComparison.Ordinal) >= 0 || !string.IsNullOrEmpty(node.Handler))
            {
                Button invoke = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Bg, Padding = new Thickness(8, 8, 8, 8), Tag = node };
                StackPanel content = new StackPanel { Spacing = 2 };
                StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(new FontIcon { Glyph = "\uE768", FontSize = 13, Foreground = Dim });
                header.Children.Add(new TextBlock { Text = node.Text, FontSize = 13, Foreground = Fg, TextWrapping = TextWrapping.Wrap });
                content.Children.Add(header);
                // The caption shows the handler name, or the type when Handler is empty.
                string handlerText = string.IsNullOrEmpty(node.Handler) ? type : node.Handler;
                content.Children.Add(new TextBlock { Text = handlerText, FontSize = 10, Foreground = Dim });
                invoke.Content = content;
                invoke.Click += delegate { onAction(ScorpioPlayer2027TemplateAction.Invoke(node)); };
                return invoke;
            }
            // Fallback: label row with its type
            StackPanel fallback = new StackPanel { Spacing = 2, Margin = new Thickness(4, 4, 4, 4) };
            fallback.Children.Add(new TextBlock { Text = node.Text, FontSize = 13, Foreground = Fg, TextWrapping = TextWrapping.Wrap });
            // The caption shows the type, or the node key when the type is empty.
            fallback.Children.Add(new TextBlock { Text = type.Length == 0 ? node.Key : type, FontSize = 10, Foreground = Dim, TextWrapping = TextWrapping.Wrap });
            return fallback;
        }

        /// <summary>Context menu built from template sections.</summary>
        public static MenuFlyout BuildMenu(string templateName, Action<ScorpioPlayer2027TemplateAction> onAction)
        {
            MenuFlyout menu = new MenuFlyout();
            // An empty page key marks the top level, where each section becomes its own submenu.
            AddMenuSection(menu.Items, templateName, "", onAction, 0);
            return menu;
        }

        static void AddMenuSection(System.Collections.Generic.IList<MenuFlyoutItemBase> into, string templateName, string pageKey, Action<ScorpioPlayer2027TemplateAction> onAction, int depth)
        {
            // The top level is depth 0. Nested pages are rendered through depth 4, and depth 5
            // returns nothing, which ends recursion through PageGroups that point at each other.
            if (depth > 4)
            {
                return;
            }
            // Each level renders its own session for its page key, so nested menus share no
            // session state with their parent.
            ScorpioPlayer2027TemplateSession session = new ScorpioPlayer2027TemplateSession();
            // A failed render adds nothing, and the caller then drops the empty submenu.
            if (!session.Render(templateName, pageKey, 0))
            {
                return;
            }
            foreach (string section in session.Sections())
            {
                // At the top level, sections become submenus; on nested pages, items are added
                // directly into the parent's submenu.
                if (pageKey.Length == 0)
                {
                    MenuFlyoutSubItem group = new MenuFlyoutSubItem { Text = ScorpioPlayer2027Templates.Translate(section) };
                    AddMenuItems(group.Items, session, section, templateName, onAction, depth);
                    // Sections that produced no items are left out of the menu.
                    if (group.Items.Count > 0)
                    {
                        into.Add(group);
                    }
                }
                else
                {
                    AddMenuItems(into, session, section, templateName, onAction, depth);
                }
            }
        }

        static void AddMenuItems(System.Collections.Generic.IList<MenuFlyoutItemBase> into, ScorpioPlayer2027TemplateSession session, string section, string templateName, Action<ScorpioPlayer2027TemplateAction> onAction, int depth)
        {
            foreach (ScorpioPlayer2027Node node in session.ItemsOfSection(section))
            {
                if (node.IsSeparator)
                {
                        into.Add(new MenuFlyoutSeparator());
                }
                else if (node.Type == "PageGroup" && !string.IsNullOrEmpty(node.Path))
                {
                    MenuFlyoutSubItem sub = new MenuFlyoutSubItem { Text = node.Text };
                    // The key is built relative to the current page. For example, page "audio/"
                    // and path "eq" give "audio/eq". At the top level the path is used as it is.
                    string key = string.IsNullOrEmpty(session.PageKey) ? node.Path : session.PageKey.TrimEnd('/') + "/" + node.Path;
                    AddMenuSection(sub.Items, templateName, key, onAction, depth + 1);
                    // A nested page with no items is omitted, whether because of a failed render,
                    // the depth limit or an empty page.
                    if (sub.Items.Count > 0)
                    {
                        into.Add(sub);
                    }
                }
                else
                {
                    MenuFlyoutItem item = new MenuFlyoutItem { Text = node.Text, Tag = node };
                    // Handler takes priority over Url. An item with neither is still added, but
                    // clicking it does nothing.
                    if (!string.IsNullOrEmpty(node.Handler))
                    {
                        item.Click += delegate { onAction(ScorpioPlayer2027TemplateAction.Invoke(node)); };
                    }
                    else if (!string.IsNullOrEmpty(node.Url))
                    {
                        item.Click += delegate { onAction(ScorpioPlayer2027TemplateAction.OpenUrl(node)); };
                    }
                    into.Add(item);
                }
            }
        }

        /// <summary>Load playermenu template and return a session for diagnostics.</summary>
        public static ScorpioPlayer2027TemplateSession RenderPlayerMenu(string playermenuJson)
        {
            ScorpioPlayer2027TemplateSession session = new ScorpioPlayer2027TemplateSession();
            // EnsurePlayerMenu is tried only when the template is not already present. If it
            // fails, an unrendered session is returned rather than null.
            if (!ScorpioPlayer2027Templates.Has("playermenu.json")
                && !ScorpioPlayer2027Templates.EnsurePlayerMenu(playermenuJson))
            {
                return session;
            }
            // The Render result is not checked, so the session is returned whether or not
            // rendering succeeded.
            session.Render("playermenu.json", "", -1);
            return session;
        }

        /// <summary>
        /// Number of rows a template renders across all its sections.
        /// </summary>
        public static int CountMenuRows(string templateName)
        {
            ScorpioPlayer2027TemplateSession session = new ScorpioPlayer2027TemplateSession();
            if (!session.Render(templateName, "", -1))
            {
                // Returning -1 lets callers tell a failed render apart from a template that
                // renders zero rows.
                return -1;
            }
            int rows = 0;
            foreach (string section in session.Sections())
            {
                // Counts every node a section holds, separators included, since ItemsOfSection can
                // return separator nodes.
                rows += session.ItemsOfSection(section).Count;
            }
            return rows;
        }
    }
}
