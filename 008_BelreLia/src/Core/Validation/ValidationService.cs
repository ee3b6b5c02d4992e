/*
 * Checks a set of canvas elements and collects every finding into one ValidationResult instead of
 * stopping at the first problem. Validate makes three passes in a fixed order: empty-content
 * checks, then per-symbology barcode format checks, then duplicate-text detection, so issues come
 * out grouped in that order. Only Error issues make the result invalid; warnings and info are
 * reported but leave IsValid true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelreLia.Models;

namespace BelreLia.Core.Validation;

/// <summary>验证严重级别</summary>
public enum ValidationSeverity
{
    /// <summary>错误，阻止继续操作</summary>
    Error,
    /// <summary>警告，提示注意</summary>
    Warning,
    /// <summary>信息，仅提示</summary>
    Info
}

/// <summary>单条验证结果</summary>
public class ValidationIssue
{
    /// <summary>
    /// Issues default to Error, so a caller that leaves out Severity produces a blocking issue.
    /// </summary>
    public ValidationSeverity Severity { get; init; } = ValidationSeverity.Error;
    public string Message { get; init; } = "";
    public string? ElementType { get; init; }
    public string? ElementContent { get; init; }

    public override string ToString() =>
        $"[{Severity}] {ElementType}: {Message}（内容：{ElementContent}）";
}

/// <summary>验证结果</summary>
public class ValidationResult
{
    public List<ValidationIssue> Issues { get; } = new();

    /// <summary>
    /// An empty result, or one holding only warnings and info, counts as valid.
    /// </summary>
    public bool IsValid => !Issues.Any(i => i.Severity == ValidationSeverity.Error);
    public bool HasWarnings => Issues.Any(i => i.Severity == ValidationSeverity.Warning);
    public int ErrorCount => Issues.Count(i => i.Severity == ValidationSeverity.Error);
    public int WarningCount => Issues.Count(i => i.Severity == ValidationSeverity.Warning);
    public int InfoCount => Issues.Count(i => i.Severity == ValidationSeverity.Info);

    public string Summary => Issues.Count == 0
        ? "验证通过"
        : $"{ErrorCount} 个错误 / {WarningCount} 个警告 / {InfoCount} 个提示";

    public void Add(ValidationIssue issue) => Issues.Add(issue);
    public void AddRange(IEnumerable<ValidationIssue> issues) => Issues.AddRange(issues);
}

/// <summary>验证服务：校验画布要素的合法性</summary>
public class ValidationService
{
    public ValidationResult Validate(IEnumerable<ElementBase> elements)
    {
        var result = new ValidationResult();
        // Materializing once lets the three passes enumerate the input repeatedly without
        // re-running a lazy source.
        var list = elements.ToList();

        // 通用：检查文本/条码是否为空
        foreach (var el in list)
        {
            ValidateRequired(el, result);
        }

        // 条码特定验证
        foreach (var el in list)
        {
            if (el is BarcodeElement barcode)
                ValidateBarcode(barcode, result);
        }

        // 重复文本检查
        ValidateDuplicates(list, result);

        return result;
    }

    private static void ValidateRequired(ElementBase el, ValidationResult result)
    {
        // Only text, barcode and serial elements have their content checked; every other type maps
        // to null and is skipped.
        var content = el switch
        {
            TextElement t => t.Text,
            BarcodeElement b => b.DisplayValue,
            SerialElement s => s.PreviewValue,
            _ => null
        };

        // A null value is treated as not applicable and yields no issue, so only empty or
        // whitespace-only strings are reported.
        if (content is null) return;

        if (string.IsNullOrWhiteSpace(content))
        {
            result.Add(new ValidationIssue
            {
                Severity = ValidationSeverity.Error,
                Message = $"{el.TypeName} 内容不能为空",
                ElementType = el.TypeName,
                ElementContent = "(空)"
            });
        }
    }

    private static void ValidateBarcode(BarcodeElement barcode, ValidationResult result)
    {
        var value = barcode.DisplayValue ?? "";
        var sym = barcode.Symbology ?? "";

        // ValidateRequired has already reported empty values, so they are skipped here to avoid a
        // second error for the same element. A null DisplayValue becomes "" and gets no issue from
        // either pass.
        if (string.IsNullOrWhiteSpace(value)) return;

        // Symbology names are matched exactly and case-sensitively; any other name gets no format
        // check.
        switch (sym)
        {
            case "EAN13":
                if (!Regex.IsMatch(value, @"^\d{13}$"))
                    AddError(result, barcode, "EAN-13 必须为 13 位数字");
                else if (!CheckGtinChecksum(value))
                    AddError(result, barcode, "EAN-13 校验位不正确");
                break;

            case "EAN8":
                if (!Regex.IsMatch(value, @"^\d{8}$"))
                    AddError(result, barcode, "EAN-8 必须为 8 位数字");
                else if (!CheckGtinChecksum(value))
                    AddError(result, barcode, "EAN-8 校验位不正确");
                break;

            case "UPCA":
                if (!Regex.IsMatch(value, @"^\d{12}$"))
                    AddError(result, barcode, "UPC-A 必须为 12 位数字");
                else if (!CheckGtinChecksum(value))
                    AddError(result, barcode, "UPC-A 校验位不正确");
                break;

            case "UPCE":
                // For UPC-E only the digit count is checked; no check digit is verified.
                if (!Regex.IsMatch(value, @"^\d{6,8}$"))
                    AddError(result, barcode, "UPC-E 必须为 6~8 位数字");
                break;

            case "Code128":
                if (!Regex.IsMatch(value, @"^[\x20-\x7E]+$"))
                    AddError(result, barcode, "Code128 只能包含 ASCII 可见字符");
                break;

            case "Code39":
                // Lowercase letters fail this pattern, so "abc" is rejected while "ABC" passes.
                if (!Regex.IsMatch(value, @"^[0-9A-Z\-\.\ \$\/\+\%]+$"))
                    AddError(result, barcode, "Code39 包含非法字符（只支持 0-9 A-Z 与 - . 空格 $ / + %）");
                break;

            case "Code93":
                if (!Regex.IsMatch(value, @"^[\x20-\x7E]+$"))
                    AddError(result, barcode, "Code93 只能包含 ASCII 可见字符");
                break;

            case "Codabar":
                if (!Regex.IsMatch(value, @"^[0-9\-\$\:\/\.\+]+$"))
                    AddError(result, barcode, "Codabar 只支持 0-9 与 - $ : / . +（起止符自动补）");
                break;

            case "ITF":
                if (!Regex.IsMatch(value, @"^\d+$"))
                    AddError(result, barcode, "ITF 只支持数字");
                else if (value.Length % 2 != 0)
                    AddError(result, barcode, $"ITF 位数必须为偶数（当前 {value.Length} 位）");
                break;

            case "MSI":
                if (!Regex.IsMatch(value, @"^\d+$"))
                    AddError(result, barcode, "MSI 只支持数字");
                break;

            case "Plessey":
                // Hex digits in both letter cases are accepted.
                if (!Regex.IsMatch(value, @"^[0-9A-Fa-f]+$"))
                    AddError(result, barcode, "Plessey 只支持十六进制字符 0-9 A-F");
                break;
        }
    }

    private static void ValidateDuplicates(List<ElementBase> elements, ValidationResult result)
    {
        var texts = elements.OfType<TextElement>()
            .Where(t => !string.IsNullOrWhiteSpace(t.Text))
            .ToArray();

        // Grouping uses default string equality, so "Abc" and "abc" are not duplicates. One
        // warning is added per repeated text, carrying how many elements share it.
        foreach (var group in texts.GroupBy(t => t.Text))
        {
            if (group.Count() > 1)
            {
                result.Add(new ValidationIssue
                {
                    Severity = ValidationSeverity.Warning,
                    Message = $"发现 {group.Count()} 个文本元素内容相同",
                    ElementType = "文本",
                    ElementContent = group.Key
                });
            }
        }
    }

    /// <summary>GTIN 校验位算法（EAN-13/EAN-8/UPC-A 通用）</summary>
    private static bool CheckGtinChecksum(string gtin)
    {
        // Callers pass only values already matched as all digits, so each character maps to 0–9.
        // Weights run from the right: the digit just left of the check digit gets 3, the next gets
        // 1, and so on alternately. For "4006381333931" the weighted sum of the first twelve
        // digits is 89, giving (10 − 9) % 10 = 1, which equals the last digit.
        if (gtin.Length < 2) return false;

        var digits = gtin.Select(c => c - '0').ToArray();
        var sum = 0;
        for (var i = 0; i < digits.Length - 1; i++)
        {
            sum += digits[i] * ((digits.Length - 1 - i) % 2 == 1 ? 3 : 1);
        }
        // The outer % 10 turns a sum ending in 0 into check digit 0 instead of 10.
        var check = (10 - (sum % 10)) % 10;
        return check == digits[^1];
    }

    private static void AddError(ValidationResult result, BarcodeElement barcode, string msg)
    {
        result.Add(new ValidationIssue
        {
            Severity = ValidationSeverity.Error,
            Message = msg,
            ElementType = "条码",
            ElementContent = barcode.Value
        });
    }
}
