// Stand-in for the backend's label-template assistant (006_Labeling, Specifications.Assistant). There
// is no AI model: chat answers a plain reply computed from the request (the last question and a
// description of the design in LdprojJson), and refine applies the few edits it can read from the
// instruction (label size, font size, bold, colour, text) to the design, else returns it unchanged with
// a warning. Chat and refine are gated by the AiAssistant entitlement and charged the points of
// PointChargeRates (ChatPerMessage, TemplateAssist).
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Membership;
using Labeling.Specifications.Assistant;
using Membership.Entitlements;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed partial class LabelTemplateAssistantAppService(CurrentCall call, MembershipState membership) : ILabelTemplateAssistantAppService
{
    public const int MaxQuoteLength = 200;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly Dictionary<string, string> KindNames = new()
    {
        ["Text"] = "文本", ["Barcode"] = "条码", ["Shape"] = "形状", ["Line"] = "线条", ["Icon"] = "图标", ["RfidRegion"] = "RFID 区域",
        ["Serial"] = "序列号", ["Image"] = "图片", ["Table"] = "表格",
    };

    /// <summary>The one workspace the stand-in offers.</summary>
    public AssistantWorkspaceDto Workspace { get; } = new() { Id = Guid.NewGuid(), Provider = "stand-in", ModelName = "no-model", IsActive = true };

    /// <summary>Not gated, so the assistant panel loads at the free level.</summary>
    public Task<List<AssistantWorkspaceDto>> GetWorkspacesAsync() =>
        Task.FromResult(new List<AssistantWorkspaceDto> { new() { Id = Workspace.Id, Provider = Workspace.Provider, ModelName = Workspace.ModelName, IsActive = true } });

    /// <summary>The last message must be the user's; the reply quotes it and describes the design.</summary>
    public Task<AssistantChatReplyDto> ChatAsync(AssistantChatInput input)
    {
        var userId = call.Caller.RequireUser().Id;
        membership.Ensure(EntitlementKeys.AiAssistant, userId);
        CheckWorkspace(input.WorkspaceId);
        var last = input.Messages?.LastOrDefault();
        if (last == null || !string.Equals(last.Role, "user", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(last.Content))
        {
            throw RemoteError.Invalid("Messages must end with a non-empty message of role \"user\".", nameof(input.Messages));
        }

        membership.Charge(userId, membership.Options.Points.ChatPerMessage, "AI 对话");
        var question = last.Content.Trim();
        int turns = input.Messages!.Count(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
        var text = $"（替身服务，没有真实 AI）这是第 {turns} 个问题：「{Cut(question)}」。{DescribeDesign(input.LdprojJson)}";
        return Task.FromResult(new AssistantChatReplyDto { Text = text });
    }

    /// <summary>
    /// Edits of the active template (ActiveTemplateIndex, else the document's): "宽×高 mm" sets the
    /// label size; "字号 N", "加粗"/"取消加粗", "#RRGGBB" and "文字改为 …" change the selected element,
    /// else every text element (the text: the selected element, else the first text element).
    /// </summary>
    public Task<LabelTemplateRefineResult> RefineAsync(LabelTemplateRefineRequest input)
    {
        var userId = call.Caller.RequireUser().Id;
        membership.Ensure(EntitlementKeys.AiAssistant, userId);
        CheckWorkspace(input.WorkspaceId);
        var instruction = input.Instruction?.Trim();
        if (string.IsNullOrEmpty(instruction))
        {
            throw RemoteError.Invalid("The instruction must not be empty.", nameof(input.Instruction));
        }

        var root = Parse(input.LdprojJson) as JsonObject ?? throw RemoteError.Invalid("LdprojJson is not a design (JSON object).", nameof(input.LdprojJson));
        membership.Charge(userId, membership.Options.Points.TemplateAssist, "AI 模板辅助");

        var result = new LabelTemplateRefineResult();
        var (_, template, templateIndex) = ActiveTemplate(root, input.ActiveTemplateIndex);
        if (template == null)
        {
            result.Warnings.Add("设计里没有模板，无从修改。");
        }
        else
        {
            Refine(template, Targets(template, templateIndex, input), instruction, result);
        }

        result.AppliedCount = result.Applied.Count;
        if (result.AppliedCount == 0)
        {
            result.Warnings.Add("替身服务只认得这些指令：尺寸 宽×高 mm、字号 N、加粗 / 取消加粗、颜色 #RRGGBB、文字改为 …");
            result.Summary = "（替身服务，没有真实 AI）没有认出可执行的修改，模板未改动。";
            result.LdprojJson = input.LdprojJson;
        }
        else
        {
            result.Summary = $"（替身服务，没有真实 AI）已按指令修改 {result.AppliedCount} 处。";
            result.LdprojJson = root.ToJsonString(Json);
        }

        return Task.FromResult(result);
    }

    private static void Refine(JsonObject template, List<JsonObject> targets, string instruction, LabelTemplateRefineResult result)
    {
        if (SizePattern().Match(instruction) is { Success: true } size
            && Number(size.Groups[1].Value) is var width and >= 1 and <= 2000
            && Number(size.Groups[2].Value) is var height and >= 1 and <= 2000)
        {
            template["WidthMm"] = width;
            template["HeightMm"] = height;
            result.Applied.Add($"标签尺寸改为 {width:0.##}×{height:0.##} mm");
        }

        var textTargets = targets.Where(IsText).ToList();
        void Style(string what, Action<JsonObject> apply)
        {
            if (textTargets.Count == 0)
            {
                result.Warnings.Add($"没有可{what}的文本元素。");
                return;
            }

            textTargets.ForEach(apply);
            result.Applied.Add($"{textTargets.Count} 个文本元素{what}");
        }

        if (FontSizePattern().Match(instruction) is { Success: true } fontSize && Number(fontSize.Groups[1].Value) is var points and > 0 and <= 500)
        {
            Style($"字号改为 {points:0.##}", e => e["FontSize"] = points);
        }

        if (UnboldPattern().IsMatch(instruction))
        {
            Style("取消加粗", e => e["Bold"] = false);
        }
        else if (BoldPattern().IsMatch(instruction))
        {
            Style("加粗", e => e["Bold"] = true);
        }

        if (ColorPattern().Match(instruction) is { Success: true } color)
        {
            var value = color.Value.ToUpperInvariant();
            Style($"颜色改为 {value}", e => e["Foreground"] = value);
        }

        if (TextPattern().Match(instruction) is { Success: true } text)
        {
            var newText = text.Groups[1].Value.Trim();
            var target = textTargets.FirstOrDefault();
            if (target == null)
            {
                result.Warnings.Add("没有可改文字的文本元素。");
            }
            else
            {
                target["Text"] = newText;
                result.Applied.Add($"文字改为「{Cut(newText)}」");
            }
        }
    }

    /// <summary>The selected element when it is in the active template, else all its elements.</summary>
    private static List<JsonObject> Targets(JsonObject template, int templateIndex, LabelTemplateRefineRequest input)
    {
        var elements = (template["Elements"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (input.SelectedElementIndex is { } selected && (input.SelectedTemplateIndex ?? templateIndex) == templateIndex
            && selected >= 0 && selected < elements.Count)
        {
            return [elements[selected]];
        }

        return elements;
    }

    /// <summary>The active document (ActiveDocumentIndex) and its template at the index (else its ActiveTemplateIndex).</summary>
    private static (JsonObject? Document, JsonObject? Template, int Index) ActiveTemplate(JsonObject root, int? activeTemplateIndex)
    {
        var documents = root["Documents"] as JsonArray;
        if (documents == null || documents.Count == 0)
        {
            return (null, null, 0);
        }

        var document = documents[Math.Clamp(IntOf(root["ActiveDocumentIndex"]), 0, documents.Count - 1)] as JsonObject;
        var templates = document?["Templates"] as JsonArray;
        if (templates == null || templates.Count == 0)
        {
            return (document, null, 0);
        }

        int index = Math.Clamp(activeTemplateIndex ?? IntOf(document!["ActiveTemplateIndex"]), 0, templates.Count - 1);
        return (document, templates[index] as JsonObject, index);
    }

    /// <summary>"当前设计「name」：… 模板 W×H mm，共 N 个元素（文本 2、条码 1）。"</summary>
    private static string DescribeDesign(string? ldprojJson)
    {
        if (string.IsNullOrWhiteSpace(ldprojJson))
        {
            return "画布上还没有设计。";
        }

        if (Parse(ldprojJson) is not JsonObject root)
        {
            return "当前设计无法读取（不是 JSON 对象）。";
        }

        var (document, template, index) = ActiveTemplate(root, null);
        if (template == null)
        {
            return "当前设计里没有模板。";
        }

        int templates = (document!["Templates"] as JsonArray)!.Count;
        var elements = (template["Elements"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var kinds = elements
            .GroupBy(e => StringOf(e["Kind"]) ?? "")
            .OrderByDescending(g => g.Count())
            .Select(g => $"{KindNames.GetValueOrDefault(g.Key, g.Key.Length == 0 ? "未知" : g.Key)} {g.Count()}");
        var size = $"{NumberOf(template["WidthMm"], 100):0.##}×{NumberOf(template["HeightMm"], 60):0.##} mm";
        var name = StringOf(document["Name"]);
        return $"当前设计「{name}」有 {templates} 个模板，第 {index + 1} 个为 {size}，共 {elements.Count} 个元素"
               + (elements.Count == 0 ? "。" : $"（{string.Join("、", kinds)}）。");
    }

    private void CheckWorkspace(Guid workspaceId)
    {
        if (workspaceId != Guid.Empty && workspaceId != Workspace.Id)
        {
            throw RemoteError.NotFound("Labeling:AssistantWorkspaceNotFound", $"There is no assistant workspace with id {workspaceId}.");
        }
    }

    private static bool IsText(JsonObject element) => StringOf(element["Kind"]) is "Text" or "Serial";

    private static JsonNode? Parse(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? StringOf(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    private static int IntOf(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var i) ? i : 0;

    private static double NumberOf(JsonNode? node, double fallback) =>
        node is JsonValue value && value.TryGetValue<double>(out var d) ? d : fallback;

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    private static string Cut(string text) => text.Length <= MaxQuoteLength ? text : text[..MaxQuoteLength] + "…";

    [GeneratedRegex(@"(\d+(?:\.\d+)?)\s*(?:mm|毫米)?\s*[x×X*]\s*(\d+(?:\.\d+)?)\s*(?:mm|毫米)")]
    private static partial Regex SizePattern();

    [GeneratedRegex(@"(?:字号|字体大小|字大小|font\s*size)\s*(?:改为|改成|设为|设成|调到|调为|为|=|:|：|to)?\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex FontSizePattern();

    [GeneratedRegex(@"取消加粗|不加粗|不要加粗|unbold|not\s+bold", RegexOptions.IgnoreCase)]
    private static partial Regex UnboldPattern();

    [GeneratedRegex(@"加粗|粗体|\bbold\b", RegexOptions.IgnoreCase)]
    private static partial Regex BoldPattern();

    [GeneratedRegex(@"#[0-9a-fA-F]{6}\b")]
    private static partial Regex ColorPattern();

    [GeneratedRegex(@"(?:文字|文本|内容|text)\s*(?:改为|改成|换成|设为|设成|=|:|：|to)\s*[「“""']?(.+?)[」”""']?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex TextPattern();
}
