/*
 * Builds, in code, the visual tree for one field row in the data panel, with a name column, a
 * value column and an action column. Each text column pairs a read-only TextBlock, shown while
 * IsViewing, with an underlined TextBox, shown while IsEditing, that edits a draft property
 * two-way. All bindings are reflection bindings resolved by path against the row's data context.
 * Pointer, focus and click events route back to handler methods on the owning DataPanelView, which
 * the builder finds through the XAML service provider.
 */
using System;
using BelreLia.Abp.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BelreLia.Views;

public partial class DataPanelView : UserControl, Controls.IEscapeHost
{
    private partial class FieldRowTemplate
    {
        /// <summary>
        /// The service provider must expose an IRootObjectProvider whose root is a DataPanelView,
        /// or the cast below throws. The returned Border is the whole row.
        /// </summary>
        public static object BuildFieldRow(IServiceProvider serviceProvider)
        {
            var view = (DataPanelView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
            // Handlers fire for events raised on the control itself and for events bubbling up
            // from its children.
            const RoutingStrategies routes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

            // Paths are plain strings looked up by reflection at runtime, so a misspelled path is
            // not caught at compile time.
            ReflectionBinding Bind(string path, BindingMode mode = BindingMode.Default) =>
                new ReflectionBinding(path) { Mode = mode };

            void SetTip(Control target, string key)
            {
                // The localization extension may return a binding, in which case the tip is bound
                // so it can track changes; otherwise the value is set once.
                object tip = new LExtension(key).ProvideValue(serviceProvider);
                if (tip is BindingBase binding)
                    target.Bind(ToolTip.TipProperty, binding);
                else
                    ToolTip.SetTip(target, tip);
            }

            var row = new Border();
            row.Classes.Add("mud-field-row");
            row.BindClass("editing", Bind("IsEditing"), null);
            row.Bind(Visual.IsVisibleProperty, Bind("IsVisible"));
            // The row can take focus only in view mode.
            row.Bind(InputElement.FocusableProperty, Bind("IsViewing"));
            // Because bubbling is included, presses on child controls also reach OnFieldRowClick
            // unless a child handles them first.
            row.AddHandler(InputElement.PointerPressedEvent, view.OnFieldRowClick, routes);
            SetTip(row, "Data:EditFieldTooltip");

            var grid = new Grid();
            row.Child = grid;
            // The Auto column sizes to its button first, then the two star columns split the rest
            // equally, e.g. 400 px left over gives 200 px each.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
            };

            var namePanel = new Panel();
            grid.Children.Add(namePanel);
            Grid.SetColumn(namePanel, 0);
            namePanel.Margin = new Thickness(0, 0, 8, 0);

            var nameText = new TextBlock();
            namePanel.Children.Add(nameText);
            nameText.Classes.Add("mud-field-text");
            nameText.Bind(TextBlock.TextProperty, Bind("Name"));
            // The TextBlock and the underlined TextBox share one Panel cell, and IsViewing and
            // IsEditing decide which is shown.
            nameText.Bind(Visual.IsVisibleProperty, Bind("IsViewing"));

            var nameUnderline = new Border();
            namePanel.Children.Add(nameUnderline);
            nameUnderline.Classes.Add("mud-input-underline");
            nameUnderline.Bind(Visual.IsVisibleProperty, Bind("IsEditing"));

            var nameBox = new TextBox();
            nameUnderline.Child = nameBox;
            nameBox.Classes.Add("mud-input-root");
            nameBox.Classes.Add("mud-src-field-name");
            // TwoWay writes edits into NameDraft, not Name, so the shown name changes only when
            // the view commits the draft.
            nameBox.Bind(TextBox.TextProperty, Bind("NameDraft", BindingMode.TwoWay));
            // Name and value boxes share one lost-focus handler.
            nameBox.AddHandler(InputElement.LostFocusEvent, view.OnFieldDraftLostFocus, routes);
            SetTip(nameBox, "Data:RenameFieldSaveHint");

            var valuePanel = new Panel();
            grid.Children.Add(valuePanel);
            Grid.SetColumn(valuePanel, 1);
            valuePanel.Margin = new Thickness(0, 0, 6, 0);

            var valueText = new TextBlock();
            valuePanel.Children.Add(valueText);
            valueText.Classes.Add("mud-field-value-text");
            valueText.Bind(TextBlock.TextProperty, Bind("CurrentValue"));
            valueText.Bind(Visual.IsVisibleProperty, Bind("IsViewing"));

            var valueUnderline = new Border();
            valuePanel.Children.Add(valueUnderline);
            valueUnderline.Classes.Add("mud-input-underline");
            valueUnderline.Bind(Visual.IsVisibleProperty, Bind("IsEditing"));

            var valueBox = new TextBox();
            valueUnderline.Child = valueBox;
            valueBox.Classes.Add("mud-input-root");
            valueBox.Classes.Add("mud-src-field-value");
            valueBox.Bind(TextBox.TextProperty, Bind("ValueDraft", BindingMode.TwoWay));
            valueBox.AddHandler(InputElement.LostFocusEvent, view.OnFieldDraftLostFocus, routes);

            var deleteButton = new Button();
            grid.Children.Add(deleteButton);
            // The delete and commit buttons both sit in column 2, and their visibility bindings
            // choose which one appears.
            Grid.SetColumn(deleteButton, 2);
            deleteButton.Classes.Add("mud-icon-button");
            deleteButton.Classes.Add("mud-row-action");
            deleteButton.Classes.Add("mud-row-delete");
            deleteButton.Bind(Visual.IsVisibleProperty, Bind("IsViewing"));
            SetTip(deleteButton, "Data:DeleteFieldHeader");
            // Uses the same handler as the variable menu's remove command.
            deleteButton.AddHandler(Button.ClickEvent, view.OnVariableMenuRemove, routes);
            deleteButton.Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 16,
                Height = 16,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
            };

            var commitButton = new Button();
            grid.Children.Add(commitButton);
            Grid.SetColumn(commitButton, 2);
            commitButton.Classes.Add("mud-icon-button");
            commitButton.Bind(Visual.IsVisibleProperty, Bind("IsEditing"));
            SetTip(commitButton, "Data:CommitFieldNameTooltip");
            commitButton.AddHandler(Button.ClickEvent, view.OnFieldCommitEdit, routes);
            commitButton.Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Check,
                Width = 18,
                Height = 18,
            };

            return row;
        }
    }
}
