/*
 * Static presentation values shared by every EnterpriseDialog instance: text brushes, chip style
 * class names, and the assignable role options, which are computed once from EnterpriseRoles.All
 * with "Owner" filtered out.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BelreLia;
using BelreLia.Controls;
using BelreLia.Services;
using Enterprise;
using FontManagement;
using Membership;

namespace BelreLia.Views;

public partial class EnterpriseDialog : UserControl, IOverlayPageEnter
{
    private static readonly IBrush TextPrimary = new SolidColorBrush(Color.Parse("#424242"));
    /// <summary>
    /// ARGB hex: alpha 0x8A (138 of 255, about 54% opacity) applied to black.
    /// </summary>
    private static readonly IBrush TextSecondary = new SolidColorBrush(Color.Parse("#8A000000"));
    private static readonly IBrush TextMuted = new SolidColorBrush(Color.Parse("#666666"));
    /// <summary>
    /// Seven chip style class names.
    /// </summary>
    private static readonly string[] ChipColorClasses = ["eg-chip-primary", "eg-chip-warning", "eg-chip-info", "eg-chip-success", "eg-chip-danger", "eg-chip-dark", "eg-chip-default"];

    /// <summary>邀请/子用户可指派的角色（排除 owner）。</summary>
    private static readonly RoleOption[] AssignableRoles = Enterprise.EnterpriseRoles.All
        .Where(r => r != "Owner")
        .Select(r => new RoleOption(r, Enterprise.EnterpriseRoles.GetDisplayName(r)))
        .ToArray();
}
