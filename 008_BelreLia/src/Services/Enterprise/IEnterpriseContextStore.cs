using System;

namespace BelreLia.Services.Enterprise;

/// <summary>
/// The enterprise whose space the user works in. Null id means the personal space. The remote
/// service authenticator sends the id as X-Enterprise-Id on every call.
/// </summary>
public interface IEnterpriseContextStore
{
    Guid? CurrentEnterpriseId { get; }

    /// <summary>
    /// Empty in the personal space.
    /// </summary>
    string CurrentEnterpriseName { get; }

    /// <summary>
    /// True while an enterprise is selected.
    /// </summary>
    bool IsEnterpriseSpace { get; }

    /// <summary>
    /// Raised when the selected enterprise changes, not when only its name does.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// A null id switches back to the personal space.
    /// </summary>
    void Switch(Guid? enterpriseId, string? name);
}
