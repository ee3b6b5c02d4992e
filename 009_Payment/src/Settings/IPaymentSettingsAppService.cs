/*
 * Reads and saves the whole payment configuration as one PaymentSettingsDto.
 */
using Volo.Abp.Application.Services;

namespace Payment.Settings;

public interface IPaymentSettingsAppService : IApplicationService
{
    Task<PaymentSettingsDto> GetAsync();

    Task UpdateAsync(PaymentSettingsDto input);
}
