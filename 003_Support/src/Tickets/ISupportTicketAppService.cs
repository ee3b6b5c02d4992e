using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Support.Tickets;

/// <summary>
/// Members named My act for the current tenant admin on their own tickets; the others are host-side
/// and cover all tickets.
/// </summary>
public interface ISupportTicketAppService : IApplicationService, IRemoteService
{
    /// <summary>
    /// Used ticket quota for the current tenant admin.
    /// </summary>
    Task<SupportTicketQuotaDto> GetMyQuotaAsync();

    /// <summary>
    /// Tenant admins submit a support ticket.
    /// </summary>
    Task<SupportTicketDetailDto> CreateAsync(CreateSupportTicketDto input);

    /// <summary>List the current tenant admin's own tickets, paginated.</summary>
    Task<PagedResultDto<SupportTicketDto>> GetMyListAsync(GetMySupportTicketsInput input);

    /// <summary>Read a tenant admin's own ticket together with its thread.</summary>
    Task<SupportTicketDetailDto> GetMyDetailAsync(Guid id);

    /// <summary>
    /// Tenant admin replies to their own ticket.
    /// </summary>
    Task<SupportTicketMessageDto> ReplyMyTicketAsync(Guid id, CreateSupportTicketReplyDto input);

    /// <summary>
    /// Closes a ticket belonging to the current tenant admin.
    /// </summary>
    Task CloseMyTicketAsync(Guid id);

    /// <summary>
    /// Host-side list of tickets.
    /// </summary>
    Task<PagedResultDto<SupportTicketDto>> GetListAsync(GetSupportTicketsInput input);

    /// <summary>Host-side detail loader.</summary>
    Task<SupportTicketDetailDto> GetDetailAsync(Guid id);

    /// <summary>
    /// Host-side reply to a ticket.
    /// </summary>
    Task<SupportTicketMessageDto> ReplyAsync(Guid id, CreateSupportTicketReplyDto input);

    /// <summary>
    /// Host-side status update of a ticket.
    /// </summary>
    Task<SupportTicketDto> UpdateStatusAsync(Guid id, UpdateSupportTicketStatusDto input);

    /// <summary>
    /// Host-side statistics across all tickets, for staff.
    /// </summary>
    Task<SupportTicketStatsDto> GetStatsAsync();
}
