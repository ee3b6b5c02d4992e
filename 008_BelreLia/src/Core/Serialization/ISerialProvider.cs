namespace BelreLia.Core.Serialization;

/// <summary>
/// 把序号下标换成显示值，或从显示值反推下标（十进制 / 其他进制各一个实现）。
/// </summary>
public interface ISerialProvider
{
    string GetValue(long index, SerialConfig c);

    long ParseIndex(string value, SerialConfig c);
}
