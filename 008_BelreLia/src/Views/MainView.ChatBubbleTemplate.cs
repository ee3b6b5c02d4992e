/*
 * Builds, in code, the data template for one chat message bubble. The template binds by property
 * name against each item's DataContext. Every item gets both a right-aligned user bubble and a
 * left-aligned assistant bubble in the same grid cell, and the IsUser binding decides which one
 * shows. The assistant bubble also carries an undo row whose badge and buttons switch on IsUndone.
 * Localized strings go through SetLocalized, which runs the LExtension markup extension by hand
 * through the small LocalizedValueTarget service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BelreLia.Views;

/// <summary>
/// AI 对话气泡：用户消息靠右、助手消息靠左。
/// </summary>
public partial class MainView : UserControl
{
    private static readonly IBrush RoleTextBrush = new ImmutableSolidColorBrush(0xFF594AE2);
    private static readonly IBrush DetailTextBrush = new ImmutableSolidColorBrush(0x8A000000);
    private static readonly IBrush DividerBrush = new ImmutableSolidColorBrush(0x1F000000);

    /// <summary>
    /// Both template arguments are ignored, and each call to the lambda builds a new control tree.
    /// The tree takes its data from the inherited DataContext through reflection bindings, so a
    /// misspelled path fails only at runtime.
    /// </summary>
    internal static IDataTemplate CreateChatBubbleTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildChatBubble());

    private static Control BuildChatBubble()
    {
        // Both bubbles go into the same cell of this grid. Their IsUser and !IsUser bindings are
        // opposites, so only one bubble is visible for a given item.
        var bubble = new Grid { Margin = new Thickness(0, 0, 0, 8) };

        var userBubble = CreateBubbleBorder(HorizontalAlignment.Right, "MudPrimaryTintBrush", "IsUser");
        var userContent = new StackPanel { Spacing = 4 };
        var userRole = CreateRoleText();
        userRole.HorizontalAlignment = HorizontalAlignment.Right;
        userContent.Children.Add(userRole);
        userContent.Children.Add(CreateMessageText());
        userContent.Children.Add(CreateDetailText());
        userBubble.Child = userContent;
        bubble.Children.Add(userBubble);

        var assistantBubble = CreateBubbleBorder(HorizontalAlignment.Left, "MudBackgroundGrayBrush", "!IsUser");
        var assistantContent = new StackPanel { Spacing = 4 };

        var messagePanel = new StackPanel { Spacing = 4 };
        // Only the assistant's role, message and detail text follow BubbleOpacity. The divider and
        // undo row sit outside this panel, so they stay at full opacity.
        messagePanel.Bind(Visual.OpacityProperty, new ReflectionBinding("BubbleOpacity"));
        messagePanel.Children.Add(CreateRoleText());
        messagePanel.Children.Add(CreateMessageText());
        messagePanel.Children.Add(CreateDetailText());
        assistantContent.Children.Add(messagePanel);

        var divider = new Border
        {
            Height = 1,
            Background = DividerBrush,
            Margin = new Thickness(0, 3, 0, 1),
        };
        // The divider and the undo row share the HasUndoAction binding, so they appear and
        // disappear together.
        divider.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasUndoAction"));
        assistantContent.Children.Add(divider);

        // The star column lets the badge take the leftover width, and the Auto column pushes the
        // action buttons to the right edge.
        var undoRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        undoRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasUndoAction"));

        var undoneBadge = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 2),
            Background = DividerBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(undoneBadge, 0);
        undoneBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsUndone"));
        var undoneText = new TextBlock
        {
            FontSize = 11,
            Foreground = DetailTextBrush,
        };
        SetLocalized(undoneText, TextBlock.TextProperty, "AiUndone");
        undoneBadge.Child = undoneText;
        undoRow.Children.Add(undoneBadge);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Grid.SetColumn(actions, 1);
        // The two buttons have opposite visibility paths, so one shows at a time: Undo while the
        // action is not undone, and Redo once IsUndone is true, alongside the undone badge.
        actions.Children.Add(CreateActionButton("!IsUndone", "UndoCommand", "AiUndoTooltip", MaterialIconKind.Undo, "AiUndoThis"));
        actions.Children.Add(CreateActionButton("IsUndone", "RedoCommand", "AiRedoTooltip", MaterialIconKind.Redo, "Redo"));
        undoRow.Children.Add(actions);
        assistantContent.Children.Add(undoRow);

        assistantBubble.Child = assistantContent;
        bubble.Children.Add(assistantBubble);

        return bubble;
    }

    private static Border CreateBubbleBorder(HorizontalAlignment alignment, string backgroundKey, string visibilityPath)
    {
        var border = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(8),
            MaxWidth = 180,
            HorizontalAlignment = alignment,
        };
        // The background comes from a resource observable rather than a one-time lookup, so the
        // brush follows changes to the resource, such as a theme switch.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable(backgroundKey));
        // The visibility path may use the leading "!" form, which the binding reads as a negation
        // of the property.
        border.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        return border;
    }

    private static TextBlock CreateRoleText()
    {
        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = RoleTextBrush,
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("RoleText"));
        return text;
    }

    private static TextBlock CreateMessageText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
        return text;
    }

    private static TextBlock CreateDetailText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = DetailTextBrush,
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("Detail"));
        // HasDetail hides the detail line. Without it, an empty detail would still add a row and
        // its 4-pixel spacing to the stack.
        text.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasDetail"));
        return text;
    }

    private static Button CreateActionButton(string visibilityPath, string commandPath, string tooltipKey, MaterialIconKind icon, string textKey)
    {
        var button = new Button
        {
            Height = 26,
            Padding = new Thickness(6, 0, 6, 0),
        };
        button.Classes.Add("mud-btn-text");
        // The command comes from the item's own UndoCommand or RedoCommand, so each bubble acts on
        // its own message.
        button.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        SetLocalized(button, ToolTip.TipProperty, tooltipKey);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(new MaterialIcon
        {
            Kind = icon,
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetLocalized(label, TextBlock.TextProperty, textKey);
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is called directly, outside XAML, so it gets a hand-built provider that
        // reports this target object and property.
        var value = new LExtension(key).ProvideValue(new LocalizedValueTarget(target, property));
        // ProvideValue may return a binding, which keeps the text live when the language changes,
        // or a plain value. Each result needs a different call: a binding handed to SetValue would
        // not be applied as a binding.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// This is a minimal service provider for markup extensions. It answers only
    /// IProvideValueTarget, returning itself, and returns null for every other service type.
    /// </summary>
    private sealed class LocalizedValueTarget : IServiceProvider, IProvideValueTarget
    {
        public LocalizedValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
