using System.Globalization;
using System.Net.Http;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
  internal enum ScanView { Both, Photo, Table }

  private sealed class ajr
  {
    public HashSet<long> dupSuspects;
    public List<AutoScanItem> xdoc, phone, hht, others;
    public AutoPurchasePage zhv;

    internal string
    zhw(AutoScanItem x)
    {
      return !dupSuspects.Contains(x.Id) ? "" : " ⚠ 중복 의심";
    }

    internal bool
    zhx(AutoScanItem x)
    {
      // Phone items exclude supplier statements, so an item never lands in both groups.
      return !xdoc.Contains(x) && PhoneLink.IsPhoneMemo(x.Memo)
        && IsUnfinished(x.Status);
    }

    internal bool
    zhy(AutoScanItem x)
    {
      // Unfinished items that fit no other group land here, so none drops out of the tree.
      return !phone.Contains(x) && !xdoc.Contains(x) && !hht.Contains(x)
        && IsUnfinished(x.Status);
    }

    internal string
    zhz(AutoScanItem item)
    {
      bool doc = xdoc.Contains(item);   // 거래처가 보낸 명세서
      bool hhtItem = others.Contains(item);  // PC에서 불러온 것
      string mark = doc ? "📨" : hhtItem ? "🧾" : "📱";
      // 받은 날 — 시각을 곁들입니다
      string dStr2;
      if (doc)
      {
        dStr2 = item.ScanDate.ToString("MM-dd");
      }
      else
      {
        dStr2 = hhtItem ? item.ScannedAt.ToString("MM-dd HH:mm") : PhoneLink.ReceivedLabel(item);
      }

      string dStr = dStr2;
      string nt = PhoneLink.CheckNotice(item, "매입처").Length > 0 ? " ⚠" : "";
      if (IsReadError(item))
      {
        // 실패는 메모(사유)를 그대로 보여 줍니다.
        string why;
        if (item.Status == "실패")
        {
          string reason = FailureShort(item.Memo, 40);
          // `[_, ..]` matches a non-empty reason; an empty one falls back to "못 읽음".
          why = reason is [_, ..] ? "실패 — " + reason : "못 읽음";
        }
        else
        {
          why = string.IsNullOrWhiteSpace(item.PartnerName) ? "상호 못 읽음" : "금액 0원";
        }

        return $"{mark} {dStr} · {why}{nt}{zhw(item)}";
      }

      string nm = string.IsNullOrWhiteSpace(item.PartnerName) ? "상호 못 읽음" : item.PartnerName + (doc ? "✔" : "");
      // 영수증 날짜가 받은 날과 다른 건만 붙임
      string extraDate;
      // The first five characters of the received label are the month and day. The Length check
      // keeps Substring in range. For example, received "03-14 09:30" with a receipt dated 03-12
      // appends " · 영수증 03-12".
      if (!doc && item.Status == "스캔완료" && dStr.Length >= 5)
      {
        string ymd = item.ScanDate.ToString("MM-dd", CultureInfo.InvariantCulture);
        extraDate = ymd != dStr.Substring(0, 5) ? " · 영수증 " + ymd : "";
      }
      else
      {
        extraDate = "";
      }

      // The item count is shown only for PC-imported items that finished scanning; other entries
      // show the total alone.
      int cnt = others.Contains(item) && item.Status == "스캔완료" ? ItemCountOf(item) : 0;
      return $"{mark} {dStr} · {nm} · {(cnt > 0 ? $"{cnt}품목 · " : "")}{UiHelpers.Money(item.TotalAmount)}원"
        + extraDate
        + (item.Status == "대기" ? " · 스캔 전" : "") + nt + zhw(item);
    }

    internal void
    zia(string title, List<AutoScanItem> list, Color color)
    {
      // An empty category adds no group node, so the tree shows no "(0)" headers.
      if (list.Count == 0)
      {
        return;
      }

      TreeNode group = new($"{title} ({list.Count})") { NodeFont = TreeGroupFont, ForeColor = color };
      foreach (AutoScanItem x in list)
      {
        group.Nodes.Add(new TreeNode(zhz(x))
        {
          Tag = x,
          ToolTipText = (xdoc.Contains(x) ? "거래처 명세서" : others.Contains(x) ? "PC에서 불러온 것" : "폰 접수분")
            + $" · 받은 때 {x.ScannedAt:yyyy-MM-dd HH:mm} · 영수증 날짜 {x.ScanDate:yyyy-MM-dd}",
          ForeColor = IncomingTreeColorFor(x),
          NodeFont = x.Status == "스캔완료" && !IsReadError(x) ? TreePendingFont : null
        });
      }

      zhv._tree.Nodes.Add(group);
      group.Expand();
    }
  }

  private sealed partial class aip
  {
    internal async void
    zfb(object a, EventArgs b)
    {
      // The button stays disabled while files load so a second click cannot start an overlapping
      // import. The finally block re-enables it even when loading throws.
      addFiles.Enabled = false;
      try
      {
        await zex.AddFilesAsync();
      }
      finally
      {
        addFiles.Enabled = true;
      }
    }

    internal void
    zfc(object a, EventArgs b)
    {
      slipButton.PerformClick();
    }

    internal void
    zfd(object a, EventArgs b)
    {
      zex._photoMode.Checked = photoOption.Checked;
      addFiles.Text = photoOption.Checked ? "현물 사진 불러오기" : "PDF·사진 불러오기";
    }

    internal async void
    zfe(object a, EventArgs b)
    {
      // This guard ignores a second start while a scan runs. Disabling runScan covers the same
      // case from the button side.
      if (zex._scanning)
      {
        return;
      }

      stop.Visible = true;
      runScan.Enabled = false;
      try
      {
        await zex.RunScanAsync();
      }
      finally
      {
        runScan.Enabled = true;
        stop.Visible = false;
      }
    }

    internal int
    zff()
    {
      // TreeMinWidth is in logical units and scaled here to the current DPI.
      return outerSplit.LogicalToDeviceUnits(TreeMinWidth);
    }

    internal void
    zfg(object a, EventArgs b)
    {
      // A 40-pixel threshold means the review strip is rebuilt only on a noticeable width change,
      // not on every resize step.
      if (Math.Abs(zex._reviewItems.Width - stripWidth) > 40)
      {
        stripWidth = zex._reviewItems.Width;
        zex.UpdateReviewStrip();
      }
    }

    internal void
    zfh(bool detached)
    {
      innerSplit.Panel2Collapsed = detached;
    }
  }

  private sealed class ajh
  {
    public AutoPurchasePage zgn;
    public ContextMenuStrip menu;
    public Action zgo;

    internal void
    zgp(string name, string header, int width, bool readOnly = false)
    {
      zgn._items.Columns.Add(new DataGridViewTextBoxColumn
      {
        Name = name, HeaderText = header, Width = width, ReadOnly = readOnly
      });
    }

    internal void
    zgq(object a, DataGridViewCellCancelEventArgs e)
    {
      // The value before the edit is kept so the end-edit handler can tell a real change from an
      // edit that left the value as it was. Header cells, with index -1, store null.
      zgn._editBefore = e.RowIndex >= 0 && e.ColumnIndex >= 0
        ? zgn._items.Rows[e.RowIndex].Cells[e.ColumnIndex].Value
        : null;
    }

    internal void
    zgr(object a, DataGridViewCellEventArgs e)
    {
      if (e.RowIndex >= 0)
      {
        object before = zgn._editBefore;
        bool changed = !SameCellValue(before, zgn._items.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
        // Cleared before OnCellEdited so that a later edit never compares against this cell's old
        // value.
        zgn._editBefore = null;
        zgn.OnCellEdited(e.RowIndex, e.ColumnIndex, changed, before);
      }
    }

    internal void
    zgs(object a, DataGridViewCellFormattingEventArgs e)
    {
      if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= zgn._items.Rows.Count)
      {
        return;
      }

      string col = zgn._items.Columns[e.ColumnIndex].Name;
      DataGridViewRow row = zgn._items.Rows[e.RowIndex];
      if (col == "Raw")
      {
        if (!RawVisibleFor(row))
        {
          e.Value = "";
          e.FormattingApplied = true;
        }
      }
      else if ((col == "Origin" || col == "Unit") && string.IsNullOrWhiteSpace(Convert.ToString(e.Value)))
      {
        // 상품에 원산지·단위가 잡혀 있으면 빈 칸에 흐리게 비침 — 표시만.
        Product owner = zgn.ProductOf(row);
        string back = owner == null
          ? null
          : col == "Origin" ? owner.Origin : owner.Unit;
        if (back is [_, ..])
        {
          e.Value = back;
          e.CellStyle.ForeColor = UiTheme.TextFaint;
          e.FormattingApplied = true;
        }
      }
    }

    // Shift+휠 — 미리보기 확대/축소
    internal void
    zgt(object a, MouseEventArgs e)
    {
      if ((ModifierKeys & Keys.Shift) == Keys.Shift && zgn._viewer.Visible
        && zgn._viewer.Image != null)
      {
        // Each notch zooms by 1.2 or 1/1.2, so one notch in and one out give back the same scale.
        // Zoom is anchored at the viewer centre.
        zgn._viewer.ZoomBy(
          e.Delta > 0 ? 1.2f : 1f / 1.2f,
          new PointF(zgn._viewer.Width / 2f, zgn._viewer.Height / 2f));
        // Marking the event handled keeps the same wheel notch from also scrolling the grid.
        if (e is HandledMouseEventArgs h)
        {
          h.Handled = true;
        }
      }
    }

    internal void
    zgu(int r, int c)
    {
      DataGridViewRow row = zgn._items.Rows[r];
      zgn.MarkHuman(row, zgn._items.Columns[c].Name);
      // SPEC을 손으로 적으면 이 줄의 표기는 사람 것
      if (zgn._items.Columns[c].Name == "Spec")
      {
        zgn._editedRows.Add(row);
      }

      if (zgn._items.Columns[c].Name is "Qty" or "UnitPrice" or "Amount")
      {
        // 수량·단가만 바꾸면 금액칸은 예전 값 그대로라 줄이 어긋납니다
        row.Cells["Amount"].Value = PurchaseMath.LineAmount(
          UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
          UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
          UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
      }

      zgn.RefreshCommissionRow(row);
      zgn.RecolorRow(row);
      zgn.UpdateTotal();
    }

    internal void
    zgv(object a, DataGridViewCellEventArgs e)
    {
      if (e.RowIndex < 0 || zgn._items.Columns[e.ColumnIndex].Name != "Name")
      {
        return;
      }

      string typed = Convert.ToString(zgn._items.Rows[e.RowIndex].Cells["Name"].Value) ?? "";
      // 고른 매입처가 있으면 그 거래처로 묶입니다 — 없으면 입력된 상호로 찾은 매입처
      long partnerId = zgn._selectedSupplierId > 0
        ? zgn._selectedSupplierId
        : PartnerEntryFilter.FindActiveByName(zgn._supplierCache, zgn._partner.Text.Trim())?.Id ?? 0L;
      Product picked = ProductSearchDialog.Pick(
        zgn,
        zgn._db,
        typed,
        true,
        partnerId,
        TransactionKind.Purchase);
      if (picked is not null)
      {
        DataGridViewRow row = zgn._items.Rows[e.RowIndex];
        // The spec now comes from the picked product, so this row no longer counts as hand-edited.
        // Typing in Spec later adds it back.
        zgn._editedRows.Remove(row);
        row.Cells["ProductId"].Value = picked.Id;
        row.Cells["Code"].Value = picked.Code;
        row.Cells["Name"].Value = picked.Name;
        ApplyProductSpec(row, picked.Spec);
        row.Cells["MatchBy"].Value = "user";
        // 사람이 직접 골랐음
        zgn.MarkHuman(row, "Name");
        // 거래처 고정가가 우선, 없으면 품목 매입가 — 단가가 비었을 때만 채움

        decimal autoPrice = TransactionEditForm.FixedPrice(
          zgn._db, picked.Id, TransactionKind.Purchase)
          ?? picked.DefaultPurchasePrice;
        // A unit price read from the statement or typed by hand is never overwritten. Only a zero
        // price is filled, and only with a positive one.
        if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0 && autoPrice > 0)
        {
          row.Cells["UnitPrice"].Value = autoPrice;
        }

        // 금액 재계산 — 단가가 들어와도 금액이 이전 값이면 합계가 어긋남
        row.Cells["Amount"].Value = PurchaseMath.LineAmount(
          UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
          UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
          UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
        zgn.RefreshCommissionRow(row);
        zgn.RecolorRow(row);
        zgn.UpdateTotal();
      }

      // 남은 편집 상태는 다음 틱에 정리합니다
      zgn.BeginInvoke(zgo ??= zgw);
    }

    internal void
    zgw()
    {
      try
      {
        // An InvalidOperationException from CancelEdit is ignored, so this deferred cleanup never
        // raises an error.
        zgn._items.CancelEdit();
      }
      catch (InvalidOperationException)
      {
      }
    }

    internal void
    zgx(object a, DataGridViewCellEventArgs e)
    {
      // Cells filled while the grid loads are not counted as user edits.
      if (zgn._loadingGrid || e.RowIndex < 0 || e.ColumnIndex < 0)
      {
        return;
      }

      string col = zgn._items.Columns[e.ColumnIndex].Name;
      if (col is "Code" or "Name" or "Spec" or "Memo" or "Qty" or "UnitPrice"
        or "Amount" or "Shipper" or "Grade")
      {
        zgn._editCount++;
      }
    }

    internal void
    zgy(object a, DataGridViewCellEventArgs e)
    {
      if (e.RowIndex < 0 || e.ColumnIndex < 0)
      {
        return;
      }

      if (zgn._items.Columns[e.ColumnIndex].Name == "Commission")
      {
        // 클릭 처리가 끝난 다음 틱에 띄웁니다.
        int pickedRow = e.RowIndex;
        // BeginInvoke needs a window handle, so without one the picker opens at once.
        if (zgn.IsHandleCreated)
        {
          zgn.BeginInvoke((Action)(() => zgn.ShowCommissionPicker(pickedRow)));
        }
        else
        {
          zgn.ShowCommissionPicker(pickedRow);   // 핸들이 없으면 그대로 엽니다.
        }
      }
      else if (zgn._items.Columns[e.ColumnIndex].Name == "Cancel")
      {
        ToggleStrike(zgn._items.Rows[e.RowIndex]);
        zgn.UpdateTotal();   // 전표 합계에서 빠짐
      }
    }

    internal void
    zgz(object a, EventArgs b)
    {
      zgn.OpenStockAdjust(zgn._items.CurrentRow);
    }

    internal void
    zha(object a, EventArgs b)
    {
      zgn.PrintItemLabels(false);
    }

    internal void
    zhb(object a, EventArgs b)
    {
      zgn.PrintItemLabels(true);
    }

    internal void
    zhc(object a, EventArgs b)
    {
      zgn.AskBulkMargin();
    }

    internal void
    zhd(object a, EventArgs b)
    {
      PurchaseSalePrice.SendToPromotion(zgn, zgn._db, zgn._menuRows);
    }

    internal void
    zhe(object a, DataGridViewCellMouseEventArgs e)
    {
      // 선택이 여럿이고 그 안에서 클릭한 것이면 선택 줄 일괄, 아니면 그 줄
      if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
      {
        // 표시 순서대로 고정
        List<DataGridViewRow> selected = zgn._items.SelectedCells.Cast<DataGridViewCell>()
          .Select(c => c.OwningRow).Distinct().ToList();
        // Right-clicking inside a multi-row selection targets every selected row. Sorting by Index
        // puts bulk actions in top-to-bottom grid order instead of selection order.
        if (selected.Count > 1 && selected.Contains(zgn._items.Rows[e.RowIndex]))
        {
          zgn._menuRows = selected.OrderBy(r => r.Index).ToList();
        }
        else
        {
          try
          {
            // Moving the current cell can be refused; the menu still opens for the clicked row.
            zgn._items.CurrentCell = zgn._items.Rows[e.RowIndex].Cells[e.ColumnIndex];
          }
          catch (InvalidOperationException)
          {
          }

          zgn._menuRows = [zgn._items.Rows[e.RowIndex]];
        }

        UiHelpers.ShowMenuAtCursorSmart(menu);
      }
    }

    internal void
    zhf(object a, EventArgs b)
    {
      menu.Dispose();
    }
  }

  private sealed class aji
  {
    public int pickedRow;
    public AutoPurchasePage.ajh zhg;

    internal void
    zhh()
    {
      zhg.zgn.ShowCommissionPicker(pickedRow);
    }
  }

  private sealed class akm
  {
    public AutoPurchasePage zjt;
    public (int Row, int DisplayIndex) key;

    internal bool
    zju(Issue i)
    {
      // A row index of -1 means the row is no longer in the grid. Hidden columns are skipped
      // because they cannot receive focus.
      return i.Row.Index >= 0 && zjt._items.Columns[i.Column].Visible;
    }

    internal (int Row, int Display, string Col)
    zjv(Issue i)
    {
      return (i.Row.Index, zjt._items.Columns[i.Column].DisplayIndex, i.Column);
    }

    internal int
    zjw((int Row, int Display, string Col) c)
    {
      // Issues are ordered by row first, then by the column's on-screen DisplayIndex, so
      // navigation follows reading order even when columns were reordered. zjx keeps issues after
      // the key and zjy keeps those before it.
      return c.Row == key.Row ? c.Display.CompareTo(key.DisplayIndex) : c.Row.CompareTo(key.Row);
    }

    internal bool
    zjx((int Row, int Display, string Col) c)
    {
      return zjw(c) > 0;
    }

    internal bool
    zjy((int Row, int Display, string Col) c)
    {
      return zjw(c) < 0;
    }
  }

  private sealed class ajz
  {
    public Partner zio;

    internal bool
    ziq(Partner x)
    {
      return x.Id == zio.Id;
    }
  }

  private sealed class aka
  {
    public AutoPurchasePage zir;
    public Partner partner;
    public ScanChecks.BizNoResult biz;
    public Func<Partner, bool> zis;
  }

  private sealed class akb
  {
    public StandardIconLabel ask;
    public Button save;
    public AutoPurchasePage.aka ziu;

    internal void
    ziv(object a, EventArgs b)
    {
      // The supplier is fetched again so the `with` copy keeps its current fields. If it is no
      // longer listed, the captured partner is saved instead.
      List<Partner> all = ziu.zir._db.GetPartners(PartnerKind.Supplier, "");
      Func<Partner, bool> predicate = ziu.zis ??= x => x.Id == ziu.partner.Id;
      var partner = all.FirstOrDefault(predicate) ?? ziu.partner;
      ziu.zir._db.SavePartner(partner with { BusinessNumber = ziu.biz.Formatted });
      // The cache is refreshed so later name lookups see the new business number.
      ziu.zir._supplierCache = ziu.zir._db.GetPartners(PartnerKind.Supplier, "");
      // The result is marked Matched so the scan check now agrees with the saved number.
      ziu.zir._scanBizNo = ziu.biz with { Verdict = ScanChecks.BizNoVerdict.Matched, Partner = partner };
      ask.Text = $"✔ {partner.Name}에 사업자번호 {ziu.biz.Formatted}을 저장했습니다";
      save.Visible = false;
    }
  }

  private sealed class alc
  {
    public int token;
    public AutoPurchasePage zlc;
    public long code;
    public int day;

    internal void
    zld(List<PdaGroup> groups)
    {
      // The token check drops results from an earlier PDA lookup that a newer one has replaced. An
      // empty result leaves the banner hidden rather than showing zero rows.
      if (token != zlc._pdaToken || zlc.IsDisposed || groups.Count is 0)
      {
        return;
      }

      int count = groups.Sum(g => g.Rows.Count);
      zlc._pdaText.Text = $"📟 포스 수신리스트에 이 매입처 PDA 줄 {count}개"
        + $"({string.Join(", ", groups.Select(g => g.TimeText))})가 와 있습니다 — 명세서와 맞춰 보세요.";
      zlc._pdaBanner.Visible = true;
    }

    internal List<PdaGroup>
    zle()
    {
      // SQL and connection failures both return an empty list, so the PDA notice is simply not
      // shown.
      try
      {
        return PosPdaInbox.ReadGroups(zlc._db, code, day);
      }
      catch (Microsoft.Data.SqlClient.SqlException ex)
      {
        PosLink.DescribeForSend(ex);
        return [];
      }
      catch (InvalidOperationException)
      {
        // DB에 연결할 수 없으면 알림만 빠지고 끝
        return [];
      }
    }

    internal void
    zlf(Task<List<PdaGroup>> t)
    {
      // 창을 닫았으면 늦게 붙이지 않음
      if (zlc.IsDisposed || !zlc.IsHandleCreated)
      {
        return;
      }

      // This continuation runs off the UI thread, so the banner update is marshalled back with
      // BeginInvoke. The task has already completed here, so reading Result does not block.
      zlc.BeginInvoke(() => zld(t.Result));
    }
  }

  private sealed class ald
  {
    public Task<List<PdaGroup>> t;
    public AutoPurchasePage.alc zlg;

    internal void
    zlh()
    {
      zlg.zld(t.Result);
    }
  }

  private enum IssueKind { Unlinked, Fuzzy, QtyZero, PriceZero, MathError, PriceJump, LowConfidence, BadBarcode, UnitDiff }
}
