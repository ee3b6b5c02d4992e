// Stand-in for the backend's support tickets (003_Support): each user's own tickets and their message
// threads, in memory. The quota follows the module's rules: the free level may not submit tickets
// (Support:0003), a member may have at most SupportConsts.MaxOpenTicketsPerUser unclosed ones
// (Support:0004). The host-side members are not called by the app.
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Membership;
using Membership;
using Support;
using Support.Tickets;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Support;

public sealed class SupportTicketAppService(CurrentCall call, MembershipState membership) : ISupportTicketAppService
{
    private sealed class Ticket
    {
        public required Guid Id { get; init; }
        public required string TicketNo { get; init; }
        public required Guid CreatorUserId { get; init; }
        public required string CreatorUserName { get; init; }
        public required DateTime CreationTime { get; init; }
        public required string Title { get; init; }
        public required string Category { get; init; }
        public required int Priority { get; init; }
        public int Status { get; set; }
        public DateTime LastActivityTime { get; set; }
        public List<SupportTicketMessageDto> Messages { get; } = [];
    }

    private readonly List<Ticket> _tickets = [];
    private int _sequence;

    public Task<SupportTicketQuotaDto> GetMyQuotaAsync()
    {
        var userId = call.Caller.RequireUser().Id;
        lock (_tickets)
        {
            return Task.FromResult(Quota(userId));
        }
    }

