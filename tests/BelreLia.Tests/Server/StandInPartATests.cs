using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelreLia.Core.Persistence;
using BelreLia.Services.Auth;
using BelreLia.Services.Enterprise;
using BelreLia.StandIn.Server;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Services.Membership;
using Enterprise;
using Enterprise.Enterprises;
using Enterprise.Members;
using FontManagement.Fonts;
using Labeling.Documents;
using Labeling.Specifications;
using Labeling.Specifications.Assistant;
using Membership;
using Membership.Membership;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Payment.Recharge;
using Support.Tickets;
using Volo.Abp;
using Volo.Abp.Content;
using Volo.Abp.Http.Client;

namespace BelreLia.Tests.Server;

/// <summary>
/// Membership, payment, enterprises, fonts, support and the assistant of the stand-in server (part A),
/// started in this process and called through the app's HTTP proxies (AppHost, signed in). The user
/// starts at the free level with no points; only these tests raise the level
/// (MembershipState.SetLevel) or add points (MembershipState.GrantPoints).
/// </summary>
public sealed class StandInPartATests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private IAbpApplicationWithExternalServiceProvider _app = null!;
    private string _url = "";

    private T Get<T>() where T : notnull => _app.ServiceProvider.GetRequiredService<T>();

    private MembershipState Membership => _server.Services.GetRequiredService<MembershipState>();

    private StandInUser Me => _server.Services.GetRequiredService<StandInUsers>().Seeded;

    public async Task InitializeAsync()
    {
        _url = $"http://127.0.0.1:{AppHost.FreePort()}";
        _server = StandInServer.Build(_url);
        await _server.StartAsync();

        _app = await AppHost.BuildAsync(_url, new AppHost.RedirectCapturingPresenter());
        await Get<IAuthService>().LoginAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.ShutdownAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task A_gated_call_is_refused_at_the_free_level_and_allowed_after_the_test_raises_it()
    {
        var fonts = Get<IFontAppService>();

        var refused = await Assert.ThrowsAsync<AbpRemoteCallException>(() => fonts.GetListAsync(new GetDesignerFontListInput()));
        Membership.SetLevel(Me.Id, MemberLevels.Member);
        var allowed = await fonts.GetListAsync(new GetDesignerFontListInput());

        Assert.Equal((HttpStatusCode.Forbidden, "Membership:MemberLevelRequired"), (refused.HttpStatusCode, refused.Error.Code));
        Assert.Empty(allowed.Items);
    }

    [Fact]
    public async Task A_recharge_order_is_created_and_stays_unpaid()
    {
        var recharge = Get<IRechargeAppService>();
        var plans = await Get<IMembershipPlanAppService>().GetListAsync(new GetMembershipPlanListInput { OnlyActive = true, MaxResultCount = 50 });

        var wallet = await recharge.GetMyWalletAsync();
        var session = await recharge.CreateOrderAsync(new CreateRechargeOrderDto { AmountYuan = 50, Channel = "Alipay" });
        var mockPay = await Assert.ThrowsAsync<AbpRemoteCallException>(() => recharge.MockPayAsync(session.Order.Id));
        var polled = await recharge.GetOrderAsync(session.Order.Id);
        var enterprisePlan = await Assert.ThrowsAsync<AbpRemoteCallException>(() => recharge.CreateOrderAsync(
            new CreateRechargeOrderDto { PlanId = plans.Items.First(p => p.Level == MemberLevels.Enterprise).Id, Channel = "Alipay" }));
        var cancelled = await recharge.CancelOrderAsync(session.Order.Id);

        Assert.Equal((0, 0, "免费版"), (wallet.MemberLevel, wallet.Balance, wallet.MemberLevelDisplayName));
        Assert.DoesNotContain("Mock", wallet.AvailableChannels);
        Assert.Equal(("Pending", 5000, "QrCode"), (session.Order.Status, session.Order.Points, session.Mode));
        Assert.Contains(session.Order.OrderNo, session.QrCodeContent);
        Assert.Equal((HttpStatusCode.Forbidden, "Payment:PaymentChannelNotConfigured"), (mockPay.HttpStatusCode, mockPay.Error.Code));
        Assert.Equal(("Pending", null), (polled.Status, polled.PaidAt));
        Assert.Equal("Membership:MembershipPlanRequiresContact", enterprisePlan.Error.Code);
        Assert.Equal("Closed", cancelled.Status);
        Assert.Equal((0, 0), ((await recharge.GetMyWalletAsync()).Balance, (await recharge.GetMyWalletAsync()).MemberLevel));
        Assert.DoesNotContain(plans.Items, p => !p.IsActive);
    }

    [Fact]
    public async Task An_invitation_is_accepted_and_the_enterprise_space_is_shared_with_its_members()
    {
        var enterprises = Get<IEnterpriseAppService>();
        var members = Get<IEnterpriseMemberAppService>();

        var create = await Assert.ThrowsAsync<AbpRemoteCallException>(() => enterprises.CreateAsync(new CreateEnterpriseDto { Name = "我的公司" }));
        var invitation = Assert.Single((await members.GetMyInvitationsAsync()).Items);
        await members.AcceptInviteAsync(invitation.MemberId);
        var space = Assert.Single((await enterprises.GetMyListAsync()).Items);
        Get<IEnterpriseContextStore>().Switch(space.Id, space.Name);
        var list = await members.GetListAsync(new GetEnterpriseMemberListInput { MaxResultCount = 20 });
        var invite = await Assert.ThrowsAsync<AbpRemoteCallException>(() => members.InviteAsync(new InviteMemberDto { UserId = list.Items[0].UserId }));
        var label = await Get<ILabelDocumentAppService>().CreateAsync(new CreateLabelDocumentDto { Name = "企业标签", ContentJson = "{}" });

        Assert.Equal("Membership:MemberLevelRequired", create.Error.Code);
        Assert.Equal(("bob", EnterpriseRoles.Member), (invitation.InvitedByUserName, invitation.Role));
        Assert.Equal((invitation.EnterpriseId, "Member", 3, 0), (space.Id, space.MyRole, space.ActiveSeatCount, space.PendingInviteCount));
        Assert.Equal(["alice", "bob", "demo"], list.Items.Select(m => m.UserName));
        Assert.Equal("Enterprise:InsufficientPrivilege", invite.Error.Code);
        // The owner (another platform user) sees the label in the enterprise's space.
        var owner = list.Items[0].UserId;
        var seenByOwner = await CallAsAsync(owner, space.Id, "Labeling.Documents.ILabelDocumentAppService", "GetListAsync", new { input = new { } });
        Assert.Equal(label.Id, seenByOwner.GetProperty("items")[0].GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task A_font_is_uploaded_listed_downloaded_and_deleted()
    {
        Membership.SetLevel(Me.Id, MemberLevels.Member);
        var fonts = Get<IFontAppService>();
        var font = MinimalFont("Stand In Sans");

        var named = await fonts.UploadAsync(new RemoteStreamContent(new MemoryStream(font), "upload.ttf", "application/octet-stream"), null, null);
        var unnamed = await fonts.UploadAsync(new RemoteStreamContent(new MemoryStream([1, 2, 3]), "Acme Mono.otf", "font/otf"), null, null);
        var listed = await fonts.GetListAsync(new GetDesignerFontListInput());
        var file = await fonts.GetFileAsync(named.Id);
        await fonts.DeleteAsync(unnamed.Id);

        Assert.Equal(("Stand In Sans", "Acme Mono"), (named.FamilyName, unnamed.FamilyName));
        Assert.Equal(["Acme Mono", "Stand In Sans"], listed.Items.Select(f => f.FamilyName));
        Assert.Equal("Stand In Sans", file.FamilyName);
        Assert.Equal(font, file.Content);
        Assert.Equal(named.Id, Assert.Single((await fonts.GetListAsync(new GetDesignerFontListInput())).Items).Id);
    }

    [Fact]
    public async Task A_support_ticket_needs_a_member_and_is_created_replied_to_and_closed()
    {
        var tickets = Get<ISupportTicketAppService>();

        var freeQuota = await tickets.GetMyQuotaAsync();
        var refused = await Assert.ThrowsAsync<AbpRemoteCallException>(() => tickets.CreateAsync(
            new CreateSupportTicketDto { Title = "打印偏移", Content = "第二张开始偏 2 mm", Category = "Bug" }));
        Membership.SetLevel(Me.Id, MemberLevels.Member);
        var created = await tickets.CreateAsync(new CreateSupportTicketDto { Title = "打印偏移", Content = "第二张开始偏 2 mm", Category = "bug", Priority = 2 });
        await tickets.ReplyMyTicketAsync(created.Id, new CreateSupportTicketReplyDto { Content = "换了纸也一样" });
        var open = await tickets.GetMyListAsync(new GetMySupportTicketsInput { Status = 0, Filter = "换了纸" });
        await tickets.CloseMyTicketAsync(created.Id);
        var detail = await tickets.GetMyDetailAsync(created.Id);
        var closedReply = await Assert.ThrowsAsync<AbpRemoteCallException>(() =>
            tickets.ReplyMyTicketAsync(created.Id, new CreateSupportTicketReplyDto { Content = "还在吗" }));

        Assert.Equal((false, 0), (freeQuota.CanCreate, freeQuota.MemberLevel));
        Assert.Equal("Support:0003", refused.Error.Code);
        Assert.StartsWith("T" + DateTime.UtcNow.ToString("yyyyMMdd"), created.TicketNo);
        Assert.Equal(("Bug", 1), (created.Category, created.MessageCount));
        Assert.Equal((created.Id, 2, "换了纸也一样"), (Assert.Single(open.Items).Id, open.Items[0].MessageCount, open.Items[0].LastMessagePreview));
        Assert.Equal((3, 2), (detail.Status, detail.Messages.Count));
        Assert.Equal("Support:0002", closedReply.Error.Code);
        Assert.Equal((0, true), ((await tickets.GetMyQuotaAsync()).OpenCount, (await tickets.GetMyQuotaAsync()).CanCreate));
    }

    [Fact]
    public async Task The_assistant_is_gated_charges_points_and_refines_the_design()
    {
        var assistant = Get<ILabelTemplateAssistantAppService>();
        var design = DocumentStore.ToJson(new DocumentFile
        {
            Documents =
            {
                new DocumentDto
                {
                    Name = "瓶贴",
                    Templates = { new TemplateDto { Elements = { new ElementDto { Kind = "Text", Text = "品名", FontSize = 12 }, new ElementDto { Kind = "Barcode" } } } },
                },
            },
        });
        var workspace = Assert.Single(await assistant.GetWorkspacesAsync());
        AssistantChatInput Chat() => new() { WorkspaceId = workspace.Id, LdprojJson = design, Messages = { new() { Role = "user", Content = "这张标签有什么？" } } };

        var free = await Assert.ThrowsAsync<AbpRemoteCallException>(() => assistant.ChatAsync(Chat()));
        Membership.SetLevel(Me.Id, MemberLevels.Member);
        var noPoints = await Assert.ThrowsAsync<AbpRemoteCallException>(() => assistant.ChatAsync(Chat()));
        Membership.GrantPoints(Me.Id, 200);
        var reply = await assistant.ChatAsync(Chat());
        var refined = await assistant.RefineAsync(new LabelTemplateRefineRequest { WorkspaceId = workspace.Id, LdprojJson = design, Instruction = "字号改为 20 并加粗" });
        var unknown = await assistant.RefineAsync(new LabelTemplateRefineRequest { WorkspaceId = workspace.Id, LdprojJson = design, Instruction = "更好看一点" });

        Assert.Equal("Membership:MemberLevelRequired", free.Error.Code);
        Assert.Equal("Membership:InsufficientPoints", noPoints.Error.Code);
        Assert.Contains("这张标签有什么？", reply.Text);
        Assert.Contains("共 2 个元素（文本 1、条码 1）", reply.Text);
        var text = DocumentStore.LoadFromJson(refined.LdprojJson!).Documents[0].Templates[0].Elements[0];
        Assert.Equal((2, 20d, true), (refined.AppliedCount, text.FontSize, text.Bold));
        Assert.Equal((0, design), (unknown.AppliedCount, unknown.LdprojJson));
        Assert.NotEmpty(unknown.Warnings);
        Assert.Equal(200 - 10 - 50 - 50, (await Get<IRechargeAppService>().GetMyWalletAsync()).Balance);
    }

    [Fact]
    public async Task A_specification_is_uploaded_and_parsed_into_a_design_listing_its_files()
    {
        var specifications = Get<ILabelSpecificationAppService>();
        var options = await specifications.GetUploadOptionsAsync();
        var spec = await specifications.UploadAsync(new RemoteStreamContent(new MemoryStream(new byte[2048]), "出口纸箱.pdf", "application/pdf"));
        spec = await specifications.AddFileAsync(spec.Id, new RemoteStreamContent(new MemoryStream(new byte[10]), "唛头.png", "image/png"));

        var noPoints = await Assert.ThrowsAsync<AbpRemoteCallException>(() => specifications.ParseAsync(spec.Id, Guid.Empty));
        Membership.GrantPoints(Me.Id, 1000);
        var parsed = await specifications.ParseAsync(spec.Id, Guid.Empty);
        var design = DocumentStore.LoadFromJson((await specifications.GetLdprojJsonAsync(spec.Id))!);
        await specifications.DeleteAsync(spec.Id);

        Assert.Contains(".pdf", options.Accept);
        Assert.Equal(("出口纸箱", 2, "Pending"), (spec.Name, spec.FileCount, spec.ParseStatus));
        Assert.Equal("Membership:InsufficientPoints", noPoints.Error.Code);
        Assert.Equal((true, "Parsed"), (parsed.IsParsed, parsed.ParseStatus));
        Assert.Contains("2 个文件", parsed.ErrorMessage);
        Assert.Equal(["出口纸箱", "1. 出口纸箱.pdf（2 KB）", "2. 唛头.png（10 B）"], design.Documents[0].Templates[0].Elements.Select(e => e.Text));
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<AbpRemoteCallException>(() => specifications.GetAsync(spec.Id))).HttpStatusCode);
    }

    /// <summary>A raw RPC call as another platform user (a token issued in process), in an enterprise space.</summary>
    private async Task<JsonElement> CallAsAsync(Guid userId, Guid enterpriseId, string service, string method, object arguments)
    {
        var token = _server.Services.GetRequiredService<TokenService>().IssueAccessToken(userId, "BelreLia_Desktop", "openid BelreLia");
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}/api/rpc/{service}/{method}")
        {
            Content = new StringContent(JsonSerializer.Serialize(arguments), Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Enterprise-Id", enterpriseId.ToString());
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>An sfnt with one table, "name", holding the family name (Windows, US English).</summary>
    private static byte[] MinimalFont(string family)
    {
        var name = Encoding.BigEndianUnicode.GetBytes(family);
        var font = new byte[12 + 16 + 18 + name.Length];
        BinaryPrimitives.WriteUInt32BigEndian(font, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(font.AsSpan(4), 1);
        "name"u8.CopyTo(font.AsSpan(12));
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(20), 28);
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(24), (uint)(18 + name.Length));
        var table = font.AsSpan(28);
        BinaryPrimitives.WriteUInt16BigEndian(table[2..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(table[4..], 18);
        ushort[] record = [3, 1, 0x0409, 1, (ushort)name.Length, 0];
        for (int i = 0; i < record.Length; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(table[(6 + 2 * i)..], record[i]);
        }

        name.CopyTo(table[18..]);
        return font;
    }
}
