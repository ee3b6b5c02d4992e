/*
 * Permission name constants for label printing, grouped by area: API keys, compliance,
 * integrations, print jobs, print records and RFID. Every name is built by string concatenation
 * from GroupName, so renaming GroupName changes every constant in the file.
 */
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Reflection;

namespace Labeling.Permissions;

/// <summary>
/// 标签打印模块权限常量。
/// </summary>
public static class LabelPrintingPermissions
{
    public const string GroupName = "LabelPrinting";

    public static class ApiKeys
    {
        public const string Default = GroupName + ".ApiKeys";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class Compliance
    {
        public const string Default = GroupName + ".Compliance";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        /// <summary>
        /// Beyond CRUD, compliance adds Check and Seal operations, for example
        /// "LabelPrinting.Compliance.Seal".
        /// </summary>
        public const string Check = Default + ".Check";
        public const string Seal = Default + ".Seal";
    }

    public static class Integrations
    {
        public const string Default = GroupName + ".Integrations";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        /// <summary>
        /// Fetch is a name separate from Update, so fetching through an integration can be granted
        /// without edit rights.
        /// </summary>
        public const string Fetch = Default + ".Fetch";
    }

    public static class PrintJobs
    {
        public const string Default = GroupName + ".PrintJobs";
        public const string Create = Default + ".Create";
        /// <summary>
        /// Print jobs have no Update or Delete names; Process is their extra operation.
        /// </summary>
        public const string Process = Default + ".Process";
    }

    public static class PrintRecords
    {
        public const string Default = GroupName + ".PrintRecords";
        public const string Create = Default + ".Create";
    }

    public static class Rfid
    {
        public const string Default = GroupName + ".Rfid";
        /// <summary>
        /// RFID names cover only Allocate, Report and ReadTid, with no CRUD entries.
        /// </summary>
        public const string Allocate = Default + ".Allocate";
        public const string Report = Default + ".Report";
        public const string ReadTid = Default + ".ReadTid";
    }
}
