/*
 * Prints a rendered label bitmap on Windows. AskPrintOptions shows the native comdlg32 print
 * dialog through PrintDlgExW and reads the chosen printer name from DEVNAMES and the copy count
 * from DEVMODE. It then frees every handle the dialog returned. Print reloads the Avalonia bitmap
 * as a GDI+ bitmap and sends it through PrintDocument, with a paper size equal to the label and
 * zero margins. DrawPage draws the image across that size in hundredths of an inch. Each public
 * method first checks for Windows 6.1 or later, and Print reports failure as a message string
 * rather than an exception.
 */
using Avalonia.Media.Imaging;
using System.Runtime.InteropServices;

namespace BelreLia.Core.Printing;

/// <summary>
/// Windows 原生打印实现 —— 走 comdlg32 <c>PrintDlgExW</c> 的原生打印对话框。
///
/// <para>对话框由 Windows 自己创建并置为 owner 窗口的模态子窗口，因此它嵌在主窗口的消息循环里。</para>
///
/// <para>对话框只返回打印选项、不发送页面 —— 发送走 .NET <see cref="System.Drawing.Printing.PrintDocument"/>
/// 的打印 API（<see cref="Print"/>）。</para>
/// </summary>
public sealed class WindowsPrintService : IPrintService
{
    // 1 英寸 = 25.4 mm → 1 mm ≈ 3.937 个 1/100 英寸（PaperSize / Margins 的单位）
    private const double PerMm = 3.937007874015748;
    private const string NotSupported = "当前平台不支持直接打印，请改用「导出」。";

    /// <summary>
    /// The selection and page-range choices are hidden because the label is always sent as one
    /// page.
    /// </summary>
    private const int PD_NOSELECTION = 0x00000004;
    private const int PD_NOPAGENUMS = 0x00000008;
    /// <summary>
    /// With this flag the dialog creates a device context, which is deleted in the finally block of
    /// AskPrintOptions.
    /// </summary>
    private const int PD_RETURNDC = 0x00000100;
    /// <summary>
    /// With this flag the copy count goes into the DEVMODE rather than nCopies, which is why
    /// ReadCopies reads DEVMODE first and uses nCopies only as a fallback.
    /// </summary>
    private const int PD_USEDEVMODECOPIESANDCOLLATE = 0x00040000;

    /// <summary>
    /// Only Print is accepted. Any other result, such as Apply followed by Cancel, yields null.
    /// </summary>
    private const int PD_RESULT_PRINT = 1;

    /// <summary>
    /// Opens the dialog on its General page.
    /// </summary>
    private const int START_PAGE_GENERAL = -1;

    /// <summary>DEVMODEW 中 dmCopies 字段的字节偏移。</summary>
    private const int DevModeCopiesOffset = 0x56;

    /// <summary>
    /// Four 16-bit offsets, read straight from the locked DEVNAMES block; Pack = 2 keeps the header
    /// at 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct DEVNAMES
    {
        public short wDriverOffset;
        public short wDeviceOffset;
        public short wOutputOffset;
        public short wDefault;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern int PrintDlgExW(ref PRINTDLGEX lppd);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr hMem);

