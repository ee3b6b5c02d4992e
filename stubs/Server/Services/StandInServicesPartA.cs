// Stand-in for the backend's module registrations, part A: membership (plans, the entitlement guard
// and point balances), recharge, enterprises and their members, fonts, support tickets, and the
// template assistant with label specifications.
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Enterprise;
using BelreLia.StandIn.Server.Services.Fonts;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.StandIn.Server.Services.Membership;
using BelreLia.StandIn.Server.Services.Payment;
using BelreLia.StandIn.Server.Services.Support;
using Enterprise.Enterprises;
using Enterprise.Members;
using FontManagement.Fonts;
using Labeling.Specifications;
using Labeling.Specifications.Assistant;
using Membership.Entitlements;
using Membership.Membership;
using Payment.Recharge;
using Support.Tickets;

namespace BelreLia.StandIn.Server.Services;

public static class StandInServicesPartA
{
    /// <summary>
    /// Also registers MembershipState (levels and points; SetLevel / GrantPoints for tests) and, as
    /// the same singleton, the IMemberEntitlementGuard every gated service uses.
    /// </summary>
    public static IServiceCollection AddStandInServicesPartA(this IServiceCollection services) =>
        services
            .AddSingleton<MembershipState>()
            .AddSingleton<IMemberEntitlementGuard>(sp => sp.GetRequiredService<MembershipState>())
            .AddSingleton<EnterpriseSpaces>()
            .AddRemoteService<IMembershipPlanAppService, MembershipPlanAppService>()
            .AddRemoteService<IRechargeAppService, RechargeAppService>()
            .AddRemoteService<IEnterpriseAppService, EnterpriseAppService>()
            .AddRemoteService<IEnterpriseMemberAppService, EnterpriseMemberAppService>()
            .AddRemoteService<IFontAppService, FontAppService>()
            .AddRemoteService<ISupportTicketAppService, SupportTicketAppService>()
            .AddRemoteService<ILabelTemplateAssistantAppService, LabelTemplateAssistantAppService>()
            .AddRemoteService<ILabelSpecificationAppService, LabelSpecificationAppService>();
}
