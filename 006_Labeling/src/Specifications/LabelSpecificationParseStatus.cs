/*
 * String constants for the parse state of a label specification: pending, parsing, parsed or
 * failed.
 */
namespace Labeling.Specifications;

/// <summary>
/// 标签规范解析状态。
/// </summary>
public static class LabelSpecificationParseStatus
{
    public const string Pending = "Pending";

    public const string Parsing = "Parsing";

    public const string Parsed = "Parsed";

    public const string Failed = "Failed";
}
