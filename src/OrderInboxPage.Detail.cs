/*
 * Builds the right-hand detail pane and the bottom action bar for the selected inbox row, and
 * carries out the actions those buttons and the grid trigger. ShowDetail blocks re-entry and calls
 * ShowDetailCore, which disposes the previous controls, fills one two-column TableLayoutPanel from
 * _current and re-adds the shared _primary button. The recorded _detailWidth and _detailHeight are
 * the baseline the constructor's Resize handler compares against: a height change only resizes the
 * photo through FitDetailPhoto, while a width change leads to a delayed full rebuild. The action
 * methods write through _db or OrderInbox and then call Reload, so the grid and pane are rebuilt
 * from fresh data.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class OrderInboxPage
{
    /// <summary>
    /// Host width and client height at the last build or photo fit; the Resize handler and the
    /// delay timer compare against these to choose between a photo resize and a full rebuild.
    /// </summary>
    int _detailWidth;
    int _detailHeight;
    /// <summary>
    /// Photo of the current build, or null; it is cleared at the start of each build so
    /// FitDetailPhoto never resizes a control from a disposed layout.
    /// </summary>
    PictureBox? _detailPic;

    /// <summary>테스트용: 지금 화면을 다시 그린 횟수. 화면 넓이가 실제로 바뀔 때만 커져야 합니다(헛다시 칠 방지 점검).</summary>
    internal int DetailBuildCountForTest { get; private set; }

    /// <summary>
    /// Cheap path for a height-only change: records the new client height and, when a photo exists
    /// and is not disposed, resets its height through PhotoHeight without rebuilding anything.
    /// </summary>
    void FitDetailPhoto()
    {
        _detailHeight = _detailHost.ClientSize.Height;
        if (_detailPic is not null && !_detailPic.IsDisposed) _detailPic.Height = PhotoHeight(_detailHost, this);
    }

    /// <summary>
    /// Usable content width is the host width minus horizontal padding, a vertical scroll bar and 4
    /// logical units, never under 240 logical units; e.g. at 96 DPI a 500 px host with 14+14
    /// padding and a 17 px scroll bar gives 500-28-17-4 = 451.
    /// </summary>
    internal static int DetailWidth(Panel host, Control scale) => Math.Max(scale.LogicalToDeviceUnits(240),
        host.Width - host.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - scale.LogicalToDeviceUnits(4));

    /// <summary>
    /// Photo height is 60% of the host's client height using integer division, floored at 200
    /// logical units: a 700 px client gives 420, while a 300 px client gives 180, so the 200 floor
    /// applies.
    /// </summary>
    internal static int PhotoHeight(Panel host, Control scale) => Math.Max(scale.LogicalToDeviceUnits(200), host.ClientSize.Height * 6 / 10);

    /// <summary>상세를 그리는 동안 다시 그리기가 겹치지 않도록 재진입을 막습니다.</summary>
    bool _showingDetail;

    /// <summary>
    /// Entry point for every rebuild. A nested call made while building returns at once. The
    /// finally clears the flag even when building throws, and it stores the host size after the
    /// build as the new baseline, so the baseline matches the size the pane ended up with.
    /// </summary>
    void ShowDetail()
    {
        if (_showingDetail) return;
        _showingDetail = true;
        try { ShowDetailCore(); }
        finally { _showingDetail = false; _detailWidth = _detailHost.Width; _detailHeight = _detailHost.ClientSize.Height; }
    }

    void ShowDetailCore()
    {
        DetailBuildCountForTest++;
        // Dropped before the old controls are disposed; only a new photo built below sets it
        // again.
        _detailPic = null;
        _detailWidth = _detailHost.Width;
        _detailHeight = _detailHost.ClientSize.Height;
        var width = DetailWidth(_detailHost, this);
        _detailHost.SuspendLayout(); // 칸을 채우는 동안 화면을 여러 번 다시 그리지 않고, 한 번에 그립니다.
        _actions.SuspendLayout();
        try
        {
            // Old controls are disposed before clearing, because Clear alone only detaches them;
            // disposing a photo also releases its image through its Disposed handler.
            foreach (var c in _detailHost.Controls.Cast<Control>().ToList()) c.Dispose();
            _detailHost.Controls.Clear();
            // _primary is a long-lived field reused on every build, so it is the one action
            // control that is not disposed; Clear only detaches it, and it is re-added below when
            // the row is pending.
            foreach (var c in _actions.Controls.Cast<Control>().Where(c => c != _primary).ToList()) c.Dispose();
            _actions.Controls.Clear();
            // One auto-growing table holds the whole pane; equal minimum and maximum widths pin it
            // to the computed width, while height 0 leaves its height free to grow.
            var list = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Location = new Point(0, 0),
                MaximumSize = new Size(width, 0),
                MinimumSize = new Size(width, 0),
            };
            // Column 0 takes the remaining width for names and text; column 1 sizes itself to the
            // right-aligned quantity labels that Item adds.
            list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            list.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _detailHost.Controls.Add(list);
            // Line adds a full-width row spanning both columns; only Item fills the two columns
            // separately.
            void Line(Control c) { list.Controls.Add(c); list.SetColumnSpan(c, 2); }
            // Rule adds a 1-pixel separator with margins above and below, placed before each
            // section.
            void Rule() => Line(new Panel { Height = 1, Width = width - this.LogicalToDeviceUnits(8), BackColor = UiTheme.BorderLight, Margin = new Padding(2, 8, 2, 6) });
            // Text builds a wrapping label: MaximumSize caps its width so long text wraps inside
            // the pane, and height 0 lets it grow; the color defaults to the primary text color
            // and top sets the top margin.
            Label Text(string text, Font font, Color? color = null, int top = 2) => new StandardIconLabel
            {
                Text = text,
                AutoSize = true,
                Font = font,
                ForeColor = color ?? UiTheme.TextPrimary,
                MaximumSize = new Size(width - this.LogicalToDeviceUnits(8), 0),
                Margin = new Padding(2, top, 2, 2),
            };
            TextBox RawView(string text)
            {
                // Line count ignoring carriage returns, clamped to 2..8: one line still gets a
                // 2-line box, 3 lines give a height of 10+3*18 = 64 logical units, and 20 lines
                // stop at 8 with a vertical scroll bar.
                var lines = Math.Clamp(text.Replace("\r", "").Split('\n').Length, 2, 8);
                // Line endings are normalized to CRLF because a multiline WinForms TextBox breaks
                // lines only on CRLF; the scroll bar appears only at the 8-line cap.
                return new TextBox
                {
                    Text = text.Replace("\r", "").Replace("\n", "\r\n"),
                    ReadOnly = true,
                    Multiline = true,
                    ScrollBars = lines >= 8 ? ScrollBars.Vertical : ScrollBars.None,
                    Font = RawFont,
                    BackColor = UiTheme.PanelBg,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = width - this.LogicalToDeviceUnits(8),
                    Height = this.LogicalToDeviceUnits(10 + lines * 18),
                    Margin = new Padding(2, 2, 2, 4),
                };
            }
            // Adds one order line as two cells. The first is the name with a ✔ or ? mark for known
            // or unknown items, plus the spec in parentheses when present. The second is the
            // quantity with at most three decimals and its unit. Uncounted lines (orders left out
            // of the total) are faint, and counted unknown items use the warning color.
            void Item(ProvisionalOrders.Line l, bool counted)
            {
                var color = !counted ? UiTheme.TextFaint : l.Known ? UiTheme.TextPrimary : UiTheme.WarningDark;
                list.Controls.Add(Text((l.Known ? "✔ " : "? ") + l.Name + (l.Spec.Length > 0 ? " (" + l.Spec + ")" : ""), BodyFont, color));
                list.Controls.Add(new StandardIconLabel
                {
                    Text = $"{l.Qty:0.###} {l.Unit}",
                    AutoSize = true,
                    Font = BodyFont,
                    ForeColor = color,
                    Anchor = AnchorStyles.Right,
                    Margin = new Padding(8, 2, 2, 2),
                });
            }
            // Shows what was received. Non-blank text wins and returns. Otherwise a photo is shown
            // only when a scan exists and LoadThumb returns an image, and when neither applies
            // nothing is added, not even a separator.
            void Received(string text, AutoScanItem? scan)
            {
                if (text.Trim().Length > 0)
                {
                    Rule();
                    Line(Text("받은 글", HeadFont));
                    Line(RawView(text));
                    return;
                }
                if (scan is null || LoadThumb(scan.ImagePath) is not { } img) return;
                Rule();
                Line(Text("받은 사진", HeadFont));
                var pic = new PictureBox
                {
                    Image = img,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Width = width - this.LogicalToDeviceUnits(8),
                    Height = PhotoHeight(_detailHost, this),
                    BackColor = UiTheme.PanelBg,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(2, 2, 2, 4),
                };
                new HelpTip().SetToolTip(pic, "누르면 크게 봅니다");
                var path = scan.ImagePath;
                // Opens the full image file with the shell's default handler; a Win32Exception
                // from Process.Start is swallowed, so the click then has no effect.
                pic.Click += (_, _) =>
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
                    catch (System.ComponentModel.Win32Exception) { }
                };
                // The picture owns the loaded image and disposes it when the picture itself is
                // disposed at the next rebuild.
                pic.Disposed += (_, _) => img.Dispose();
                // Recorded so FitDetailPhoto can change the height on later resizes.
                _detailPic = pic;
                Line(pic);
            }

            var r = _current;
            // Hidden up front, so only the pending branch below, which sets its text and shows it,
            // leaves it visible; the grid's Enter and double-click handlers check this visibility.
            _primary.Visible = false;
            // With nothing selected, the pane shows only a hint chosen by the current view and no
            // action buttons.
            if (r is null)
            {
                Line(Text(_view is OrderInboxView.New or OrderInboxView.Seen
                    ? "대기 중인 주문이 없습니다. 폰 문자·카톡·전화, 주문 링크로 주문이 오면 여기에 바로 보입니다."
                    : _view == OrderInboxView.Done ? "이 기간에 매출로 넣은 주문이 없습니다."
                    : "휴지통이 비어 있습니다. 삭제한 주문은 30일 동안 여기서 복원할 수 있습니다.", BodyFont, UiTheme.TextSecondary, 8));
                return;
            }
            Line(Text(r.Store, TitleFont, top: 2));
            // A pending store without a positive id is not yet a registered partner, so a warning
            // tag is shown under the name.
            if (r.Pending is { StoreId: <= 0 }) Line(Text("새 매출처", SmallFont, UiTheme.WarningDark, 0));
            // The pending group's store id takes precedence over the row's own; it drives the
            // balance below and the recent-sales section.
            var dStoreId = r.Pending?.StoreId ?? r.StoreId;
            // The meta line joins source, receipt time, balance and seen info with a middle dot;
            // parts that are unavailable are left out.
            var meta = new List<string> { r.Source, r.At.ToString("M월 d일 HH:mm") + " 받음" };
            // The outstanding balance is queried only for a known store; a SqliteException drops
            // the balance from the line instead of failing the build.
            if (dStoreId > 0)
                try
                {
                    meta.Add($"미수 {_db.GetOutstandingBalance(dStoreId, true):#,0}원");
                }
                catch (SqliteException) { }
            // Seen info shows who confirmed the order and when; the name prefix is omitted when
            // the stored name is empty.
            if (r.Seen is { } dSeen) meta.Add($"{(dSeen.By.Length > 0 ? dSeen.By + "이(가) " : "")}{dSeen.At:HH:mm} 확인");
            Line(Text(string.Join("  ·  ", meta), SmallFont, UiTheme.TextSecondary, 2));

            if (r.Pending is { } p)
            {
                // 한 가게에 주문이 여러 건이면 한 전표로 합쳐 보여 줍니다.
                if (p.Views.Count <= 1)
                {
                    // The single-order case reads the first order's raw text and scan directly,
                    // while the item lines come from the pending group.
                    Received(DisplayRawOf(p.Orders[0]), p.Orders[0].Scan);
                    Rule();
                    // The header explains the ? mark only when at least one line is unknown; an
                    // empty line list shows a warning instead of items.
                    Line(Text(p.Lines.Any(l => !l.Known) ? "품목   (? = 장부에 없는 이름, 넣을 때 고름)" : "품목", HeadFont, top: 2));
                    if (p.Lines.Count == 0) Line(Text("품목을 못 읽었습니다", BodyFont, UiTheme.WarningDark));
                    foreach (var l in p.Lines) Item(l, true);
                }
                else
                {
                    Rule();
                    Line(Text($"주문 {p.Views.Count}건 → 한 전표로 합침", BodyFont, UiTheme.TextSecondary));
                    // Each merged order gets its own section: circled number, time, source,
                    // optional tag, raw text, its lines, then a toggle and a delete button.
                    // Excluded orders are drawn faint and labelled as left out of the total.
                    for (var i = 0; i < p.Views.Count; i++)
                    {
                        var v = p.Views[i];
                        var letter = Num(i);
                        Rule();
                        Line(Text($"{letter} {v.Order.At:M'/'d HH:mm}  {v.Order.Source}" + (v.Included ? "" : "   (합계에서 뺌)"), HeadFont,
                            v.Included ? null : UiTheme.TextFaint));
                        if (v.Tag.Length > 0) Line(Text(v.Tag, SmallFont, v.Warn ? UiTheme.WarningDark : UiTheme.TextSecondary));
                        var raw = DisplayRawOf(v.Order);
                        if (raw.Length > 0) Line(RawView(raw));
                        foreach (var l in v.Order.Lines) Item(l, v.Included);

                        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 2, 0, 0) };
                        // The toggle is labelled with the action it performs: exclude for an
                        // included order, include for an excluded one.
                        var toggle = UiHelpers.OutlineButton(v.Included ? "제외" : "입력");
                        new HelpTip().SetToolTip(toggle, v.Included
                            ? "지우지 않고 합계(매출로 넣을 양)에서만 뺍니다."
                            : "이 주문을 합계에 다시 넣습니다.");
                        // Copied to locals so each handler keeps this iteration's order and target
                        // state.
                        var order = v.Order;
                        var include = !v.Included;
                        // Stores the new inclusion state keyed by OrderKey and reloads, which
                        // rebuilds this pane with the recomputed total.
                        toggle.Click += (_, _) => { ProvisionalOrders.Include[ProvisionalOrders.OrderKey(order)] = include; Reload(); };
                        buttons.Controls.Add(toggle);
                        var drop = UiHelpers.OutlineButton("삭제");
                        drop.ForeColor = UiTheme.DangerDark;
                        var store = p.Name;
                        // Deletes only this one order of the group, after the TrashOrders
                        // confirmation.
                        drop.Click += (_, _) => TrashOrders(store, [order]);
                        buttons.Controls.Add(drop);
                        Line(buttons);
                    }
                    Rule();
                    // The total section lists the group's merged lines and counts only the
                    // included orders.
                    Line(Text($"합계 ({p.Views.Count(v => v.Included)}건)", HeadFont, top: 2));
                    foreach (var l in p.Lines) Item(l, true);
                }

                AddRecentSales(Line, Text, Rule, dStoreId);
                // Counts included photo drafts that are not PO-sale drafts; more than one means
                // PutIntoSale opens them together, so the button label says they will be combined.
                var kept = p.Views.Count(v => v.Included && v.Order.Scan is not null && !IsPoSaleOrder(v.Order));
                _primary.Text = kept > 1 ? "합쳐서 매출 ▶" : "매출 입력 ▶";
                _primary.Visible = true;
                // Re-added after the earlier Clear; with RightToLeft flow, the first control added
                // sits at the right edge.
                _actions.Controls.Add(_primary);
                // Move-to-purchase is offered only when the group has orders and every one is a
                // photo scan whose file does not end in .txt and that is not a PO-sale draft; a
                // single text or phone order hides the button.
                if (p.Orders.Count > 0
                    && p.Orders.All(o => o.Scan is { } vs && !vs.ImagePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && !IsPoSaleOrder(o)))
                {
                    var toPurchase = UiHelpers.OutlineButton("매입으로");
                    new HelpTip().SetToolTip(toPurchase, "매입 사진이 매출로 잘못 들어왔을 때 — 매입 수신함 대기로 옮깁니다(문자·전화 주문엔 안 보임).");
                    toPurchase.Click += (_, _) => SendToPurchase(p.Orders);
                    _actions.Controls.Add(toPurchase);
                }
                if (p.StoreId <= 0)
                {
                    // 장부에 없는 이름이면 매출처로 등록할 수 있게 합니다.
                    var newStore = UiHelpers.OutlineButton("거래처 등록");
                    new HelpTip().SetToolTip(newStore, "이 이름을 매출처로 등록합니다.");
                    newStore.Click += (_, _) => Register(p);
                    _actions.Controls.Add(newStore);
                }
                // Revert-to-unread exists only for rows already marked seen, and it clears the
                // seen marks for every key of the group.
                if (r.View == OrderInboxView.Seen)
                {
                    var unread = UiHelpers.OutlineButton("안 읽음");
                    new HelpTip().SetToolTip(unread, "확인(○) 표시를 지우고 새 주문(●)으로 되돌립니다.");
                    unread.Click += (_, _) => { _db.ClearOrdersSeen(OrderInbox.Keys(p)); Reload(); };
                    _actions.Controls.Add(unread);
                }
                // Group delete sends every order of the store to the trash; the label shows the
                // count when there is more than one order.
                var del = UiHelpers.OutlineButton(p.Orders.Count > 1 ? $"삭제 ({p.Orders.Count}건)" : "삭제");
                del.ForeColor = UiTheme.DangerDark;
                del.Click += (_, _) => TrashOrders(p.Name, p.Orders);
                _actions.Controls.Add(del);
            }
            else
            {
                // Non-pending rows (done or trash) show raw text without a photo, then the summary
                // and recent sales; only trash rows get a restore button.
                Received(r.Raw, null);
                Rule();
                Line(Text("주문: " + r.Summary, BodyFont));
                AddRecentSales(Line, Text, Rule, dStoreId);
                if (r.View == OrderInboxView.Trash)
                {
                    var restore = UiHelpers.PrimaryButton("복원");
                    restore.Click += (_, _) => RestoreCurrent();
                    _actions.Controls.Add(restore);
                }
                else Line(Text("매출로 넣음 · 전표는 매출원장에", SmallFont, UiTheme.TextSecondary, 8));
            }
        }
        finally { _actions.ResumeLayout(); _detailHost.ResumeLayout(); }
    }

    /// <summary>최근 매출 3건 — '어제 거 몇 개였지'를 원장까지 가지 않아도 봅니다.
    /// 장부에 있는 거래처만 — 아직 등록되지 않은 새 거래처는 건너뜁니다.</summary>
    void AddRecentSales(Action<Control> full, Func<string, Font, Color?, int, Label> text, Action rule, long storeId)
    {
        // Uses the line, label and rule builders passed in from ShowDetailCore, so its rows land
        // in the same table; a non-positive store id ends here before anything is drawn.
        if (storeId <= 0) return;
        List<(DateTime, string, decimal)> recent;
        // A query failure returns before the separator and heading, so the section disappears
        // entirely; an empty result still shows the heading with a no-sales note.
        try { recent = _db.GetRecentSalesSummary(storeId, 3); }
        catch (SqliteException) { return; }
        rule();
        full(text("최근 매출", HeadFont, null, 2));
        if (recent.Count == 0) full(text("아직 매출 기록이 없습니다.", SmallFont, UiTheme.TextSecondary, 2));
        // Each entry shows the day as M/d, the description, and the amount with thousands
        // separators.
        foreach (var (day, what, amount) in recent)
            full(text($"{day:M/d}  {what}  ·  {amount:#,0}원", SmallFont, UiTheme.TextSecondary, 2));
    }

    /// <summary>
    /// Handles the primary button, Enter and double-click, and acts only on a pending row. With no
    /// included order it only explains. Excluded orders are trashed after a confirmation that tests
    /// skip. The kept orders are then split into photo drafts, which open together, and text, phone
    /// or PO-sale orders, which open one at a time.
    /// </summary>
    internal void PutIntoSale()
    {
        if (_current?.Pending is not { } p) return;
        var excluded = p.Views.Where(v => !v.Included).Select(v => v.Order).ToList();
        var kept = p.Views.Where(v => v.Included).Select(v => v.Order).ToList();
        if (kept.Count == 0)
        {
            MessageBox.Show(this, "합계에 넣은 주문이 없습니다. 넣을 주문의 [합계에 넣기]를 눌러 주세요.", "매출 수신함");
            return;
        }
        if (excluded.Count > 0)
        {
            if (!SuppressPromptsForTest && MessageBox.Show(this,
                    $"합계에서 뺀 주문 {excluded.Count}건은 휴지통으로 보내고, 나머지 {kept.Count}건을 매출 입력으로 엽니다.\n(휴지통에서 30일 안에 복원할 수 있습니다)",
                    "매출 수신함", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            OrderInbox.Trash(_db, excluded);
        }
        // 사진 주문(판독 초안이 있는 것)은 한 번에 묶어 열고, 문자·전화 주문은 하나씩 골라 엽니다.
        var scans = kept.Where(o => o.Scan is not null && !IsPoSaleOrder(o)).ToList();
        var teams = kept.Where(o => o.Scan is null || IsPoSaleOrder(o)).ToList();
        // No text orders: scans is non-empty here because kept was, so the first scan opens with
        // the rest passed along.
        if (teams.Count == 0) { Open(scans[0], scans.Skip(1).ToList()); return; } // 사진 주문뿐 — 고르지 않고 바로
        // A lone text order with no scans opens directly; every other mix shows a pick menu below
        // the primary button.
        if (scans.Count == 0 && teams.Count == 1) { Open(teams[0]); return; }
        // One entry covers all scans and is labelled by time and source when there is only one;
        // then each text order gets its own entry with a summary of its lines.
        var picks = new ContextMenuStrip();
        if (scans.Count > 0)
            picks.Items.Add(scans.Count == 1
                    ? $"{scans[0].At:M'/'d HH:mm} {scans[0].Source}"
                    : $"폰·수신함 주문 {scans.Count}건 한 번에", null,
                (_, _) => Open(scans[0], scans.Skip(1).ToList()));
        foreach (var o in teams)
        {
            var body = o.Lines.Count > 0 ? " · " + OrderInbox.Summarize(o.Lines) : "";
            picks.Items.Add($"{o.At:M'/'d} {o.Source}{body}", null, (_, _) => Open(o));
        }
        picks.Show(_primary, new Point(0, _primary.Height));
    }

    /// <summary>발주 회신으로 만든 매출 초안 — 사진이 붙어 있어도 판독 초안이 아니라 문자·전화 주문처럼 엽니다.
    /// 메모 머리말로 알아봅니다.</summary>
    static bool IsPoSaleOrder(ProvisionalOrders.Order o)
        => (o.Scan?.Memo ?? "").StartsWith("발주 회신 매출 초안 ", StringComparison.Ordinal);

    /// <summary>
    /// Returns the text as received: the order's own raw text, or else the contents of an existing
    /// scan file ending in .txt. An IOException while reading, or any other case, gives an empty
    /// string.
    /// </summary>
    static string DisplayRawOf(ProvisionalOrders.Order o)
    {
        if (o.RawText.Length > 0) return o.RawText;
        var path = o.Scan?.ImagePath;
        if (path is not null && path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(path))
        {
            try { return System.IO.File.ReadAllText(path); }
            catch (System.IO.IOException) { }
        }
        return "";
    }

    /// <summary>
    /// HandOff returning null means the order was already handled, so the user is told and the list
    /// reloads. Otherwise the host is asked to switch to the order_input page; nothing happens when
    /// no page callback was given.
    /// </summary>
    void Open(ProvisionalOrders.Order o, List<ProvisionalOrders.Order>? more = null)
    {
        if (OrderInbox.HandOff(_db, o, more) is null)
        {
            MessageBox.Show(this, "이 주문은 그사이 처리됐습니다. 새로고침합니다.", "매출 수신함");
            Reload();
            return;
        }
        OpenedForTest = o;
        _openPage?.Invoke("order_input");
    }

    /// <summary>매출로 잘못 들어온 사진 주문을 매입 수신함 대기로 옮기고, 옮긴 파일 수를 돌려줍니다.</summary>
    internal int SendToPurchase(List<ProvisionalOrders.Order> orders)
    {
        // Distinct file names from the orders' scan paths, compared case-insensitively; two orders
        // sharing one image count once, so the return value is the number of files, not the number
        // of orders.
        var scans = orders
            .Select(o => o.Scan?.ImagePath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => System.IO.Path.GetFileName(p!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (scans.Count == 0) return 0;
        // Searches inbox items from the last 400 days through tomorrow. For each file, matching
        // items still in sale mode are re-saved as purchase, then the pending scan's mode is
        // switched by file name.
        var items = _db.GetTelegramInboxItems(DateTime.Today.AddDays(-400), DateTime.Today.AddDays(1));
        foreach (var file in scans)
        {
            foreach (var item in items
                         .Where(i => i.Mode == "sale" && string.Equals(i.FileName, file, StringComparison.OrdinalIgnoreCase)))
                _db.SaveTelegramInboxItem(item with { Mode = "purchase" });
            _db.UpdatePendingAutoScanModeByFile(file, "purchase");
        }
        // Raises InboxEvents, which also reaches this page's own OnInboxChanged, and then reloads
        // at once.
        InboxEvents.Raise();
        Reload();
        return scans.Count;
    }

    /// <summary>
    /// Confirmed delete of the given orders for one store; the dialog is skipped in tests, and any
    /// answer but Yes cancels.
    /// </summary>
    internal void TrashOrders(string store, List<ProvisionalOrders.Order> orders)
    {
        // 지우기 전에 어디로 가는지(휴지통, 30일 안 복원)를 먼저 알려 줍니다.
        if (!SuppressPromptsForTest && MessageBox.Show(this,
                $"{store} 주문 {orders.Count}건을 삭제할까요?\n\n"
                + "· 30일 안에 [🗑 휴지통]에서 복원할 수 있습니다.\n"
                + "· 매출 원장에는 영향이 없습니다.",
                "매출 수신함", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        OrderInbox.Trash(_db, orders);
        Reload();
    }

    /// <summary>지금 보이는 목록의 주문을 한 번에 휴지통으로 보냅니다. 보내면 30일 뒤에 영구 삭제됩니다.</summary>
    internal int TrashAllInView()
    {
        // 대기 목록에서만 지웁니다.
        if (_view != OrderInboxView.New && _view != OrderInboxView.Seen)
        {
            if (!SuppressPromptsForTest)
            {
                MessageBox.Show(this, "[📌 대기]를 연 뒤 눌러 주세요.", "매출 수신함");
            }
            return 0;
        }
        // 정렬·검색을 걸어둔 채 누르면 '지금 보이는 것'만 보냅니다 — 확인을 보이는 주문 수로 묻습니다.
        var stores = _grid.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as OrderInbox.Row)
            .Where(r => r?.Pending is not null).Select(r => r!.Pending!).ToList();
        // Only pending groups contribute, since done and trash rows have no Pending; returns 0
        // without a prompt when nothing qualifies.
        var orders = stores.SelectMany(s => s.Orders).ToList();
        if (orders.Count == 0) return 0;
        // Lists at most five store names and counts the rest: seven stores show five names plus '외
        // 2곳'.
        var names = string.Join(", ", stores.Select(s => s.Name).Take(5)) + (stores.Count > 5 ? $" 외 {stores.Count - 5}곳" : "");
        if (!SuppressPromptsForTest && MessageBox.Show(this,
                $"{Label(_view)} 목록의 주문 {orders.Count}건"
                + $"({names})을 모두 삭제할까요?\n\n"
                + "· 30일 안에 [🗑 휴지통]에서 복원할 수 있습니다.\n"
                + "· 매출 원장에는 영향이 없습니다.",
                "매출 수신함", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        // 수십~수백 건이면 화면이 잠시 멎으므로 커서로 알려 줍니다.
        UseWaitCursor = true;
        // The wait cursor is reset in finally even if trashing throws.
        try { OrderInbox.Trash(_db, orders); }
        finally { UseWaitCursor = false; }
        Reload();
        return orders.Count;
    }

    /// <summary>
    /// Only a trash row can be restored. The three expected failure types show the message and skip
    /// the reload; other exceptions propagate.
    /// </summary>
    internal void RestoreCurrent()
    {
        if (_current is not { View: OrderInboxView.Trash } r) return;
        try { OrderInbox.Restore(_db, r); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException or SqliteException)
        { MessageBox.Show(this, "복원하지 못했습니다: " + ex.Message, "매출 수신함"); return; }
        Reload();
    }

    void Register(ProvisionalOrders.Store s)
    {
        // The new store partner is prefilled with the group's name, except for the
        // unrecognized-store placeholder name, which leaves the name blank; it is saved only on
        // OK.
        using var form = new PartnerEditForm(PartnerKind.Store, new Partner(0, PartnerKind.Store,
            s.Name == "거래처 미인식" ? "" : s.Name, "", "", "", "", "", true), _db);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _db.SavePartner(form.Value);
        Reload();
    }

    // 테스트 진입점
    internal DataGridView GridForTest => _grid;
    internal void PickViewForTest(OrderInboxView v) => PickView(v);
    /// <summary>
    /// Selects a row the way a click does, including marking it seen.
    /// </summary>
    internal void SelectForTest(int index) { _grid.CurrentCell = _grid.Rows[index].Cells["Store"]; MarkCurrentSeen(); }
    /// <summary>
    /// Seen has no button of its own and shares the pending button.
    /// </summary>
    internal string ViewTextForTest(OrderInboxView v) => _viewButtons[v == OrderInboxView.Seen ? OrderInboxView.New : v].Text;
    internal InboxSwitchBar SwitchForTest => _switch;
    internal List<string> ActionTextsForTest => _actions.Controls.Cast<Control>().Select(c => c.Text).ToList();
    internal bool PrimaryVisibleForTest => _primary.Visible;
    internal OrderInbox.Row? CurrentForTest => _current;
    internal List<OrderInbox.Row> RowsForTest => _rows;
    internal string SummaryForTest => _summary.Text;
}
