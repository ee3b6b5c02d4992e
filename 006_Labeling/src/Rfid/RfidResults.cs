namespace Labeling.Rfid;

/// <summary>
/// RFID 记录的编码结果字典值。
/// 用于事后追溯哪个环节写坏了标签。
/// </summary>
public static class RfidResults
{
    /// <summary>
    /// Same spelling as PrintRecordConsts.Results, but a separate dictionary.
    /// </summary>
    public const string Success = "Success";
    public const string Failed = "Failed";
}
