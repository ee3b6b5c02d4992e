using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Support.Feedback;

/// <summary>
/// 公开反馈 API（匿名）：供官方网站「反馈/建议」页面提交信息。
/// </summary>
public interface IPublicSupportFeedbackAppService : IApplicationService
{
    /// <summary>提交反馈，返回反馈编号与工单号。</summary>
    Task<CreateSupportFeedbackResult> SubmitAsync(CreateSupportFeedbackInput input);
}
