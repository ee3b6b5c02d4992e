using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Labeling.DesignerTickets;

/// <summary>
/// 设计器启动票据：外部系统签发一次性票据，设计器启动时兑换出要打开的标签与要填的数据。
/// </summary>
public interface IDesignerTicketAppService : IApplicationService
{
    /// <summary>
    /// A ticket can be redeemed once; a used or unknown ticket fails.
    /// </summary>
    Task<DesignerTicketContentDto> RedeemAsync(RedeemDesignerTicketInput input);
}

public class RedeemDesignerTicketInput
{
    public string Ticket { get; set; } = default!;
}

/// <summary>
/// The label is found by LabelId, else by category and name.
/// </summary>
public class DesignerTicketContentDto
{
    public Guid? LabelId { get; set; }

    public string? LabelCategory { get; set; }

    public string? LabelName { get; set; }

    public Dictionary<string, string> Data { get; set; } = new();

    public string? CustomerName { get; set; }

    /// <summary>
    /// "print" opens the label to print it; anything else opens it for editing.
    /// </summary>
    public string? Mode { get; set; }

    public bool AutoPrint { get; set; }
}
