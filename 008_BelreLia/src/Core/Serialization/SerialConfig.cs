/*
 * Holds the settings for one serial sequence. The toolkit generator turns each
 * [ObservableProperty] field into a public property that raises change notifications, and Clone
 * copies every setting into a new instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Core.Serialization;

public partial class SerialConfig : ObservableObject
{
    /// <summary>
    /// Key names the counter: SerialService keeps and saves one next index per Key, so configs
    /// sharing a Key advance one sequence.
    /// </summary>
    [ObservableProperty]
    private string _key = "default";

    [ObservableProperty]
    private string _start = "1";

    [ObservableProperty]
    private long _step = 1;

    [ObservableProperty]
    private string _prefix = "SN-";

    [ObservableProperty]
    private string _suffix = "";

    [ObservableProperty]
    private int _minWidth = 6;

    [ObservableProperty]
    private char _padChar = '0';

    /// <summary>
    /// Ten selects the decimal provider; any other value selects the radix provider.
    /// </summary>
    [ObservableProperty]
    private int _radix = 10;

    [ObservableProperty]
    private bool _ascending = true;

    [ObservableProperty]
    private bool _loop;

    [ObservableProperty]
    private long _loopMax = 999_999;

    public SerialConfig Clone() => new()
    {
        Key = Key,
        Start = Start,
        Step = Step,
        Prefix = Prefix,
        Suffix = Suffix,
        MinWidth = MinWidth,
        PadChar = PadChar,
        Radix = Radix,
        Ascending = Ascending,
        Loop = Loop,
        LoopMax = LoopMax
    };
}
