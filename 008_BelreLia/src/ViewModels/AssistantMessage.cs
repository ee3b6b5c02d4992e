/*
 * Holds one chat bubble's content for binding. Text, role and undo depth are fixed at creation,
 * while IsUndone is a generated observable property that also notifies BubbleOpacity.
 */
using BelreLia.Abp.Localization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

/// <summary>AI 回复或用户消息气泡。</summary>
public sealed partial class AssistantMessage : ObservableObject
{
    public bool IsUser { get; init; }

    public string Text { get; init; } = string.Empty;

    public string? Detail { get; init; }

    public int UndoDepth { get; init; }

    public System.Windows.Input.ICommand? UndoCommand { get; set; }

    public System.Windows.Input.ICommand? RedoCommand { get; set; }

    [NotifyPropertyChangedFor(nameof(BubbleOpacity))]
    [ObservableProperty]
    private bool _isUndone;

    /// <summary>
    /// True when either command has been assigned.
    /// </summary>
    public bool HasUndoAction => UndoCommand is not null || RedoCommand is not null;

    /// <summary>
    /// An undone bubble is dimmed to 0.55 opacity; otherwise it is fully opaque.
    /// </summary>
    public double BubbleOpacity => IsUndone ? 0.55 : 1;

    /// <summary>
    /// User bubbles show a localized label, and AI bubbles show the fixed text "AI".
    /// </summary>
    public string RoleText => IsUser ? Loc.T("Msg:AiRoleMe") : "AI";

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
}
