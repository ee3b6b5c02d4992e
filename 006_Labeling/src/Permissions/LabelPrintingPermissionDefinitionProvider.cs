/*
 * Registers the LabelPrinting permission group with six parent permissions: Integrations,
 * PrintRecords, PrintJobs, ApiKeys, Compliance and Rfid. Each parent has children for its own
 * actions. Every display name resolves through LabelPrintingResource via L, and generic keys like
 * Permission:Create are reused under several parents.
 */
using Labeling.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace Labeling.Permissions;

/// <summary>
/// 标签打印后台权限定义。
///
/// 设计理念：配置权限 > 功能权限 > 业务权限。
/// - 配置级（Integrations / ApiKeys / Compliance）：动"怎么取数/鉴权/合规校验"。
/// - 功能级（PrintJobs / PrintRecords）：动"发起打印/查看打印记录"。
/// - 业务级（Rfid）：细粒度资源语义（分配/上报/读芯片），比端点权限更直观。
///
/// Fetch 单独拆出来：上游接口是统一开放还是按角色可见。
/// </summary>
public class LabelPrintingPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup("LabelPrinting", L("Permission:LabelPrinting"));

        var integrations = group.AddPermission("LabelPrinting.Integrations", L("Permission:Integrations"));
        integrations.AddChild("LabelPrinting.Integrations.Create", L("Permission:Create"));
        integrations.AddChild("LabelPrinting.Integrations.Update", L("Permission:Update"));
        integrations.AddChild("LabelPrinting.Integrations.Delete", L("Permission:Delete"));
        // Fetch is a separate child from Create, Update and Delete. A role can therefore be
        // granted pulling data through an integration without being able to edit its
        // configuration.
        integrations.AddChild("LabelPrinting.Integrations.Fetch", L("Permission:Fetch"));

        var printRecords = group.AddPermission("LabelPrinting.PrintRecords", L("Permission:PrintRecords"));
        // Print records get only a Create child in this provider.
        printRecords.AddChild("LabelPrinting.PrintRecords.Create", L("Permission:Create"));

        var printJobs = group.AddPermission("LabelPrinting.PrintJobs", L("Permission:PrintJobs"));
        printJobs.AddChild("LabelPrinting.PrintJobs.Create", L("Permission:Create"));
        // Process is a separate grant from Create, so queuing jobs and processing them can be
        // given to different roles.
        printJobs.AddChild("LabelPrinting.PrintJobs.Process", L("Permission:Process"));

        var apiKeys = group.AddPermission("LabelPrinting.ApiKeys", L("Permission:ApiKeys"));
        apiKeys.AddChild("LabelPrinting.ApiKeys.Create", L("Permission:Create"));
        apiKeys.AddChild("LabelPrinting.ApiKeys.Update", L("Permission:Update"));
        apiKeys.AddChild("LabelPrinting.ApiKeys.Delete", L("Permission:Delete"));

        var compliance = group.AddPermission("LabelPrinting.Compliance", L("Permission:Compliance"));
        compliance.AddChild("LabelPrinting.Compliance.Create", L("Permission:Create"));
        compliance.AddChild("LabelPrinting.Compliance.Update", L("Permission:Update"));
        compliance.AddChild("LabelPrinting.Compliance.Delete", L("Permission:Delete"));
        // Check and Seal use their own display keys, ComplianceCheck and ComplianceSeal, rather
        // than the shared generic ones.
        compliance.AddChild("LabelPrinting.Compliance.Check", L("Permission:ComplianceCheck"));
        compliance.AddChild("LabelPrinting.Compliance.Seal", L("Permission:ComplianceSeal"));

        var rfid = group.AddPermission("LabelPrinting.Rfid", L("Permission:Rfid"));
        // Rfid has no create, update or delete children; its three children are named after
        // specific actions.
        rfid.AddChild("LabelPrinting.Rfid.Allocate", L("Permission:RfidAllocate"));
        rfid.AddChild("LabelPrinting.Rfid.Report", L("Permission:RfidReport"));
        rfid.AddChild("LabelPrinting.Rfid.ReadTid", L("Permission:RfidReadTid"));
    }

    /// <summary>
    /// Because keys like Permission:Create are reused across parents, changing that one resource
    /// entry relabels every parent's child.
    /// </summary>
    private static LocalizableString L(string name) =>
        LocalizableString.Create<LabelPrintingResource>(name);
}
