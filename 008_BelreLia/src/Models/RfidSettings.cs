/*
 * Observable RFID tag-writing settings that the UI binds to and that are serialized as JSON.
 * Generated setters raise change events, and the partial change hooks re-raise events for the
 * derived index and flag properties so controls bound to them refresh. The index properties are
 * excluded from JSON, so only the enum and raw values persist. Clone and CopyFrom copy the same
 * twelve values.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

public partial class RfidSettings : ObservableObject
{
    [ObservableProperty]
    private bool _enabled;
    [ObservableProperty]
    private RfidDataSource _dataSource;
    [ObservableProperty]
    private string _expression;
    [ObservableProperty]
    private string? _prefix;
    [ObservableProperty]
    private RfidEncoding _encoding;
    /// <summary>
    /// Defaults to 96 bits, and BitLengthIndex maps only 96 and 128.
    /// </summary>
    [ObservableProperty]
    private int _bitLength = 96;
    [ObservableProperty]
    private RfidBank _bank;
    [ObservableProperty]
    private bool _verifyAfterWrite = true;
    [ObservableProperty]
    private string? _accessPassword;
    [ObservableProperty]
    private string? _companyPrefix;
    [ObservableProperty]
    private string? _itemReference;
    [ObservableProperty]
    private string? _gtin;

    [JsonIgnore]
    public int EncodingIndex
    {
        get => (int)Encoding;
        // Out-of-range indexes are clamped to 0–2 before the cast, so -1 becomes 0 and 5 becomes
        // 2. Only the first three enum values can be chosen this way; the same holds for
        // DataSourceIndex and BankIndex.
        set => Encoding = (RfidEncoding)Math.Clamp(value, 0, 2);
    }

    [JsonIgnore]
    public int DataSourceIndex
    {
        get => (int)DataSource;
        set => DataSource = (RfidDataSource)Math.Clamp(value, 0, 2);
    }

    [JsonIgnore]
    public int BankIndex
    {
        get => (int)Bank;
        set => Bank = (RfidBank)Math.Clamp(value, 0, 2);
    }

    [JsonIgnore]
    public int BitLengthIndex
    {
        // Any BitLength other than 128 reads as index 0. Any index other than 1 writes 96, so
        // index 2 stores 96.
        get => BitLength == 128 ? 1 : 0;
        set => BitLength = value == 1 ? 128 : 96;
    }

    [JsonIgnore]
    public bool IsSgtin => Encoding == RfidEncoding.Gs1Sgtin96;
    [JsonIgnore]
    public bool IsFieldSource => DataSource == RfidDataSource.Field;
    /// <summary>
    /// True for the fixed-prefix-serial source or for hex or ASCII encoding. Because it depends on
    /// two properties, both the data source and the encoding hooks raise it.
    /// </summary>
    [JsonIgnore]
    public bool UsesPrefix => DataSource == RfidDataSource.FixedPrefixSerial
                              || Encoding is RfidEncoding.AsHex or RfidEncoding.AsAscii;

    public RfidSettings Clone() => new()
    {
        Enabled = Enabled,
        DataSource = DataSource,
        Expression = Expression,
        Prefix = Prefix,
        Encoding = Encoding,
        BitLength = BitLength,
        Bank = Bank,
        VerifyAfterWrite = VerifyAfterWrite,
        AccessPassword = AccessPassword,
        CompanyPrefix = CompanyPrefix,
        ItemReference = ItemReference,
        Gtin = Gtin
    };

    public void CopyFrom(RfidSettings other)
    {
        // A null source leaves this instance unchanged.
        if (other is null)
        {
            return;
        }

        // Each assignment goes through the generated setter, so every changed value raises its own
        // event and runs its hook.
        Enabled = other.Enabled;
        DataSource = other.DataSource;
        Expression = other.Expression;
        Prefix = other.Prefix;
        Encoding = other.Encoding;
        BitLength = other.BitLength;
        Bank = other.Bank;
        VerifyAfterWrite = other.VerifyAfterWrite;
        AccessPassword = other.AccessPassword;
        CompanyPrefix = other.CompanyPrefix;
        ItemReference = other.ItemReference;
        Gtin = other.Gtin;
    }

    partial void OnDataSourceChanged(RfidDataSource value)
    {
        OnPropertyChanged(nameof(DataSourceIndex));
        OnPropertyChanged(nameof(IsFieldSource));
        OnPropertyChanged(nameof(UsesPrefix));
    }

    partial void OnEncodingChanged(RfidEncoding value)
    {
        OnPropertyChanged(nameof(EncodingIndex));
        OnPropertyChanged(nameof(IsSgtin));
        OnPropertyChanged(nameof(UsesPrefix));
    }

    partial void OnBitLengthChanged(int value)
    {
        OnPropertyChanged(nameof(BitLengthIndex));
    }

    partial void OnBankChanged(RfidBank value)
    {
        OnPropertyChanged(nameof(BankIndex));
    }
}
