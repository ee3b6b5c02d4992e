/*
 * Data shapes for reading, creating and updating enterprises; MyEnterpriseDto adds the caller's
 * role and seat counts to the base enterprise view.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Enterprise.Enterprises;

public class EnterpriseDto : EntityDto<Guid>
{
    public string Name { get; set; } = string.Empty;

    public Guid OwnerUserId { get; set; }

    public bool PrintApprovalEnabled { get; set; }

    public int? SeatLimit { get; set; }
}

/// <summary>当前用户在某企业里的身份。</summary>
public class MyEnterpriseDto : EnterpriseDto
{
    public string MyRole { get; set; } = string.Empty;

    /// <summary>
    /// Computed from MyRole on each read; a role not in EnterpriseRoles shows as the raw string.
    /// </summary>
    public string MyRoleDisplayName => EnterpriseRoles.GetDisplayName(MyRole);

    public int ActiveSeatCount { get; set; }

    public int PendingInviteCount { get; set; }
}

/// <summary>
/// Only the name is taken at creation; owner, seat limit and print approval are not part of this
/// input.
/// </summary>
public class CreateEnterpriseDto
{
    public string Name { get; set; } = string.Empty;
}

public class UpdateEnterpriseDto
{
    public string Name { get; set; } = string.Empty;

    public bool PrintApprovalEnabled { get; set; }

    public int? SeatLimit { get; set; }
}
