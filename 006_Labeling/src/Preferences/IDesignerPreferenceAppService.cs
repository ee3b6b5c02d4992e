/*
 * Contract for reading and saving designer preferences; neither method takes a user id.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Preferences;

/// <summary>
/// 设计器偏好服务契约：读取/保存当前登录用户的偏好。
/// </summary>
public interface IDesignerPreferenceAppService : IApplicationService
{
    Task<DesignerPreferenceDto> GetAsync();

    Task UpdateAsync(SaveDesignerPreferenceDto input);
}
