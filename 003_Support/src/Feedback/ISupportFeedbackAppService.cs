/*
 * Admin contract for reviewing website feedback (paged listing, single fetch, and updating status
 * with a note), along with the length caps that the feedback DTOs apply through StringLength
 * attributes.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Support.Feedback;

/// <summary>反馈管理（需授权）：管理员在后台处理反馈。</summary>
public interface ISupportFeedbackAppService : IApplicationService
{
    Task<PagedResultDto<SupportFeedbackDto>> GetListAsync(GetSupportFeedbackInput input);
    Task<SupportFeedbackDto> GetAsync(Guid id);
    Task<SupportFeedbackDto> UpdateAsync(Guid id, UpdateSupportFeedbackInput input);
}

/// <summary>
/// MaxNoteLength 1000 bounds the admin note on update; the other caps bound the public submission
/// fields.
/// </summary>
public static class SupportFeedbackConsts
{
    public const int MaxKindLength = 32;
    public const int MaxTitleLength = 200;
    public const int MaxContentLength = 4000;
    public const int MaxContactLength = 128;
    public const int MaxPathLength = 256;
    public const int MaxLanguageLength = 16;
    public const int MaxIpLength = 64;
    public const int MaxUserAgentLength = 256;
    public const int MaxNoteLength = 1000;

    /// <summary>反馈摘要分段标记。</summary>
    public const string ContextDivider = "——— 反馈信息 ———";
}
