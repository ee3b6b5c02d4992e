using System.Net.Http;
using BelreLia.Abp.Localization;
using BelreLia.Constants;
using BelreLia.Dto;
using BelreLia.Payment;
using BelreLia.Services;
using BelreLia.UploadHarvest;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
}
