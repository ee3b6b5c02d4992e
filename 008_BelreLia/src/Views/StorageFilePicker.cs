/*
 * Lets a view pick files and get their contents in memory. Both public methods first hand the
 * request to PlatformFilePicker when it reports an override. Otherwise they build open options
 * from the request's title and patterns, ask the storage provider of the anchor's top-level window
 * through OpenAsync, and read each chosen file fully with ReadAsync. Each result is a PickedFile
 * carrying an empty first field, the file name, the byte count, the local path if any, and the
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BelreLia.Core.Integration;

namespace BelreLia.Views;

/// <summary>
/// File picker backed by the Avalonia <see cref="IStorageProvider"/> of the
/// <see cref="TopLevel"/> that hosts the given anchor. Defers to
/// <see cref="PlatformFilePicker"/> when an override is installed.
/// </summary>
internal static class StorageFilePicker
{
    /// <summary>
    /// Yields null when the anchor has no TopLevel, which makes OpenAsync return null and the
    /// callers return nothing.
    /// </summary>
    private static IStorageProvider? StorageOf(Avalonia.Visual anchor) =>
        TopLevel.GetTopLevel(anchor)?.StorageProvider;

    /// <summary>
    /// Opens the platform file picker and reads each chosen file into memory.
    /// Returns an empty list when nothing was picked or no storage provider is available.
    /// </summary>
    public static async Task<IReadOnlyList<PickedFile>> PickManyAsync(Avalonia.Visual anchor, FilePickRequest request)
    {
        // The override takes precedence, and in that case the anchor is never consulted.
        if (PlatformFilePicker.HasOverride)
        {
            return await PlatformFilePicker.PickManyAsync(request);
        }

        IReadOnlyList<IStorageFile>? files = await OpenAsync(
            anchor,
            new FilePickerOpenOptions
            {
                Title = request.Title,
                AllowMultiple = request.AllowMultiple,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(request.Title)
                    {
                        // A single filter entry, labelled with the request title, holds all
                        // requested patterns.
                        Patterns = request.Patterns.ToArray(),
                    },
                },
            });

        // Null means no storage provider was found, and an empty list means nothing was chosen.
        if (files is null || files.Count == 0)
        {
            return Array.Empty<PickedFile>();
        }

        var result = new List<PickedFile>(files.Count);
        foreach (var file in files)
        {
            // Files are read one after another, each wholly into memory, so the reported length
            // equals the bytes read; a 3-byte file gives a length of 3.
            byte[] bytes = await ReadAsync(file);
            result.Add(new PickedFile(
                string.Empty,
                file.Name,
                bytes.LongLength,
                file.TryGetLocalPath(),
                bytes));
        }
        return result;
    }

    public static async Task<PickedFile?> PickSingleAsync(Avalonia.Visual anchor, FilePickRequest request)
    {
        if (PlatformFilePicker.HasOverride)
        {
            return await PlatformFilePicker.PickAsync(request);
        }

        IReadOnlyList<IStorageFile>? files = await OpenAsync(
            anchor,
            new FilePickerOpenOptions
            {
                Title = request.Title,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(request.Title)
                    {
                        Patterns = request.Patterns.ToArray(),
                    },
                },
            });

        if (files is null || files.Count == 0)
        {
            return null;
        }

        // AllowMultiple is false, so only the first entry is used.
        IStorageFile file = files[0];
        byte[] bytes = await ReadAsync(file);
        return new PickedFile(string.Empty, file.Name, bytes.LongLength, file.TryGetLocalPath(), bytes);
    }

    private static async Task<IReadOnlyList<IStorageFile>?> OpenAsync(Avalonia.Visual anchor, FilePickerOpenOptions options)
    {
        IStorageProvider? storage = StorageOf(anchor);
        return storage is null ? null : await storage.OpenFilePickerAsync(options);
    }

    private static async Task<byte[]> ReadAsync(IStorageFile file)
    {
        Stream stream = await file.OpenReadAsync();
        // Disposes the stream even if the copy throws.
        await using (stream)
        {
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
    }
}
