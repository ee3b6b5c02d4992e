/*
 * Length caps for chat fields and the integer codes for who sent a chat message; the chat DTOs use
 * these caps in their StringLength attributes.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Support.Chat;

public static class SupportChatConsts
{
    public const int MaxNameLength = 64;
    public const int MaxContactLength = 128;
    public const int MaxIpLength = 64;
    public const int MaxUserAgentLength = 256;
    public const int MaxPathLength = 256;
    public const int MaxLanguageLength = 16;
    public const int MaxVisitorIdLength = 64;
    public const int MaxTokenHashLength = 64;
    public const int MaxSessionNoLength = 16;
    public const int MaxContentLength = 4000;
}

/// <summary>发送者类型。</summary>
public static class SupportChatSenders
{
    /// <summary>
    /// Sender codes stored in SupportChatMessageDto.Sender; IsFromVisitor compares against Visitor
    /// (0).
    /// </summary>
    public const int Visitor = 0;
    public const int Agent = 1;
    public const int System = 2;
}
