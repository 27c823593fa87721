/*
 * Turns the paper choice into layout numbers and printer settings. The six paper indexes pick
 * preview pixel sizes at 96 dpi, content widths in points, portrait options and PrintDocument
 * paper sizes and margins. Thermal paper has no fixed height: it is measured by rendering once and
 * cached by content. Its usable width is scaled by the driver's printable-width ratio, which is
 * memoised per settings generation and, for the first generation, shared between forms per printer
 * for ten minutes.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;

namespace JalvaTec;

internal sealed partial class StatementPrintForm
{
    /// <summary>
    /// Printable ratio per printer name with the time it was read, shared by all forms and guarded
    /// by locking on the dictionary.
    /// </summary>
    private static readonly Dictionary<string, (float, DateTime)> FreshRatioCache = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly TimeSpan FreshRatioTtl = TimeSpan.FromMinutes(10);
    internal static Func<DateTime>? RatioClockForTest;
    internal static Func<float>? RatioDriverForTest;
    internal static int RatioDriverQueryCountForTest;

    /// <summary>
    /// A selected index of -1 is read as 0, the 80 mm thermal form.
    /// </summary>
    private int PaperIndex => Math.Max(0, _paper.SelectedIndex);
    private bool IsThermal => PaperIndex <= 1;
    private bool IsNarrow => PaperIndex == 1;
    private bool IsA4Half => PaperIndex == 3;

    /// <summary>
    /// A4 portrait and A5 portrait have their own options; A4 two-copy and A5 landscape share the
    /// compact options, which alone depend on HasCloudProof.
    /// </summary>
    private PortraitOptions PortraitOpts => PaperIndex switch
    {
        2 => new PortraitOptions(0.92f, false, false, 0.5f, null, 26, null, 0, false, 1, false),
        4 => new PortraitOptions(0.85f, true, true, 0.6f, null, 20, StatementTemplates.A5PortraitSizes, 16, false, 0, false),
        _ => new PortraitOptions(0.78f, true, false, 0.5f, null, 10, StatementTemplates.A5CompactSizes, 14, HasCloudProof, 0, false)
    };

    private float ContentPtWidth => PaperIndex switch
    {
        0 => 218.26772f,
        1 => 155.90552f,
        4 => 374.17325f,
        _ => 549.92126f
    };

    /// <summary>
    /// Preview pixel sizes at 96 dpi: A4 is 794x1123 for both A4 forms, A5 landscape swaps the A5
    /// portrait sides, and thermal heights are measured.
    /// </summary>
    private Size SelectedPaperPixels() => PaperIndex switch
    {
        0 => new Size(302, MeasureThermalHeightPx(302, false)),
        1 => new Size(219, MeasureThermalHeightPx(219, true)),
        2 => new Size(794, 1123),
        3 => new Size(794, 1123),
        4 => new Size(559, 794),
        _ => new Size(794, 559)
    };

    /// <summary>
    /// Renders the statement once on a 4200-pixel-tall scratch bitmap and takes the height the
    /// renderer returns, plus the top margin twice and 8 pixels. Results are cached by content, so
    /// only a change in what is printed triggers a new measurement.
    /// </summary>
    private int MeasureThermalHeightPx(int widthPx, bool narrow)
    {
        var data = BuildRenderData();
        var content = ThermalContentRect(new Rectangle(0, 0, widthPx, 4200), true);
        var key = ThermalHeightKey(widthPx, narrow, content, data);
        if (_thermalHeights.TryGetValue(key, out var cached)) return cached;
        ThermalMeasureCountForTest++;
        using var bitmap = new Bitmap(widthPx, 4200);
        using var g = Graphics.FromImage(bitmap);
        var height = (int)(StatementTemplates.RenderThermal(g, content, data, narrow, content.Width / ContentPtWidth) + content.Top * 2f + 8f);
        _thermalHeights[key] = height;
        return height;
    }

    internal int ThermalMeasureCountForTest { get; private set; }

    /// <summary>
    /// Key for the thermal height cache. It joins every field that can change the thermal layout,
    /// using the ASCII unit, record and group separators so that field text cannot run into its
    /// neighbour. Print time is left out and the issue date is kept only to the minute, so
    /// reopening at another time reuses the height.
    /// </summary>
    private string ThermalHeightKey(int widthPx, bool narrow, RectangleF content, StatementRenderData data)
    {
        static string Party(StatementParty p) => string.Join("\u001F",
            p.Name, p.RegNo, p.Representative, p.Phone, p.Fax, p.Address, p.BizType, p.BizCategory);

        var lines = string.Join("\u001E", data.Items.Select(l => string.Join("\u001F",
            l.ProductCode, l.ProductName, l.Origin, l.Spec, l.Unit, l.Grade,
            l.Quantity.ToString(CultureInfo.InvariantCulture),
            l.UnitPrice.ToString(CultureInfo.InvariantCulture),
            l.Amount.ToString(CultureInfo.InvariantCulture),
            l.Memo, l.Corner)));
        return string.Join("\u001D", new object?[]
        {
            widthPx, narrow, data.ReceiverSign?.Png.Length ?? 0,
            content.X, content.Y, content.Width, content.Height,
            Party(data.Supplier), Party(data.Customer),
            data.IssueDate.ToString("yyyyMMddHHmm"), data.PayMethod,
            data.PrevBalance, data.Paid, data.Discount, data.PaidNote, data.ShowBalance,
            data.BankName, data.AccountNumber, data.AccountHolder, data.CustomNotes,
            data.AddonTopLine, data.DayCombinedQtyLine, data.QrLabel, data.QrCaption,
            _cloudUrl ?? "", lines
        });
    }

    /// <summary>
    /// Insets the thermal area by fixed side and vertical margins. The width is then multiplied by
    /// the printable ratio (when asked) and by the user width setting; for 302 pixels the width
    /// before scaling is 302 - 2*5.669 = 290.66.
    /// </summary>
    private RectangleF ThermalContentRect(Rectangle bounds, bool applyPrintableRatio = false)
    {
        const float side = 5.6692915f;
        const float vertical = 15.118111f;
        var width = (bounds.Width - side * 2f) * (applyPrintableRatio ? PrintableRatio() : 1f);
        return new RectangleF(bounds.Left + side, bounds.Top + vertical, width * ThermalWidthScale, bounds.Height - vertical * 2f);
    }

    internal float ThermalContentWidthForTest() => ThermalContentRect(new Rectangle(0, 0, 302, 1000), true).Width;

    /// <summary>
    /// Returns the driver printable-width ratio, computed once per settings generation. Only
    /// generation 0, the settings as the form opened, uses the shared per-printer cache; after any
    /// settings change the driver is asked again.
    /// </summary>
    private float PrintableRatio()
    {
        if (_ratioMemo is { } memo && memo.Item1 == _docGen) return memo.Item2;
        float ratio;
        if (_docGen == 0)
        {
            string printer;
            try { printer = _document.PrinterSettings.PrinterName ?? ""; }
            catch (Exception) { printer = ""; }
            var now = RatioClockForTest?.Invoke() ?? DateTime.Now;
            (float, DateTime) cached;
            bool fresh;
            // An entry counts as fresh only if it is under ten minutes old and not dated in the
            // future, so a clock set backwards forces a new query.
            lock (FreshRatioCache)
                fresh = FreshRatioCache.TryGetValue(printer, out cached) && now - cached.Item2 < FreshRatioTtl && now >= cached.Item2;
            if (fresh)
            {
                ratio = cached.Item1;
            }
            else
            {
                ratio = QueryPrintableRatio();
                lock (FreshRatioCache) FreshRatioCache[printer] = (ratio, now);
            }
        }
        else
        {
            ratio = QueryPrintableRatio();
        }
        _ratioMemo = (_docGen, ratio);
        return ratio;
    }

    private void DocumentSettingsChanged() => _docGen++;

    internal static void ClearRatioCacheForTest()
    {
        lock (FreshRatioCache) FreshRatioCache.Clear();
    }

    /// <summary>
    /// Ratio of printable width to paper width from the driver, accepted only when the printable
    /// width is at least 100 and no wider than the paper; for example 288/315 gives 0.914. An
    /// invalid printer or an out-of-range value gives 1.
    /// </summary>
    private float QueryPrintableRatio()
    {
        RatioDriverQueryCountForTest++;
        if (RatioDriverForTest is { } driver) return driver();
        try
        {
            var settings = _document.DefaultPageSettings;
            float paper = settings.PaperSize.Width;
            var printable = settings.PrintableArea.Width;
            if (paper > 0f && printable >= 100f && printable <= paper) return printable / paper;
        }
        catch (InvalidPrinterException)
        {
        }
        return 1f;
    }

    /// <summary>
    /// Reads the user thermal width percentage; values from 70 to 100 scale the width (85 gives
    /// 0.85), and anything else, or text that does not parse, gives full width.
    /// </summary>
    private float ThermalWidthScale =>
        float.TryParse(_db.GetSetting("print.thermal_width_pct", "100"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)
        && pct >= 70f && pct <= 100f
            ? pct / 100f
            : 1f;

    /// <summary>
    /// Applies the saved printer, orientation, paper size and margins for the current paper choice.
    /// Only this form's own document raises the settings generation; a document passed in by a
    /// caller does not.
    /// </summary>
    private void ConfigurePrinter(PrintDocument? target = null)
    {
        var document = target ?? _document;
        if (target == null) DocumentSettingsChanged();
        var printer = _db.GetSetting(PrinterSettingKey, "");
        if (!string.IsNullOrEmpty(printer)) document.PrinterSettings.PrinterName = printer;
        document.DefaultPageSettings.Landscape = false;
        switch (PaperIndex)
        {
            case 0:
                document.DefaultPageSettings.PaperSize = ThermalPaper();
                document.DefaultPageSettings.Margins = new Margins(6, 6, 16, 16);
                break;
            case 1:
                document.DefaultPageSettings.PaperSize = ThermalPaper();
                document.DefaultPageSettings.Margins = new Margins(5, 5, 14, 14);
                break;
            case 2:
            case 3:
                document.DefaultPageSettings.PaperSize = PrintSupport.A4(document);
                document.DefaultPageSettings.Margins = new Margins(30, 30, 30, 30);
                break;
            case 4:
                document.DefaultPageSettings.PaperSize = PrintSupport.A5(document);
                document.DefaultPageSettings.Margins = new Margins(30, 30, 30, 30);
                break;
            default:
                document.DefaultPageSettings.PaperSize = PrintSupport.A5(document);
                document.DefaultPageSettings.Landscape = true;
                document.DefaultPageSettings.Margins = new Margins(30, 30, 30, 30);
                break;
        }
        // The user print offset is applied last, on top of the per-paper margins (PrintDocument
        // margins are in hundredths of an inch).
        document.DefaultPageSettings.Margins = PrintSupport.WithOffset(_db, document.DefaultPageSettings.Margins);
    }

    /// <summary>
    /// Thermal paper height comes from the measured pixel height converted from 96 dpi to
    /// hundredths of an inch, plus 30, with a floor of 500 (80 mm) or 460 (57 mm). A 900-pixel page
    /// gives 937 + 30 = 967.
    /// </summary>
    private PaperSize ThermalPaper() => !IsNarrow
        ? new PaperSize("80mm Receipt", 315, Math.Max(500, (int)(MeasureThermalHeightPx(302, false) * 100d / 96d) + 30))
        : new PaperSize("57mm Receipt", 228, Math.Max(460, (int)(MeasureThermalHeightPx(219, true) * 100d / 96d) + 30));
}
