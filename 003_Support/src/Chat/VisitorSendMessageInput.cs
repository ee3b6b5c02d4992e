namespace Support.Chat;

/// <summary>访客发送消息请求（匿名 API）。</summary>
public class VisitorSendMessageInput
{
    /// <summary>会话凭证。</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>消息内容。</summary>
    public string Content { get; set; } = string.Empty;
}
