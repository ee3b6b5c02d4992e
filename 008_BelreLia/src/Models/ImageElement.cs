/*
 * Holds a picture twice: as a decoded Bitmap for display and as base64 ImageData for
 * serialisation. Stream input is buffered and passed to LoadFromBytes, which fills both. After
 * deserialisation, only ImageData is present, and RestoreFromData rebuilds the bitmap from it.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

public partial class ImageElement : ElementBase
{
    [ObservableProperty] private string? _sourcePath;

    [ObservableProperty] private string? _imageData;

    private Bitmap? _image;

    public override string TypeName => "图片";

    public override string DisplayName =>
        string.IsNullOrWhiteSpace(SourcePath) ? "图片" : Path.GetFileName(SourcePath)!;

    public Bitmap? Image
    {
        get => _image;
        private set
        {
            // Notifies only when a different bitmap instance is assigned.
            if (ReferenceEquals(_image, value)) return;
            _image = value;
            OnPropertyChanged(nameof(Image));
        }
    }

    public ImageElement()
    {
        Width = 120;
        Height = 80;
    }

    /// <summary>Load an image from raw bytes.</summary>
    public void LoadFromBytes(byte[] data)
    {
        using var ms = new MemoryStream(data);
        // Decoding comes first, so a decode that throws leaves ImageData and the bitmap unchanged.
        Image = new Bitmap(ms);
        ImageData = Convert.ToBase64String(data);
    }

    /// <summary>Load an image from a stream (e.g. a picked file).</summary>
    public void LoadFromStream(Stream stream, string? sourceName = null)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        LoadFromBytes(ms.ToArray());
        // A null sourceName clears the path, and DisplayName then shows the generic label.
        SourcePath = sourceName;
    }

    /// <summary>Restore the bitmap after deserialisation from base64.</summary>
    public void RestoreFromData()
    {
        if (string.IsNullOrEmpty(ImageData)) return;
        try
        {
            var bytes = Convert.FromBase64String(ImageData);
            LoadFromBytes(bytes);
        }
        catch { Image = null; }
    }
}
