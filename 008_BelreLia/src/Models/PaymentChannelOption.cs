/*
 * Pairs a payment channel code with a display name, which ToString returns.
 */
namespace BelreLia.Models;

public sealed class PaymentChannelOption
{
    public PaymentChannelOption(string code, string name)
    {
        Code = code;
        Name = name;
    }

    public string Code { get; }
    public string Name { get; }
    public override string ToString() => Name;
}
