namespace Labeling.Rfid;

/// <summary>
/// TID 绑定接口拒收原因的字典值。
/// </summary>
public static class RfidTidRejectCodes
{
    /// <summary>TidHex 为空或格式不合法。</summary>
    public const string InvalidHex = "InvalidHex";

    /// <summary>入参 Epc 已被别的记录占用。</summary>
    public const string DuplicateEpc = "DuplicateEpc";

    /// <summary>TID 已绑到别的 EPC，防同一芯片绑两条记录。</summary>
    public const string DuplicateTid = "DuplicateTid";

    /// <summary>EPC 与 TID 都查不到台账记录。</summary>
    public const string RecordNotFound = "RecordNotFound";

    /// <summary>命中记录已有不同 TID，且客户端未确认覆盖。</summary>
    public const string TidTaken = "TidTaken";
}
