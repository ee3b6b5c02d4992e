/*
 * Shows the shared integration download catalog as a list, saves whichever item's button is
 * clicked via IntegrationDownload.SaveAsync, and reports the outcome in a status text block.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BelreLia.Views;

public partial class IntegrationDownloadDialog : UserControl
{
    public IntegrationDownloadDialog()
    {
        InitializeComponent();
        var list = this.FindControl<ItemsControl>("DownloadList");
        if (list != null)
            list.ItemsSource = ViewModels.IntegrationDownloadCatalog.Items;
    }

    private async void OnDownloadClick(object? sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds an IntegrationDownloadItem starts a save. Any other sender
        // is ignored.
        if (sender is not Button { Tag: ViewModels.IntegrationDownloadItem item }) return;

        SetStatus("正在准备「" + item.Title + "」…");
        try
        {
            var msg = await IntegrationDownload.SaveAsync(this, item);
            SetStatus(msg);
        }
        catch
        {
            // Any exception from saving becomes a localized failure message, so nothing escapes
            // this async void handler.
            SetStatus(Abp.Localization.Loc.T("Msg:MiscDownloadDeliveryFailed"));
        }
    }

    private void SetStatus(string text)
    {
        var status = this.FindControl<TextBlock>("DownloadStatus");
        if (status != null)
            status.Text = text;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Controls.DialogHost.CloseDialog(this);
    }
}