    /// <summary>
    /// The field order and sizes must match the native PRINTDLGEX; lStructSize tells the dialog
    /// which size the marshaled struct has.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PRINTDLGEX
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hDevMode;
        public IntPtr hDevNames;
        public IntPtr hDC;
        public int Flags;
        public int Flags2;
        public int ExclusionFlags;
        public int nPageRanges;
        public int nMaxPageRanges;
        public IntPtr lpPageRanges;
        public int nMinPage;
        public int nMaxPage;
        public int nCopies;
        public IntPtr hInstance;
        public IntPtr lpPrintTemplateName;
        public IntPtr lpCallback;
        public int nPropertyPages;
        public IntPtr lphPropertyPages;
        public int nStartPage;
        public int dwResultAction;
    }

    public bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(6, 1);

    /// <summary>
    /// The default printer is flagged by a case-insensitive name match. If the settings cannot be
    /// read, no printer is flagged and the list is still returned. Any other failure gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<PrinterInfo> GetPrinters()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            return Array.Empty<PrinterInfo>();

        try
        {
            string? def = null;
            try { def = new System.Drawing.Printing.PrinterSettings().PrinterName; }
            catch { /* 无默认打印机时忽略 */ }

            return System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Select(n => new PrinterInfo(n, string.Equals(n, def, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<PrinterInfo>();
        }
    }

    /// <summary>
    /// Returns null when the user does not choose Print. The finally block frees the DEVMODE and
    /// DEVNAMES memory and deletes the DC on every path, including the early returns.
    /// </summary>
    public PrintJobOptions? AskPrintOptions(IntPtr ownerHandle, string documentName)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            return null;

        var dialog = new PRINTDLGEX
        {
            lStructSize = Marshal.SizeOf<PRINTDLGEX>(),
            hwndOwner = ownerHandle,
            Flags = PD_RETURNDC | PD_USEDEVMODECOPIESANDCOLLATE | PD_NOPAGENUMS | PD_NOSELECTION,
            nMinPage = 1,
            nMaxPage = 1,
            nCopies = 1,
            nStartPage = START_PAGE_GENERAL
        };

        int hr = PrintDlgExW(ref dialog);
        try
        {
            // <c>PrintDlgExW</c> 返回 S_OK（=0）仅表示对话框本身正常，还得再看用户点的是
            // 「打印」还是「取消」—— <c>dwResultAction</c> 才是真正的结果。
            if (hr != 0)
                return new PrintJobOptions(null, 1);

            if (dialog.dwResultAction != PD_RESULT_PRINT)
                return null;

            int copies = ReadCopies(dialog.hDevMode, dialog.nCopies);
            string? deviceName = ReadDeviceName(dialog.hDevNames);
            return new PrintJobOptions(deviceName, copies);
        }
        finally
        {
            // <c>PD_RETURNDC</c> 拿到的 HDC 归调用方释放，不管用户是点打印还是取消。
            if (dialog.hDevMode != IntPtr.Zero) GlobalFree(dialog.hDevMode);
            if (dialog.hDevNames != IntPtr.Zero) GlobalFree(dialog.hDevNames);
            if (dialog.hDC != IntPtr.Zero) DeleteDC(dialog.hDC);
        }
    }

    /// <summary>从 DEVMODE 读份数；任何一层解引用失败都回退到 dlg.nCopies，绝不让本机调用抛异常。</summary>
    private static int ReadCopies(IntPtr hDevMode, int fallback)
    {
        IntPtr ptr = IntPtr.Zero;
        try
        {
            if (hDevMode != IntPtr.Zero)
                ptr = GlobalLock(hDevMode);

            // The size check guarantees that the two bytes at the dmCopies offset lie inside the
            // block before reading. Reads of 150 copies clamp to 99, while 0 or a negative value
            // falls through to the fallback.
            if (ptr != IntPtr.Zero && GlobalSize(hDevMode).ToUInt64() >= DevModeCopiesOffset + sizeof(short))
            {
                short copies = Marshal.ReadInt16(ptr, DevModeCopiesOffset);
                if (copies >= 1)
                    return Math.Clamp((int)copies, 1, 99);
            }
        }
        catch (Exception)
        {
            // 读取 DEVMODE 失败时不能因此拿不到打印选项，直接回退
            // PrintDlgExW.nCopies，确保返回的份数永远有一个安全值。
        }
        finally
        {
            if (ptr != IntPtr.Zero) GlobalUnlock(hDevMode);
        }
        return Math.Clamp(fallback, 1, 99);
    }

    /// <summary>
    /// 从 DEVNAMES 取出用户在系统对话框里选中的打印机名称。
    /// 布局：wDriverOffset / wDeviceOffset / wOutputOffset 都表示从 DEVNAMES 起始位置按 char 计的偏移，
    /// 所以取名必须用 <c>GlobalSize</c> 夹住读取范围，绝不能无条件 <c>PtrToStringUni(ptr + offset)</c>。
    /// </summary>
    private static string? ReadDeviceName(IntPtr hDevNames)
    {
        if (hDevNames == IntPtr.Zero)
            return null;

        IntPtr ptr = GlobalLock(hDevNames);
        if (ptr == IntPtr.Zero)
            return null;

        try
        {
            long bufferSize = (long)GlobalSize(hDevNames).ToUInt64();
            int headerSize = Marshal.SizeOf<DEVNAMES>();
            if (bufferSize < headerSize)
                return null;

            DEVNAMES header = Marshal.PtrToStructure<DEVNAMES>(ptr);

            // wDeviceOffset 是 char（2 字节）单位的偏移，bufferSize 是字节数。
            long nameBytes = bufferSize - header.wDeviceOffset * 2L;
            if (header.wDeviceOffset <= 0 || nameBytes < sizeof(char))
                return null;

            int charCount = (int)(nameBytes / sizeof(char));
            char[] chars = new char[charCount];
            int length = 0;
            // Reading stops at the first NUL or at the end of the block, so a name without a
            // terminator cannot read past the buffer.
            while (length < charCount)
            {
                char ch = (char)Marshal.ReadInt16(ptr, header.wDeviceOffset * 2 + length * sizeof(char));
                if (ch == '\0') break;
                chars[length++] = ch;
            }
            return length > 0 ? new string(chars, 0, length) : null;
        }
        catch (Exception)
        {
            // 名称读取任何一步出错都退回默认打印机，不让打印整个失败。
            return null;
        }
        finally
        {
            GlobalUnlock(hDevNames);
        }
    }

    /// <summary>
    /// Returns null on success, or a user-facing error message on failure. A blank printerName
    /// keeps the default printer, and copies are clamped to 1 to 99.
    /// </summary>
    public string? Print(Bitmap page, double widthMm, double heightMm, string? printerName, int copies)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            return NotSupported;
        if (page is null || page.PixelSize.Width <= 0)
            return "页面渲染失败，无法打印。";

        try
        {
            using var ms = new MemoryStream();
            // The Avalonia bitmap is encoded into memory and decoded again as a GDI+ bitmap for
            // System.Drawing.
            page.Save(ms);
            ms.Position = 0;
            using var gdi = new System.Drawing.Bitmap(ms);

            using var doc = new System.Drawing.Printing.PrintDocument
            {
                DocumentName = $"标签 {widthMm:0.##}×{heightMm:0.##}mm"
            };
            if (!string.IsNullOrWhiteSpace(printerName))
                doc.PrinterSettings.PrinterName = printerName;
            if (!doc.PrinterSettings.IsValid)
                return "打印机不可用：" + (printerName ?? "（默认打印机）");

            doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 99);

            // 把页面尺寸明确设为标签尺寸，直接给目标纸张最稳。标签按整张内容走 margins=0，
            // 不能再吃系统默认页边距，否则边距以外的内容会被裁掉。
            int targetW = (int)Math.Round(widthMm * PerMm);
            // Hundredths of an inch, rounded; a 100 × 60 mm label becomes 394 × 236.
            int targetH = (int)Math.Round(heightMm * PerMm);
            // If the driver rejects the custom size or margins, the error is ignored and printing
            // continues with the document's defaults.
            try
            {
                var pageSettings = doc.DefaultPageSettings;
                pageSettings.PaperSize = new System.Drawing.Printing.PaperSize("Label", targetW, targetH);
                pageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
            }
            catch (Exception)
            {
            }

            // The handler captures gdi; both stay alive because Print runs inside the same using
            // scope.
            doc.PrintPage += (_, e) => DrawPage(e, gdi, targetW, targetH);

            doc.Print();
            return null;
        }
        catch (Exception ex)
        {
            return "打印失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 把渲染位图按标签真实尺寸铺在页面 graphics 上。
    /// </summary>
    private static void DrawPage(
            System.Drawing.Printing.PrintPageEventArgs e,
            System.Drawing.Bitmap gdi,
            int targetW,
            int targetH)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) return;

        var g = e.Graphics;
        if (g is null)
        {
            // Without a Graphics object the page is left blank and the job ends.
            e.HasMorePages = false;
            return;
        }

        g.PageUnit = System.Drawing.GraphicsUnit.Display;

        // 整张标签按标签尺寸（1/100 英寸）铺满页面，与设定的纸张尺寸一致。
        g.DrawImage(gdi, new System.Drawing.Rectangle(0, 0, targetW, targetH));
        e.HasMorePages = false;
    }
}
