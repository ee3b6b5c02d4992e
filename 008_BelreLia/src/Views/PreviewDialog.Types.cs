/*
 * Private nested types hold data for the preview dialog's pages, serial numbers, RFID codes, bound
 * data sources and fetch results, with no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using BelreLia.Core.DataSource;
using BelreLia.Core.Export;
using BelreLia.Core.Serialization;
using BelreLia.Models;
using Labeling.Integrations;

namespace BelreLia.Views;

/// <summary>The rendered output: a page gallery (1..N for multi-page) + export/print/RFID/UDI/preflight/approve.</summary>
public partial class PreviewDialog : UserControl
{
    /// <summary>One displayed page + everything redraw needs to replace it in place.</summary>
    private sealed record PreviewPageVisual(Border Page, Image Image, double WidthMm, double HeightMm,
        PageTemplate Card, int SheetIndex);

    /// <summary>One serial-number element together with its barcode, its config and its values.</summary>
    private sealed class SerialRun
    {
        /// <summary>
        /// Unlike Config and Values, these three are not required, so an initializer may leave them
        /// unset; null! only silences nullable warnings.
        /// </summary>
        public SerialElement SerialElement { get; init; } = null!;
        public BarcodeElement BarcodeElement { get; init; } = null!;
        public string OriginalDisplayValue { get; init; } = null!;
        public required SerialConfig Config { get; init; }
        public required string[] Values { get; init; }
    }

    /// <summary>
    /// Groups one card template with its sheet layout, sheet count and serial runs.
    /// </summary>
    private sealed class CardPages
    {
        public required PageTemplate Card { get; init; }
        public required SheetLayout Layout { get; init; }
        public required int SheetCount { get; init; }
        public required List<SerialRun> Serials { get; init; }
    }

    /// <summary>
    /// Pairs a CardPages plan with a list of EPC strings.
    /// </summary>
    private sealed class RfidPages
    {
        public required CardPages Plan { get; init; }
        public required List<string> Epcs { get; init; }
    }

    /// <summary>
    /// Links a card to a data source profile's id, name and type.
    /// </summary>
    private sealed record BoundCard(PageTemplate Card, Guid ProfileId, string ProfileName, DataSourceType Type);

    /// <summary>
    /// Cursor is nullable and kept alongside a separate HasMore flag.
    /// </summary>
    private sealed record PendingCheckpoint(string LabelKey, string? NextCursor, bool HasMore);

    /// <summary>
    /// Error, Data and Page are all nullable; Paged is carried beside them.
    /// </summary>
    private sealed record FetchOutcome(bool Ok, string? Error, ExternalDataResultDto? Data,
        ExternalDataPageDto? Page, bool Paged);
}
