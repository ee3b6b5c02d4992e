/*
 * Formats and parses without any stored counter: each call creates a new provider, which is
 * decimal when the radix is 10 and the radix provider otherwise.
 */
namespace BelreLia.Core.Serialization;

public static class SerialFormatter
{
    public static string Format(long index, SerialConfig config) =>
        Provider(config).GetValue(index, config);

    public static long ParseIndex(string value, SerialConfig config) =>
        Provider(config).ParseIndex(value, config);

    public static ISerialProvider Provider(SerialConfig config) =>
        config.Radix == 10 ? new DecimalSerialProvider() : new RadixSerialProvider();
}
