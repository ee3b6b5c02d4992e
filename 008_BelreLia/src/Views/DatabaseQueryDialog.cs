using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.ViewModels;
using Labeling.Integrations;

namespace BelreLia.Views;

/// <summary>
/// 数据库查询取数：类型、连接串、SQL、数据表名 + 最大行数，「查询」运行 FetchDatabaseCommand。
/// Binds by name to the MainViewModel in its DataContext: the one passed to the constructor, or,
/// when <see cref="Inline"/> is embedded in the data panel, the panel's.
/// </summary>
public class DatabaseQueryDialog : UserControl
{
    private readonly Button _closeButton;

    /// <summary>已保存的数据库档案：选中即填回本页；保存 / 另存取本页的填写（连接串不回传明文）。</summary>
    public DataSourceProfileBar Profiles { get; } = new();

    private MainViewModel Vm => (MainViewModel)DataContext!;

    /// <summary>True when embedded in a page that has its own back button, so no close button.</summary>
    public bool Inline
    {
        get => !_closeButton.IsVisible;
        set => _closeButton.IsVisible = !value;
    }

    public DatabaseQueryDialog()
    {
        var type = new ComboBox { Classes = { "mud-input-outlined" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        type.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("DbQueryTypeNames"));
        type.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding("DbQueryTypeName") { Mode = BindingMode.TwoWay });

        var sql = new TextBox
        {
            Classes = { "mud-input-outlined" },
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120
        };
        sql.Bind(TextBox.TextProperty, new ReflectionBinding("DbQuerySql") { Mode = BindingMode.TwoWay });

        var name = SingleLineBox("DbQueryName");
        var limit = SingleLineBox("DbQueryLimit");
        limit.Width = 96;
        limit.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(limit, 1);
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        nameRow.Children.Add(name);
        nameRow.Children.Add(limit);

        var query = new Button { Content = "查询", Classes = { "mud-btn-filled" } };
        query.Click += async (_, _) => await QueryAsync();
        _closeButton = new Button { Content = "关闭", Classes = { "mud-btn-text" } };
        _closeButton.Click += (_, _) => DialogHost.CloseDialog(this);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_closeButton);
        actions.Children.Add(query);

        var status = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(Color.Parse("#8A000000")), TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new ReflectionBinding("DbQueryStatus"));

        Profiles.BuildSaveInput = () => new CreateExternalIntegrationDto
        {
            Name = Profiles.ProfileName,
            Kind = ExternalIntegrationKinds.Database,
            DbType = MainViewModel.DbQueryTypeNameToKey(Vm.DbQueryTypeName),
            ConnectionString = Vm.DbQueryConnectionString,
            Sql = Vm.DbQuerySql,
            MaxRows = int.TryParse(Vm.DbQueryLimit, out var rows) ? rows : ExternalIntegrationConsts.DefaultMaxRows,
        };
        Profiles.ApplyProfile = profile =>
        {
            Vm.DbQueryTypeName = Vm.DbQueryTypeNames.FirstOrDefault(n => MainViewModel.DbQueryTypeNameToKey(n) == profile.DbType) ?? Vm.DbQueryTypeName;
            Vm.DbQuerySql = profile.Sql ?? "";
            Vm.DbQueryLimit = profile.MaxRows.ToString();
        };

        var body = new StackPanel { Spacing = 8, Margin = new Thickness(16) };
        body.Children.Add(Profiles);
        body.Children.Add(Label("数据库类型"));
        body.Children.Add(type);
        body.Children.Add(Label("连接串"));
        body.Children.Add(SingleLineBox("DbQueryConnectionString"));
        body.Children.Add(Label("查询 SQL"));
        body.Children.Add(sql);
        body.Children.Add(Label("数据表名 / 最大行数"));
        body.Children.Add(nameRow);
        body.Children.Add(status);
        body.Children.Add(actions);
        Content = body;
    }

    public DatabaseQueryDialog(MainViewModel vm) : this()
    {
        DataContext = vm;
        Profiles.Initialize(vm, ExternalIntegrationKinds.Database);
    }

    /// <summary>Shows the dialog as an overlay and returns once it is closed.</summary>
    public Task ShowAsync(TopLevel? host)
    {
        if (host is null) return Task.CompletedTask;
        return DialogHost.ShowOverlayAsync(host, this, "数据库查询", true, false, true, true, 640, 560);
    }

    /// <summary>「查询」：选了档案且没填连接串时按档案取数（保存的连接串由后端使用），否则运行 FetchDatabaseCommand。</summary>
    private async Task QueryAsync()
    {
        if (Profiles.SelectedProfileId is not { } id || !string.IsNullOrWhiteSpace(Vm.DbQueryConnectionString))
        {
            await Vm.FetchDatabaseCommand.ExecuteAsync(null);
            return;
        }
        Vm.DbQueryStatus = Loc.T("Msg:DocQuerying");
        var (ok, message) = await Vm.FetchDataSourceProfileAsync(id, Profiles.ProfileName, ExternalIntegrationKinds.Database);
        Vm.DbQueryStatus = ok ? $"已生成数据表「{Profiles.ProfileName}」。" : "查询失败：" + message;
    }

    private static TextBlock Label(string text) => new() { Text = text, Classes = { "mud-field-label" } };

    private static TextBox SingleLineBox(string path)
    {
        var box = new TextBox { Classes = { "mud-input-outlined" } };
        box.Bind(TextBox.TextProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        return box;
    }
}
