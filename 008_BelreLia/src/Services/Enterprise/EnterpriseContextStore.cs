/*
 * Holds the selected enterprise, or none. It raises Changed only when the selection moves to a
 * different enterprise or between an enterprise and none.
 */
using System;

namespace BelreLia.Services.Enterprise;

public sealed class EnterpriseContextStore : IEnterpriseContextStore
{
    private Guid? _id;
    private string _name = string.Empty;

    public Guid? CurrentEnterpriseId => _id;

    public string CurrentEnterpriseName => _name;

    public bool IsEnterpriseSpace => _id.HasValue;

    public event EventHandler? Changed;

    public void Switch(Guid? enterpriseId, string? name)
    {
        // wasSupport is true when the old and new IDs are both null or equal. The name still
        // updates in that case, but no event fires.
        var wasSupport = _id.HasValue == enterpriseId.HasValue && (!_id.HasValue || _id.GetValueOrDefault() == enterpriseId.GetValueOrDefault());
        _id = enterpriseId;
        _name = enterpriseId.HasValue ? name ?? string.Empty : string.Empty;

        if (wasSupport)
        {
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
