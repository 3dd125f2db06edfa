/*
 * Builds a report of up to three A4 pages from the measurement snapshots and free-text fields held
 * in SessionReport. Create first assembles one StackPanel body per page. The first page always
 * holds the header, the session details and the W&F block or a placeholder; a second page appears
 * only with band or recording data, and a third only with azimuth data. Each body is wrapped in a
 * fixed-size page with a numbered footer, laid out off-screen and rendered to a JPEG. WritePdf
 * then writes the PDF structure by hand around those JPEGs, with a page, a content stream and an
 * image object for each page, an info object and a cross-reference table.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Collections.Generic;

namespace TalriNor;

/// <summary>
/// Session report: combines all measured tiles into a multi-page A4 PDF.
/// Each page is built as a WPF visual (fixed page size, header with logo),
/// rasterised and embedded in the PDF as a JPEG — so the PDF opens instantly
/// (no per-page font subsetting) and looks exactly like the on-screen charts.
/// </summary>
public static class ReportPdf
{
    const double PW = 794, PH = 1123;     // A4 in 96 dpi DIPs
    /// <summary>
    /// Page margin in DIPs. Left and right it leaves 794 − 2 × 40 = 714 DIPs of content width,
    /// which is the width each chart block below is given.
    /// </summary>
    const double M = 40;

    /// <summary>
    /// Looks up an application resource by key and casts it; a key holding another type throws at
    /// the cast.
    /// </summary>
    static Brush Br(string key) => (Brush)System.Windows.Application.Current.Resources[key];
    static FontFamily Ff(string key) => (FontFamily)System.Windows.Application.Current.Resources[key];

    /// <summary>
    /// Margin and wrapping are set only when the caller asks for them; otherwise the TextBlock
    /// keeps its defaults.
    /// </summary>
    static TextBlock Tx(string s, double size, string brush = "TextBrush", string font = "FontBody",
        Thickness? margin = null, bool wrap = false)
    {
        var tb = new TextBlock { Text = s, FontSize = size, Foreground = Br(brush),
            FontFamily = Ff(font) };
        if (margin != null) tb.Margin = margin.Value;
        if (wrap) tb.TextWrapping = TextWrapping.Wrap;
        return tb;
    }

    /// <summary>
    /// The logo sits in the auto-sized column 0 and the right-aligned title lines sit in the star
    /// column 1, with a one-DIP gold rule under both.
    /// </summary>
    static UIElement Header()
    {
        var root = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Logo; a missing asset is skipped
        try
        {
            // Any exception while creating the image leaves column 0 empty, and the title column
            // is still added below.
            var img = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
                Height = 34, HorizontalAlignment = HorizontalAlignment.Left
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            row.Children.Add(img);
        }
        catch { }
        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var t1 = Tx("FENVAVEL TAPELAB", 18, "GoldBrush", "FontHead");
        t1.HorizontalAlignment = HorizontalAlignment.Right;
        var t2 = Tx(Loc.T("sr.pdf.title"), 12, "DimBrush");
        t2.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(t1);
        right.Children.Add(t2);
        Grid.SetColumn(right, 1);
        row.Children.Add(right);
        root.Children.Add(row);
        root.Children.Add(new Border { Height = 1, Background = Br("GoldBrush") });
        return root;
    }

    /// <summary>
    /// Label/value grid: labels get a fixed 150-DIP column and values wrap in the rest.
    /// </summary>
    static UIElement Info()
    {
        var g = new Grid { Margin = new Thickness(0, 4, 0, 6) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Adds a row only for a non-blank value and advances the shared row counter only then, so
        // skipped fields leave no gap. If Customer is blank, the deck row lands in row 0.
        void Row(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Tx(label, 11, "DimBrush", margin: new Thickness(0, 4, 0, 2));
            var v = Tx(value, 13, margin: new Thickness(0, 2, 0, 2), wrap: true);
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            g.Children.Add(l); g.Children.Add(v);
            row++;
        }
        var wf = SessionReport.Wf;
        // Customer / deck / serial — free-text fields; deck falls back to the
        // measured device name
        Row(Loc.T("sr.cust"), SessionReport.Customer);
        Row(Loc.T("sr.deck"), DeckName());
        Row(Loc.T("sr.serial"), SessionReport.Serial);
        Row(Loc.T("sr.date"), DateText());
        Row(Loc.T("sr.mech"), wf?.Mech ?? "");
        var srcs = new List<string>();          // distinct sources, in order
        // Sources are taken in the order W&F, band, recording, azimuth. Null, blank and repeated
        // ones are dropped, and the rest are joined one per line into a single wrapping value.
        foreach (var s in new[] { wf?.Source, SessionReport.Pb?.Source,
            SessionReport.Rec?.Source, SessionReport.Az?.Source })
            if (!string.IsNullOrWhiteSpace(s) && !srcs.Contains(s)) srcs.Add(s);
        Row(Loc.T("sr.src"), string.Join("\n", srcs));
        Row(Loc.T("sr.notes"), SessionReport.Notes);
        return g;
    }

    /// <summary>Deck name shown in the report: the user field, else the device name.</summary>
    static string DeckName()
        => !string.IsNullOrWhiteSpace(SessionReport.Deck) ? SessionReport.Deck.Trim()
            : SessionReport.Wf?.Device ?? "";

    /// <summary>The free Date text, else today as "dd.MM.yyyy".</summary>
    static string DateText()
        => string.IsNullOrWhiteSpace(SessionReport.Date)
            ? DateTime.Now.ToString("dd.MM.yyyy") : SessionReport.Date.Trim();

    static UIElement Section(string title)
        => Tx(title, 17, "GoldBrush", "FontHead", new Thickness(0, 14, 0, 6));

    /// <summary>
    /// Stands in for a measurement block whose snapshot is null.
    /// </summary>
    static UIElement NotDone()
    {
        var b = new Border { Height = 70, Background = Br("Panel2Brush"), BorderBrush = Br("LineBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 6) };
        b.Child = new TextBlock { Text = Loc.T("sr.notdone"), Foreground = Br("DimBrush"),
            FontSize = 13, FontFamily = Ff("FontBody"), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        return b;
    }

    /// <summary>
    /// The value text may contain line breaks, as Stat's two-line output does.
    /// </summary>
    static Border Box(string title, string text, Thickness margin)
    {
        var sp = new StackPanel();
        sp.Children.Add(Tx(title, 11, "DimBrush"));
        sp.Children.Add(Tx(text, 12, font: "FontMono", margin: new Thickness(0, 4, 0, 0)));
        return new Border { Background = Br("Panel2Brush"), BorderBrush = Br("LineBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8), Margin = margin, Child = sp };
    }

    /// <summary>
    /// Summarises the Y values as an average line, then min and max, formatted with the current
    /// culture. refHz &gt; 0 marks a speed series: the unit becomes Hz and the average's percent
    /// deviation from refHz is appended.
    /// </summary>
    static string Stat(IReadOnlyList<Point> pts, string fmt, double refHz = 0)
    {
        // An empty series yields a dash rather than dividing by zero.
        if (pts.Count == 0) return "–";
        double mn = double.MaxValue, mx = double.MinValue, s = 0;
        foreach (var p in pts) { mn = Math.Min(mn, p.Y); mx = Math.Max(mx, p.Y); s += p.Y; }
        double avg = s / pts.Count;
        var inv = CultureInfo.CurrentCulture;
        string u = refHz > 0 ? " Hz" : " %";
        string avgLine = Loc.T("rep.avg") + " " + avg.ToString(fmt, inv) + u;
        // With refHz 3000 and an average of 3015, the deviation is (3015/3000 − 1) × 100, shown as
        // +0.50 %. The three format sections force a sign on non-zero values.
        if (refHz > 0) avgLine += $" ({(avg / refHz - 1) * 100:+0.00;-0.00;0.00} %)";   // speed: average deviation
        return $"{avgLine}\n{Loc.T("rep.min")} {mn.ToString(fmt, inv)} · {Loc.T("rep.max")} {mx.ToString(fmt, inv)}{u}";
    }

    /// <summary>Least-squares linear fit of the series, sampled at both ends (the trend line).</summary>
    static List<Point> Trend(IReadOnlyList<Point> pts)
    {
        var line = new List<Point>();
        int n = pts.Count;
        // Fewer than two points give an empty list, so the chart receives an empty trend series.
        if (n < 2) return line;
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        foreach (var p in pts) { sx += p.X; sy += p.Y; sxx += p.X * p.X; sxy += p.X * p.Y; }
        double den = n * sxx - sx * sx;
        // den is zero when all X values are equal; no line is returned then rather than dividing
        // by zero.
        if (Math.Abs(den) < 1e-12) return line;
        // Ordinary least squares. The points (0,1), (1,3), (2,5) give sx 3, sy 9, sxx 5, sxy 13,
        // den 6, slope (39 − 27)/6 = 2 and intercept (9 − 6)/3 = 1, so the line runs from (0,1) to
        // (2,5).
        double slope = (n * sxy - sx * sy) / den, ic = (sy - slope * sx) / n;
        // The line spans the X values of the first and last points, so the series must be in X
        // order.
        double x0 = pts[0].X, x1 = pts[n - 1].X;
        line.Add(new Point(x0, ic + slope * x0));
        line.Add(new Point(x1, ic + slope * x1));
        return line;
    }

    static UIElement WfBlock(WfSnapshot w)
    {
        var sp = new StackPanel();
        if (w.IsDemo)
            sp.Children.Add(Tx(Loc.T("sr.demo"), 11, "RedBrush", margin: new Thickness(0, 0, 0, 4)));
        // Stat boxes
        var stats = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 3,
            Margin = new Thickness(0, 0, 0, 6) };
        // Only the speed box passes refHz, so only it gets Hz units and the deviation. The margins
        // 0/5, 3/3 and 5/0 leave even gaps between the three cells.
        stats.Children.Add(Box(Loc.T("rep.speed"), Stat(w.Hz, "0.0", refHz: w.RefHz), new Thickness(0, 0, 5, 0)));
        stats.Children.Add(Box(Loc.T("rep.wrms"), Stat(w.Wrms, "0.000"), new Thickness(3, 0, 3, 0)));
        stats.Children.Add(Box(Loc.T("rep.peak"), Stat(w.Peak, "0.000"), new Thickness(5, 0, 0, 0)));
        sp.Children.Add(stats);
        // Limit line: the deck's spec against the highest measured WRMS
        if (!double.IsNaN(w.Limit) && w.Wrms.Count > 0)
        {
            // Starts at MinValue so the first sample always wins; the guard above ensures there is
            // at least one sample.
            double meas = double.MinValue;
            foreach (var p in w.Wrms) meas = Math.Max(meas, p.Y);
            var ci = CultureInfo.CurrentCulture;
            sp.Children.Add(Tx($"{Loc.T("sr.limit")}: {w.Limit.ToString("0.000", ci)} %   ·   " +
                               $"{Loc.T("sr.measmax")}: {meas.ToString("0.000", ci)} %",
                12, "GoldLightBrush", "FontMono", new Thickness(0, 0, 0, 6)));
        }
        // The chart: both W&F curves on the left axis, the speed on the right axis,
        // plus a trend line for each
        string trendName = Loc.T("rep.lin");
        // CenterHz snaps to whichever of 3150 or 3000 is nearer RefHz, with ties going to 3000:
        // 3100 gives 3150, while 3075 gives 3000. XMax is the larger of the nominal duration in
        // seconds and the last WRMS X, so 45 min gives 2700 s unless the last sample is later.
        var plot = new Controls.ReportChart
        {
            Width = 1500, Height = 798, Print = false,
            Series =
            {
                new Controls.ChartSeries { Key = "wrms", Name = "WRMS", Points = w.Wrms },
                new Controls.ChartSeries { Key = "din", Name = "DIN Wtd", Points = w.Peak },
                new Controls.ChartSeries { Key = "hz", Name = "Hz", Points = w.Hz, Secondary = true },
                new Controls.ChartSeries { Key = "t_wrms", Name = trendName + " (WRMS)", Points = Trend(w.Wrms), Trend = true },
                new Controls.ChartSeries { Key = "t_din", Name = trendName + " (DIN Wtd)", Points = Trend(w.Peak), Trend = true },
                new Controls.ChartSeries { Key = "t_hz", Name = trendName + " (Hz)", Points = Trend(w.Hz), Secondary = true, Trend = true },
            },
            FixedAxes = true,
            CenterHz = Math.Abs(w.RefHz - 3150) < Math.Abs(w.RefHz - 3000) ? 3150 : 3000,
            XMax = Math.Max(w.DurationMin * 60,
                w.Wrms.Count > 0 ? w.Wrms[^1].X : 0),
            Caption = DeckName() + ", " + DateText(),
            LeftTitle = "W&F %",
            RightTitle = "Speed Hz",
            XTitle = $"Time, sec ({w.DurationMin:0}min)"
        };
        // scaled down to the page width, keeping its 1500:798 proportions
        sp.Children.Add(new Viewbox { Width = 714, Height = 798d * 714 / 1500,
            Stretch = Stretch.Fill, Child = plot });
        return sp;
    }

    /// <summary>
    /// Drawn directly at the 714-DIP content width, with the same deck and date caption as the
    /// W&amp;F chart.
    /// </summary>
    static UIElement PbBlock(PbSnapshot p)
    {
        var chart = new Controls.BandChart
        {
            Width = 714, Height = 380,
            YTitle = p.YTitle, ShowRight = p.ShowRight,
            Caption = DeckName() + ", " + DateText()
        };
        chart.SetSeries(p.Series, p.Top, p.Span);
        return chart;
    }

    static UIElement RecBlock(RecSnapshot r)
    {
        var chart = new Controls.FrChart { Width = 714, Height = 400, Caption = DeckName() + ", " + DateText() };
        chart.SetSeries(r.Series, r.Auto);
        return chart;
    }

    /// <summary>
    /// Unlike Stat, this block formats numbers with the invariant culture, so its decimal separator
    /// is always a dot.
    /// </summary>
    static UIElement AzBlock(AzSnapshot a)
    {
        var inv = CultureInfo.InvariantCulture;
        var sp = new StackPanel();
        // reading stat boxes, like on the screen
        var stats = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 3,
            Margin = new Thickness(0, 0, 0, 6) };
        // Phase and delay carry an explicit sign. The tone is shown in kHz, so 10000 Hz prints as
        // 10.00 kHz.
        stats.Children.Add(Box(Loc.T("sr.az.phase"),
            a.PhaseDeg.ToString("+0.0;-0.0;0.0", inv) + " °", new Thickness(0, 0, 5, 0)));
        stats.Children.Add(Box(Loc.T("sr.az.delay"),
            a.DelayUs.ToString("+0.00;-0.00;0.00", inv) + " µs", new Thickness(3, 0, 3, 0)));
        stats.Children.Add(Box(Loc.T("sr.az.tone"), (a.FreqHz / 1000d).ToString("0.00", inv) + " kHz",
            new Thickness(5, 0, 0, 0)));
        sp.Children.Add(stats);
        // The localised zone text is a format string that receives the zone, rounded to whole
        // microseconds, as its only argument.
        sp.Children.Add(Tx($"{Loc.T("sr.az.levels")}:  L {a.LevelL.ToString("0.0", inv)}   " +
            $"R {a.LevelR.ToString("0.0", inv)}   ·   " +
            string.Format(Loc.T("sr.az.zone"), a.ZoneUs.ToString("0", inv)),
            11, "DimBrush", margin: new Thickness(0, 0, 0, 8)));
        // gauge + trace, same parts as on the screen
        double zonePx = a.ZoneUs * 1e-6 * 360 * a.FreqHz;
        // zonePx converts the zone from microseconds to degrees of phase at the tone frequency: 10
        // µs at 10 kHz gives 10e-6 × 360 × 10000 = 36. The gauge and the trace both take this
        // value.
        var gauge = new Controls.AzimuthGauge { Width = 714, Height = 140,
            Margin = new Thickness(0, 0, 0, 8) };
        gauge.Set(a.PhaseDeg, true, a.RangeDeg, zonePx);
        sp.Children.Add(gauge);
        var trace = new Controls.PhaseTrace { Width = 714, Height = 260 };
        // tMax is the largest trace time, starting from 0. It sets the trace's time range once all
        // points have been added.
        double tMax = 0;
        foreach (var pt in a.Trace) { trace.Add(pt.X, pt.Y); tMax = Math.Max(tMax, pt.X); }
        trace.Set(a.RangeDeg, zonePx, tMax);
        sp.Children.Add(trace);
        return sp;
    }

    static FrameworkElement Page(UIElement body, int n, int total)
    {
        // The footer is added and docked to the bottom first, so with LastChildFill the content
        // border, added last, takes the height that remains above it.
        var root = new DockPanel { Width = PW, Height = PH, Background = Br("BgBrush"), LastChildFill = true };
        var footer = new Grid { Margin = new Thickness(M, 0, M, 22) };
        footer.Children.Add(Tx($"© {DateTime.Now.Year} Northfield Audio Workshop  ·  " +
                               "www.northfield-audio.example", 10, "DimBrush"));
        var pg = Tx($"{Loc.T("sr.page")} {n} / {total}", 10, "DimBrush");
        pg.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(pg);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var content = new Border { Padding = new Thickness(M, 30, M, 0) };
        content.Child = body;                   // no scrolling: one page per section
        root.Children.Add(content);
        return root;
    }

    /// <summary>Builds the report PDF in outDir and returns its path.</summary>
    public static string Create(string outDir)
    {
        // Bodies are collected before any page is wrapped, because each footer needs the final
        // page count.
        var pages = new List<UIElement>();
        var first = new StackPanel();
        first.Children.Add(Header());
        first.Children.Add(Info());
        first.Children.Add(Section(Loc.T("tile.wfs.t")));
        first.Children.Add(SessionReport.Wf != null ? WfBlock(SessionReport.Wf) : NotDone());
        pages.Add(first);
        // Either band or recording data brings in the second page; whichever of the two is missing
        // gets a placeholder.
        if (SessionReport.Pb != null || SessionReport.Rec != null)
        {
            var second = new StackPanel();
            second.Children.Add(Header());
            second.Children.Add(Section(Loc.T("tile.pb.t")));
            second.Children.Add(SessionReport.Pb != null ? PbBlock(SessionReport.Pb) : NotDone());
            second.Children.Add(Section(Loc.T("tile.rec.t")));
            second.Children.Add(SessionReport.Rec != null ? RecBlock(SessionReport.Rec) : NotDone());
            pages.Add(second);
        }
        // Azimuth has no placeholder page, so the report has one to three pages.
        if (SessionReport.Az != null)
        {
            var third = new StackPanel();
            third.Children.Add(Header());
            third.Children.Add(Section(Loc.T("tile.az.t")));
            third.Children.Add(AzBlock(SessionReport.Az));
            pages.Add(third);
        }
        var jpgs = new List<byte[]>();
        var sizes = new List<(int w, int h)>();
        // Each JPEG's pixel size is kept alongside it for the PDF image objects.
        for (int i = 0; i < pages.Count; i++)
        {
            var fe = Page(pages[i], i + 1, pages.Count);
            jpgs.Add(RenderJpeg(fe, out int w, out int h));
            sizes.Add((w, h));
        }
        string path = OutName.Next(outDir, "FENVAVEL Report", ".pdf", false);
        WritePdf(path, jpgs, sizes);
        return path;
    }

    static byte[] RenderJpeg(FrameworkElement page, out int w, out int h)
    {
        // These elements are never shown in a window, so Measure and Arrange at page size must run
        // before Render, or there is no layout to draw.
        page.Measure(new Size(PW, PH));
        page.Arrange(new Rect(0, 0, PW, PH));
        page.UpdateLayout();
        // 192 dpi is twice WPF's 96, so the 794 × 1123 DIP page maps exactly onto 1588 × 2246
        // pixels.
        w = 1588; h = 2246;             // A4 at 192 dpi
        var rtb = new RenderTargetBitmap(w, h, 192, 192, PixelFormats.Pbgra32);
        rtb.Render(page);
        var enc = new JpegBitmapEncoder { QualityLevel = 92 };
        // The premultiplied BGRA bitmap is converted to 24-bit BGR, which drops the alpha channel
        // and matches the /DeviceRGB colour space declared for the image.
        enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(rtb, PixelFormats.Bgr24, null, 0)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Minimal PDF: one full-page JPEG image per page.</summary>
    static void WritePdf(string path, List<byte[]> jpgs, List<(int w, int h)> sizes)
    {
        // Object numbers: 1 is the catalog and 2 the page tree; page i uses 3 + 3i, with its
        // content stream at 4 + 3i and its image at 5 + 3i; the info object comes last. For n = 2
        // this gives pages 3 and 6, contents 4 and 7, images 5 and 8, and info 9 = objCount.
        var inv = CultureInfo.InvariantCulture;
        int n = jpgs.Count;
        int objCount = 3 + 3 * n;
        // Indexed by object number. Slot 0 stays unused because object 0 is the free-list head in
        // the xref table.
        long[] offs = new long[objCount + 1];
        using var ms = new MemoryStream();
        // With ASCII, the character count equals the byte count, which the content stream's
        // /Length relies on.
        void Raw(string s) { byte[] b = System.Text.Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        // Records the byte offset at which the object starts; the xref table needs these exact
        // positions.
        void Begin(int id) { offs[id] = ms.Position; Raw($"{id} 0 obj\n"); }
        void End() => Raw("endobj\n");
        Raw("%PDF-1.4\n");
        Begin(1); Raw("<< /Type /Catalog /Pages 2 0 R >>\n"); End();
        var kids = new System.Text.StringBuilder();
        // Kids lists only the page objects, stepping by three: 3, 6, 9 and so on.
        for (int i = 0; i < n; i++) kids.Append(3 + 3 * i).Append(" 0 R ");
        Begin(2); Raw($"<< /Type /Pages /Count {n} /Kids [ {kids}] >>\n"); End();
        for (int i = 0; i < n; i++)
        {
            int page = 3 + 3 * i, content = page + 1, img = page + 2;
            Begin(page);
            // MediaBox is A4 in PDF points, 595.276 × 841.89.
            Raw($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {595.276.ToString("0.###", inv)} {841.89.ToString("0.###", inv)}] " +
                $"/Resources << /XObject << /Im0 {img} 0 R >> >> /Contents {content} 0 R >>\n");
            End();
            // A PDF image is drawn into a 1 × 1 unit square, so this cm matrix scales it to the
            // full page. q and Q save and restore the graphics state around the drawing.
            string cs = $"q {595.276.ToString("0.###", inv)} 0 0 {841.89.ToString("0.###", inv)} 0 0 cm /Im0 Do Q\n";
            Begin(content); Raw($"<< /Length {cs.Length} >>\nstream\n{cs}endstream\n"); End();
            Begin(img);
            // DCTDecode lets the JPEG bytes go in unchanged. /Length is their byte count; the
            // newline written after them lies outside that length.
            Raw($"<< /Type /XObject /Subtype /Image /Width {sizes[i].w} /Height {sizes[i].h} /ColorSpace /DeviceRGB " +
                $"/BitsPerComponent 8 /Filter /DCTDecode /Length {jpgs[i].Length} >>\nstream\n");
            ms.Write(jpgs[i], 0, jpgs[i].Length);
            Raw("\nendstream\n"); End();
        }
        int info = objCount;
        Begin(info); Raw("<< /Title (FENVAVEL TapeLab measurement report) /Producer (FENVAVEL TapeLab) " +
            "/Creator (FENVAVEL TapeLab) >>\n"); End();
        long xref = ms.Position;
        Raw($"xref\n0 {objCount + 1}\n0000000000 65535 f \n");
        for (int i = 1; i <= objCount; i++) Raw(offs[i].ToString("0000000000", inv) + " 00000 n \n");
        // startxref gives the byte offset of the xref keyword saved above, and /Size includes
        // object 0.
        Raw($"trailer\n<< /Size {objCount + 1} /Root 1 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, ms.ToArray());
    }

}
