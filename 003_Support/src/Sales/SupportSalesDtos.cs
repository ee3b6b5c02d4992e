/*
 * Website contact-form inquiry and its receipt. The input carries company, contact person and
 * optional phone, email, industry, volume, message and page context, while the receipt returns the
 * id, a display number, the company and the submission time. No validation attributes are declared
 * on the input, so Company and ContactName fall back to empty strings when omitted.
 */
using System;

namespace Support.Sales;

/// <summary>官网「联系我们」询盘提交。</summary>
public class CreateSalesLeadDto
{
    /// <summary>公司名 / 机构。</summary>
    public string Company { get; set; } = string.Empty;

    /// <summary>联系人姓名。</summary>
    public string ContactName { get; set; } = string.Empty;

    /// <summary>手机号。</summary>
    public string? Phone { get; set; }

    /// <summary>邮箱。</summary>
    public string? Email { get; set; }

    /// <summary>行业类型。</summary>
    public string? Industry { get; set; }

    /// <summary>日使用量 / 规模。</summary>
    public string? Volume { get; set; }

    /// <summary>备注 / 需求（选填）。</summary>
    public string? Message { get; set; }

    /// <summary>来源页面路径（选填）。</summary>
    public string? PagePath { get; set; }

    /// <summary>页面语言（选填）。</summary>
    public string? Language { get; set; }
}

/// <summary>询盘提交成功后的轻量回执。</summary>
public class SalesLeadDto
{
    public Guid Id { get; set; }

    /// <summary>询盘编号（前端展示）。</summary>
    public string LeadNo { get; set; } = string.Empty;

    /// <summary>公司名。</summary>
    public string Company { get; set; } = string.Empty;

    /// <summary>提交时间。</summary>
    public DateTime CreationTime { get; set; }
}
