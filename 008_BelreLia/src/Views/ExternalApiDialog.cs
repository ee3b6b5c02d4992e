using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.ViewModels;
using Labeling.Integrations;

namespace BelreLia.Views;

/// <summary>
/// 外部接口（HTTP）取数：方法 + URL、请求头、参数、数据路径，「拉取数据」运行 FetchVariablesCommand。
/// Binds by name to the MainViewModel in its DataContext: the one passed to the constructor, or,
/// when <see cref="Inline"/> is embedded in the data panel, the panel's.
/// </summary>
public class ExternalApiDialog : UserControl
{
    private readonly Button _closeButton;

    /// <summary>已保存的接口档案：选中即填回本页；保存 / 另存取本页的填写。</summary>
    public DataSourceProfileBar Profiles { get; } = new();

    private MainViewModel Vm => (MainViewModel)DataContext!;

    /// <summary>True when embedded in a page that has its own back button, so no close button.</summary>
    public bool Inline
    {
        get => !_closeButton.IsVisible;
        set => _closeButton.IsVisible = !value;
    }

    public ExternalApiDialog()
    {
        var method = new ComboBox { Classes = { "mud-input-outlined" }, MinWidth = 96, VerticalAlignment = VerticalAlignment.Center };
        method.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("VariableRequestMethods"));
        method.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding("VariableRequestMethod") { Mode = BindingMode.TwoWay });
        var url = new TextBox { Classes = { "mud-input-outlined" }, PlaceholderText = "https://…", Margin = new Thickness(8, 0, 0, 0) };
        url.Bind(TextBox.TextProperty, new ReflectionBinding("VariableRequestUrl") { Mode = BindingMode.TwoWay });
        Grid.SetColumn(url, 1);
        var requestRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        requestRow.Children.Add(method);
        requestRow.Children.Add(url);

        var fetch = new Button { Content = "拉取数据", Classes = { "mud-btn-filled" } };
        fetch.Bind(Button.CommandProperty, new ReflectionBinding("FetchVariablesCommand"));
        _closeButton = new Button { Content = "关闭", Classes = { "mud-btn-text" } };
        _closeButton.Click += (_, _) => DialogHost.CloseDialog(this);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_closeButton);
        actions.Children.Add(fetch);

        var status = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(Color.Parse("#8A000000")), TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new ReflectionBinding("VariableStatus"));

        Profiles.BuildSaveInput = () => new CreateExternalIntegrationDto
        {
            Name = Profiles.ProfileName,
            Kind = ExternalIntegrationKinds.Api,
            BaseUrl = Vm.VariableRequestUrl,
            Path = "",
            HttpMethod = Vm.VariableRequestMethod,
            HeadersText = Vm.VariableRequestHeaders,
            ParametersJson = Vm.VariableParameters,
            DataPath = Vm.VariableDataPath,
        };
        Profiles.ApplyProfile = profile =>
        {
            Vm.VariableRequestUrl = profile.BaseUrl + profile.Path;
            Vm.VariableRequestMethod = profile.HttpMethod;
            Vm.VariableRequestHeaders = profile.HeadersText ?? "";
            Vm.VariableParameters = profile.ParametersJson ?? "";
            Vm.VariableDataPath = profile.DataPath ?? "";
        };

        var body = new StackPanel { Spacing = 8, Margin = new Thickness(16) };
        body.Children.Add(Profiles);
        body.Children.Add(Label("请求地址"));
        body.Children.Add(requestRow);
        body.Children.Add(Label("请求头（每行一条 Key: Value）"));
        body.Children.Add(MultiLineBox("VariableRequestHeaders"));
        body.Children.Add(Label("参数（JSON）"));
        body.Children.Add(MultiLineBox("VariableParameters"));
        body.Children.Add(Label("数据路径（记录数组所在的 JSON 路径，如 items）"));
        var dataPath = new TextBox { Classes = { "mud-input-outlined" } };
        dataPath.Bind(TextBox.TextProperty, new ReflectionBinding("VariableDataPath") { Mode = BindingMode.TwoWay });
        body.Children.Add(dataPath);
        body.Children.Add(status);
        body.Children.Add(actions);
        Content = body;
    }

    public ExternalApiDialog(MainViewModel vm) : this()
    {
        DataContext = vm;
        Profiles.Initialize(vm, ExternalIntegrationKinds.Api);
    }

    /// <summary>Shows the dialog as an overlay and returns once it is closed.</summary>
    public Task ShowAsync(TopLevel? host)
    {
        if (host is null) return Task.CompletedTask;
        return DialogHost.ShowOverlayAsync(host, this, "外部接口", true, false, true, true, 640, 560);
    }

    private static TextBlock Label(string text) => new() { Text = text, Classes = { "mud-field-label" } };

    private static TextBox MultiLineBox(string path)
    {
        var box = new TextBox
        {
            Classes = { "mud-input-outlined" },
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72
        };
        box.Bind(TextBox.TextProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        return box;
    }
}