    /// <summary>Within the quota: a ticket with status Open whose first message is the content.</summary>
    public Task<SupportTicketDetailDto> CreateAsync(CreateSupportTicketDto input)
    {
        var user = call.Caller.RequireUser();
        var category = SupportTicketCategories.All.FirstOrDefault(c => c.Equals(input.Category?.Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? throw new BusinessException(SupportErrorCodes.InvalidCategory, $"无效的工单分类：{input.Category}");
        if (!SupportTicketPriorities.IsValid(input.Priority))
        {
            throw new BusinessException(SupportErrorCodes.InvalidPriority, $"无效的优先级：{input.Priority}");
        }

        lock (_tickets)
        {
            var quota = Quota(user.Id);
            if (!quota.CanCreate)
            {
                throw new BusinessException(
                    quota.MemberLevel <= MemberLevels.Normal ? SupportErrorCodes.MemberLevelRequired : SupportErrorCodes.TooManyOpenTickets,
                    quota.DenyReason);
            }

            var now = DateTime.UtcNow;
            var ticket = new Ticket
            {
                Id = Guid.NewGuid(), TicketNo = $"T{now:yyyyMMdd}{++_sequence:D4}", CreatorUserId = user.Id, CreatorUserName = user.Name,
                CreationTime = now, LastActivityTime = now, Title = input.Title.Trim(), Category = category, Priority = input.Priority,
                Status = SupportTicketStatuses.Open,
            };
            ticket.Messages.Add(Message(ticket, input.Content.Trim(), user.Id, user.Name, now));
            _tickets.Add(ticket);
            return Task.FromResult(Detail(ticket));
        }
    }

    /// <summary>
    /// Own tickets, newest activity first. Status: that status only; Filter: part of the title,
    /// ticket number or a message. At most SupportConsts.MaxPageSize a page.
    /// </summary>
    public Task<PagedResultDto<SupportTicketDto>> GetMyListAsync(GetMySupportTicketsInput input)
    {
        var userId = call.Caller.RequireUser().Id;
        lock (_tickets)
        {
            var query = _tickets.Where(t => t.CreatorUserId == userId);
            if (input.Status is { } status)
            {
                query = query.Where(t => t.Status == status);
            }

            if (!string.IsNullOrWhiteSpace(input.Filter))
            {
                var filter = input.Filter.Trim();
                query = query.Where(t => t.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                         || t.TicketNo.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                         || t.Messages.Any(m => m.Content.Contains(filter, StringComparison.OrdinalIgnoreCase)));
            }

            var matches = query.OrderByDescending(t => t.LastActivityTime).ToList();
            int take = input.MaxResultCount <= 0 ? SupportConsts.DefaultPageSize : Math.Min(input.MaxResultCount, SupportConsts.MaxPageSize);
            var page = matches.Skip(Math.Max(0, input.SkipCount)).Take(take).Select(t => Fill(new SupportTicketDto(), t)).ToList();
            return Task.FromResult(new PagedResultDto<SupportTicketDto>(matches.Count, page));
        }
    }

    public Task<SupportTicketDetailDto> GetMyDetailAsync(Guid id)
    {
        lock (_tickets)
        {
            return Task.FromResult(Detail(FindOwn(id)));
        }
    }

    /// <summary>A reply to an unclosed ticket; a ticket waiting for the user (Pending) or resolved opens again.</summary>
    public Task<SupportTicketMessageDto> ReplyMyTicketAsync(Guid id, CreateSupportTicketReplyDto input)
    {
        var user = call.Caller.RequireUser();
        lock (_tickets)
        {
            var ticket = FindOwn(id);
            if (ticket.Status == SupportTicketStatuses.Closed)
            {
                throw new BusinessException(SupportErrorCodes.TicketClosed, $"工单 {ticket.TicketNo} 已关闭，不能再回复。");
            }

            var content = input.Content?.Trim();
            if (string.IsNullOrEmpty(content))
            {
                throw new BusinessException(SupportErrorCodes.EmptyReply, "回复内容不能为空。");
            }

            var now = DateTime.UtcNow;
            var message = Message(ticket, content, user.Id, user.Name, now);
            ticket.Messages.Add(message);
            ticket.LastActivityTime = now;
            ticket.Status = SupportTicketStatuses.Open;
            return Task.FromResult(message);
        }
    }

    public Task CloseMyTicketAsync(Guid id)
    {
        lock (_tickets)
        {
            var ticket = FindOwn(id);
            ticket.Status = SupportTicketStatuses.Closed;
            ticket.LastActivityTime = DateTime.UtcNow;
            return Task.CompletedTask;
        }
    }

    public Task<PagedResultDto<SupportTicketDto>> GetListAsync(GetSupportTicketsInput input) => throw new NotSupportedException();

    public Task<SupportTicketDetailDto> GetDetailAsync(Guid id) => throw new NotSupportedException();

    public Task<SupportTicketMessageDto> ReplyAsync(Guid id, CreateSupportTicketReplyDto input) => throw new NotSupportedException();

    public Task<SupportTicketDto> UpdateStatusAsync(Guid id, UpdateSupportTicketStatusDto input) => throw new NotSupportedException();

    public Task<SupportTicketStatsDto> GetStatsAsync() => throw new NotSupportedException();

    private SupportTicketQuotaDto Quota(Guid userId)
    {
        int level = membership.LevelOf(userId);
        int open = _tickets.Count(t => t.CreatorUserId == userId && t.Status != SupportTicketStatuses.Closed);
        var quota = new SupportTicketQuotaDto
        {
            MemberLevel = level, MemberLevelDisplayName = MemberLevels.GetDisplayName(level), OpenCount = open,
            MaxOpenCount = SupportConsts.MaxOpenTicketsPerUser,
        };
        quota.CanCreate = level > MemberLevels.Normal && open < quota.MaxOpenCount;
        quota.DenyReason = level <= MemberLevels.Normal ? $"{quota.MemberLevelDisplayName}不支持提交工单，升级会员后可提交。"
            : !quota.CanCreate ? $"未关闭工单已达上限（{quota.MaxOpenCount} 个），请先关闭已解决的工单。"
            : null;
        return quota;
    }

    private Ticket FindOwn(Guid id)
    {
        var ticket = _tickets.FirstOrDefault(t => t.Id == id)
                     ?? throw RemoteError.NotFound(SupportErrorCodes.TicketNotFound, $"There is no support ticket with id {id}.");
        return ticket.CreatorUserId == call.Caller.RequireUser().Id
            ? ticket
            : throw new BusinessException(SupportErrorCodes.NotTicketOwner, "无权操作该工单。");
    }

    private static SupportTicketMessageDto Message(Ticket ticket, string content, Guid authorId, string authorName, DateTime time) => new()
    {
        Id = Guid.NewGuid(), TicketId = ticket.Id, Content = content, IsFromAdmin = false, AuthorUserId = authorId,
        AuthorDisplayName = authorName, CreationTime = time,
    };

    private static SupportTicketDetailDto Detail(Ticket ticket)
    {
        var detail = Fill(new SupportTicketDetailDto(), ticket);
        detail.Messages = ticket.Messages.OrderBy(m => m.CreationTime).ToList();
        return detail;
    }

    private static T Fill<T>(T dto, Ticket ticket) where T : SupportTicketDto
    {
        var last = ticket.Messages.LastOrDefault();
        dto.Id = ticket.Id;
        dto.TicketNo = ticket.TicketNo;
        dto.Title = ticket.Title;
        dto.Category = ticket.Category;
        dto.Priority = ticket.Priority;
        dto.Status = ticket.Status;
        dto.CreatorUserId = ticket.CreatorUserId;
        dto.CreatorUserName = ticket.CreatorUserName;
        dto.Origin = TicketOrigins.Client;
        dto.CreationTime = ticket.CreationTime;
        dto.LastActivityTime = ticket.LastActivityTime;
        dto.MessageCount = ticket.Messages.Count;
        dto.LastMessagePreview = last == null ? null
            : last.Content.Length <= SupportConsts.MaxPreviewLength ? last.Content : last.Content[..SupportConsts.MaxPreviewLength];
        return dto;
    }
}
