/*
 * Builds the lines and groups of the incoming-scan tree, handles the items grid's edit, format,
 * click, wheel and right-click events, orders issue navigation by row and on-screen column, saves
 * a scanned business number onto a supplier, and shows a PDA notice read in the background. Each
 * scope class holds the page or another scope and reads or writes the page's private fields, such
 * as _items, _tree, _db, _supplierCache and _menuRows. The grid handlers pass the pre-edit value
 * from begin-edit to end-edit through _editBefore. The PDA scope compares its token with _pdaToken
 * so that only the latest request can show its banner.
 */
using System.Globalization;
using System.Net.Http;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
  internal enum ScanView { Both, Photo, Table }

  /// <summary>
  /// Holds the group lists while the tree is rebuilt. The membership tests below read these lists
  /// as they are at call time, so phone, xdoc and hht must be filled before FitsNoOtherGroup is
  /// used.
  /// </summary>
  private sealed class RefreshTreeScope
  {
    public HashSet<long> dupSuspects;
    public List<AutoScanItem> xdoc, phone, hht, others;
    public AutoPurchasePage page;

    internal string
    DupMark(AutoScanItem x)
    {
      // Returns an empty string for items not in dupSuspects, so the result can be appended to
      // every node text.
      return !dupSuspects.Contains(x.Id) ? "" : " ⚠ 중복 의심";
    }

    internal bool
    IsPhoneItem(AutoScanItem x)
    {
      // xdoc is checked first, so a partner document whose memo looks like a phone memo does not
      // also land in the phone group.
      return !xdoc.Contains(x) && PhoneLink.IsPhoneMemo(x.Memo)
        && IsUnfinished(x.Status);
    }

    internal bool
    FitsNoOtherGroup(AutoScanItem x)
    {
      // Gives the leftover unfinished items that belong to none of the three other groups.
      return !phone.Contains(x) && !xdoc.Contains(x) && !hht.Contains(x)
        && IsUnfinished(x.Status);
    }

    internal string
    NodeText(AutoScanItem item)
    {
      bool doc = xdoc.Contains(item);   // 거래처가 보낸 명세서
      bool hhtItem = others.Contains(item);  // PC에서 불러온 것
      // The document test wins over the others test, and anything in neither list gets the phone
      // icon.
      string mark = doc ? "📨" : hhtItem ? "🧾" : "📱";
      // 받은 날 — 시각을 곁들입니다
      string dStr2;
      // Documents show only the receipt date, items in others show the scan time to the minute,
      // and phone items use the label from PhoneLink.
      if (doc)
      {
        dStr2 = item.ScanDate.ToString("MM-dd");
      }
      else
      {
        dStr2 = hhtItem ? item.ScannedAt.ToString("MM-dd HH:mm") : PhoneLink.ReceivedLabel(item);
      }

      string dStr = dStr2;
      // A non-empty notice from CheckNotice adds a warning sign after the text.
      string nt = PhoneLink.CheckNotice(item, "매입처").Length > 0 ? " ⚠" : "";
      // For read errors the name and amount are replaced by a reason, and the line returns early.
      if (IsReadError(item))
      {
        // 실패는 메모(사유)를 그대로 보여 줍니다.
        string why;
        if (item.Status == "실패")
        {
          string reason = FailureShort(item.Memo, 40);
          // The list pattern matches only a string with at least one character, so a null or empty
          // shortened memo falls back to 못 읽음.
          why = reason is [_, ..] ? "실패 — " + reason : "못 읽음";
        }
        else
        {
          // Any other read error is reported as a missing name when the name is blank, or
          // otherwise as a zero amount.
          why = string.IsNullOrWhiteSpace(item.PartnerName) ? "상호 못 읽음" : "금액 0원";
        }

        return $"{mark} {dStr} · {why}{nt}{DupMark(item)}";
      }

      string nm = string.IsNullOrWhiteSpace(item.PartnerName) ? "상호 못 읽음" : item.PartnerName + (doc ? "✔" : "");
      // 영수증 날짜가 받은 날과 다른 건만 붙임
      string extraDate;
      // The receipt date is compared with the first five characters of the shown date. For
      // example, dStr "03-14 09:12" and ScanDate 03-13 add " · 영수증 03-13". The length check keeps
      // Substring from throwing on a short label.
      if (!doc && item.Status == "스캔완료" && dStr.Length >= 5)
      {
        string ymd = item.ScanDate.ToString("MM-dd", CultureInfo.InvariantCulture);
        extraDate = ymd != dStr.Substring(0, 5) ? " · 영수증 " + ymd : "";
      }
      else
      {
        extraDate = "";
      }

      // The item count is shown only for finished items in others, and a count of 0 drops the 품목
      // segment.
      int cnt = others.Contains(item) && item.Status == "스캔완료" ? ItemCountOf(item) : 0;
      return $"{mark} {dStr} · {nm} · {(cnt > 0 ? $"{cnt}품목 · " : "")}{UiHelpers.Money(item.TotalAmount)}원"
        + extraDate
        + (item.Status == "대기" ? " · 스캔 전" : "") + nt + DupMark(item);
    }

    internal void
    AddGroup(string title, List<AutoScanItem> list, Color color)
    {
      // An empty list adds no group node, so empty categories do not appear in the tree.
      if (list.Count == 0)
      {
        return;
      }

      TreeNode group = new($"{title} ({list.Count})") { NodeFont = TreeGroupFont, ForeColor = color };
      foreach (AutoScanItem x in list)
      {
        // Each child keeps its scan item in Tag. Only finished scans that read correctly get the
        // pending font, and null lets the node inherit the tree font.
        group.Nodes.Add(new TreeNode(NodeText(x))
        {
          Tag = x,
          ToolTipText = (xdoc.Contains(x) ? "거래처 명세서" : others.Contains(x) ? "PC에서 불러온 것" : "폰 접수분")
            + $" · 받은 때 {x.ScannedAt:yyyy-MM-dd HH:mm} · 영수증 날짜 {x.ScanDate:yyyy-MM-dd}",
          ForeColor = IncomingTreeColorFor(x),
          NodeFont = x.Status == "스캔완료" && !IsReadError(x) ? TreePendingFont : null
        });
      }

      page._tree.Nodes.Add(group);
      // Expand is called after the group is added to the tree.
      group.Expand();
    }
  }

  private sealed partial class ConstructorScope
  {
    internal async void
    OnAddFilesClick(object a, EventArgs b)
    {
      // The button stays disabled while the import runs so that a second click cannot start
      // another. The finally block re-enables it even when the import throws.
      addFiles.Enabled = false;
      try
      {
        await page.AddFilesAsync();
      }
      finally
      {
        addFiles.Enabled = true;
      }
    }

    internal void
    ClickSlipButton(object a, EventArgs b)
    {
      slipButton.PerformClick();
    }

    internal void
    OnPhotoOptionCheckedChanged(object a, EventArgs b)
    {
      page._photoMode.Checked = photoOption.Checked;
      addFiles.Text = photoOption.Checked ? "현물 사진 불러오기" : "PDF·사진 불러오기";
    }

    internal async void
    OnRunScanClick(object a, EventArgs b)
    {
      // Returns while a scan is already running. The stop button is visible only for the duration
      // of the await.
      if (page._scanning)
      {
        return;
      }

      stop.Visible = true;
      runScan.Enabled = false;
      try
      {
        await page.RunScanAsync();
      }
      finally
      {
        runScan.Enabled = true;
        stop.Visible = false;
      }
    }

    internal int
    MinSavedTreeWidth()
    {
      // Converts TreeMinWidth from logical units to device pixels at the split container's current
      // DPI.
      return outerSplit.LogicalToDeviceUnits(TreeMinWidth);
    }

    internal void
    OnReviewItemsSizeChanged(object a, EventArgs b)
    {
      // Rebuilds the strip only when the width differs from the last rebuilt width by more than
      // 40. For example, 600 to 630 does nothing, while 600 to 645 rebuilds and makes 645 the new
      // baseline.
      if (Math.Abs(page._reviewItems.Width - stripWidth) > 40)
      {
        stripWidth = page._reviewItems.Width;
        page.UpdateReviewStrip();
      }
    }

    internal void
    OnRecentDetachedChanged(bool detached)
    {
      // While the recent list is detached, the second panel of the inner split is collapsed.
      innerSplit.Panel2Collapsed = detached;
    }
  }

  private sealed class SetupItemsGridScope
  {
    public AutoPurchasePage page;
    public ContextMenuStrip menu;
    public Action cancelEditAction;

    internal void
    AddItemColumn(string name, string header, int width, bool readOnly = false)
    {
      page._items.Columns.Add(new DataGridViewTextBoxColumn
      {
        Name = name, HeaderText = header, Width = width, ReadOnly = readOnly
      });
    }

    internal void
    OnItemsCellBeginEdit(object a, DataGridViewCellCancelEventArgs e)
    {
      // Header cells (index -1) store null instead of a value.
      page._editBefore = e.RowIndex >= 0 && e.ColumnIndex >= 0
        ? page._items.Rows[e.RowIndex].Cells[e.ColumnIndex].Value
        : null;
    }

    internal void
    OnItemsCellEndEdit(object a, DataGridViewCellEventArgs e)
    {
      if (e.RowIndex >= 0)
      {
        object before = page._editBefore;
        // The stored value is cleared before OnCellEdited runs, so a later edit cannot compare
        // against a stale value.
        bool changed = !SameCellValue(before, page._items.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
        page._editBefore = null;
        page.OnCellEdited(e.RowIndex, e.ColumnIndex, changed, before);
      }
    }

    internal void
    OnItemsCellFormatting(object a, DataGridViewCellFormattingEventArgs e)
    {
      // Formatting can arrive for a row index at or past Rows.Count, which would throw on
      // Rows[e.RowIndex].
      if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= page._items.Rows.Count)
      {
        return;
      }

      string col = page._items.Columns[e.ColumnIndex].Name;
      DataGridViewRow row = page._items.Rows[e.RowIndex];
      if (col == "Raw")
      {
        // Blanking here changes only the displayed text. The cell's value stays the same.
        if (!RawVisibleFor(row))
        {
          e.Value = "";
          e.FormattingApplied = true;
        }
      }
      else if ((col == "Origin" || col == "Unit") && string.IsNullOrWhiteSpace(Convert.ToString(e.Value)))
      {
        // 상품에 원산지·단위가 잡혀 있으면 빈 칸에 흐리게 비침 — 표시만.
        Product owner = page.ProductOf(row);
        string back = owner == null
          ? null
          : col == "Origin" ? owner.Origin : owner.Unit;
        // The product's origin or unit is shown only when it is non-empty. Setting
        // FormattingApplied stops the grid from formatting the value again.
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
    OnItemsMouseWheel(object a, MouseEventArgs e)
    {
      // Shift with the wheel zooms the preview by 1.2 or 1/1.2 around its centre. Marking the
      // event handled keeps the grid from scrolling as well.
      if ((ModifierKeys & Keys.Shift) == Keys.Shift && page._viewer.Visible
        && page._viewer.Image != null)
      {
        page._viewer.ZoomBy(
          e.Delta > 0 ? 1.2f : 1f / 1.2f,
          new PointF(page._viewer.Width / 2f, page._viewer.Height / 2f));
        if (e is HandledMouseEventArgs h)
        {
          h.Handled = true;
        }
      }
    }

    internal void
    OnItemsCellCleared(int r, int c)
    {
      DataGridViewRow row = page._items.Rows[r];
      page.MarkHuman(row, page._items.Columns[c].Name);
      // SPEC을 손으로 적으면 이 줄의 표기는 사람 것
      if (page._items.Columns[c].Name == "Spec")
      {
        page._editedRows.Add(row);
      }

      // Amount is recomputed from Qty, UnitPrice and the old Amount before the commission, color
      // and total are refreshed, so the total reads the updated line.
      if (page._items.Columns[c].Name is "Qty" or "UnitPrice" or "Amount")
      {
        // 수량·단가만 바꾸면 금액칸은 예전 값 그대로라 줄이 어긋납니다
        row.Cells["Amount"].Value = PurchaseMath.LineAmount(
          UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
          UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
          UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
      }

      page.RefreshCommissionRow(row);
      page.RecolorRow(row);
      page.UpdateTotal();
    }

    internal void
    OnItemsCellDoubleClick(object a, DataGridViewCellEventArgs e)
    {
      // Only a double-click on a Name cell opens the product search.
      if (e.RowIndex < 0 || page._items.Columns[e.ColumnIndex].Name != "Name")
      {
        return;
      }

      string typed = Convert.ToString(page._items.Rows[e.RowIndex].Cells["Name"].Value) ?? "";
      // 고른 매입처가 있으면 그 거래처로 묶입니다 — 없으면 입력된 상호로 찾은 매입처
      long partnerId = page._selectedSupplierId > 0
        ? page._selectedSupplierId
        : PartnerEntryFilter.FindActiveByName(page._supplierCache, page._partner.Text.Trim())?.Id ?? 0L;
      Product picked = ProductSearchDialog.Pick(
        page,
        page._db,
        typed,
        true,
        partnerId,
        TransactionKind.Purchase);
      if (picked is not null)
      {
        DataGridViewRow row = page._items.Rows[e.RowIndex];
        // The row leaves _editedRows because its spec now comes from the picked product through
        // ApplyProductSpec.
        page._editedRows.Remove(row);
        row.Cells["ProductId"].Value = picked.Id;
        row.Cells["Code"].Value = picked.Code;
        row.Cells["Name"].Value = picked.Name;
        ApplyProductSpec(row, picked.Spec);
        row.Cells["MatchBy"].Value = "user";
        // 사람이 직접 골랐음
        page.MarkHuman(row, "Name");
        // 거래처 고정가가 우선, 없으면 품목 매입가 — 단가가 비었을 때만 채움

        decimal autoPrice = TransactionEditForm.FixedPrice(
          page._db, picked.Id, TransactionKind.Purchase)
          ?? picked.DefaultPurchasePrice;
        // The price is filled only when the cell is 0 and the found price is positive, so a price
        // the user typed is kept.
        if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0 && autoPrice > 0)
        {
          row.Cells["UnitPrice"].Value = autoPrice;
        }

        // 금액 재계산 — 단가가 들어와도 금액이 이전 값이면 합계가 어긋남
        row.Cells["Amount"].Value = PurchaseMath.LineAmount(
          UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
          UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
          UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
        page.RefreshCommissionRow(row);
        page.RecolorRow(row);
        page.UpdateTotal();
      }

      // 남은 편집 상태는 다음 틱에 정리합니다
      page.BeginInvoke(cancelEditAction ??= CancelPendingEdit);
    }

    internal void
    CancelPendingEdit()
    {
      try
      {
        // CancelEdit can throw InvalidOperationException, and the exception is ignored here.
        page._items.CancelEdit();
      }
      catch (InvalidOperationException)
      {
      }
    }

    internal void
    OnItemsCellValueChanged(object a, DataGridViewCellEventArgs e)
    {
      // Values written while _loadingGrid is set do not count as user edits. Only the listed
      // columns raise _editCount.
      if (page._loadingGrid || e.RowIndex < 0 || e.ColumnIndex < 0)
      {
        return;
      }

      string col = page._items.Columns[e.ColumnIndex].Name;
      if (col is "Code" or "Name" or "Spec" or "Memo" or "Qty" or "UnitPrice"
        or "Amount" or "Shipper" or "Grade")
      {
        page._editCount++;
      }
    }

    internal void
    OnItemsCellClick(object a, DataGridViewCellEventArgs e)
    {
      if (e.RowIndex < 0 || e.ColumnIndex < 0)
      {
        return;
      }

      if (page._items.Columns[e.ColumnIndex].Name == "Commission")
      {
        // 클릭 처리가 끝난 다음 틱에 띄웁니다.
        int pickedRow = e.RowIndex;
        // BeginInvoke needs a window handle, so without one the picker opens right away.
        if (page.IsHandleCreated)
        {
          page.BeginInvoke((Action)(() => page.ShowCommissionPicker(pickedRow)));
        }
        else
        {
          page.ShowCommissionPicker(pickedRow);   // 핸들이 없으면 그대로 엽니다.
        }
      }
      else if (page._items.Columns[e.ColumnIndex].Name == "Cancel")
      {
        // Toggles the row's strike-through and recomputes the total.
        ToggleStrike(page._items.Rows[e.RowIndex]);
        page.UpdateTotal();   // 전표 합계에서 빠짐
      }
    }

    internal void
    OnItemsStockAdjustClick(object a, EventArgs b)
    {
      page.OpenStockAdjust(page._items.CurrentRow);
    }

    internal void
    OnItemsPrintSelectedLabelsClick(object a, EventArgs b)
    {
      page.PrintItemLabels(false);
    }

    internal void
    OnItemsPrintAllLabelsClick(object a, EventArgs b)
    {
      page.PrintItemLabels(true);
    }

    internal void
    OnItemsBulkSalePriceClick(object a, EventArgs b)
    {
      page.AskBulkMargin();
    }

    internal void
    OnItemsMoveToPromotionClick(object a, EventArgs b)
    {
      // Acts on the rows chosen by the last right-click in OnItemsCellMouseDown.
      PurchaseSalePrice.SendToPromotion(page, page._db, page._menuRows);
    }

    internal void
    OnItemsCellMouseDown(object a, DataGridViewCellMouseEventArgs e)
    {
      // 선택이 여럿이고 그 안에서 클릭한 것이면 선택 줄 일괄, 아니면 그 줄
      if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
      {
        // 표시 순서대로 고정
        List<DataGridViewRow> selected = page._items.SelectedCells.Cast<DataGridViewCell>()
          .Select(c => c.OwningRow).Distinct().ToList();
        if (selected.Count > 1 && selected.Contains(page._items.Rows[e.RowIndex]))
        {
          page._menuRows = selected.OrderBy(r => r.Index).ToList();
        }
        else
        {
          try
          {
            page._items.CurrentCell = page._items.Rows[e.RowIndex].Cells[e.ColumnIndex];
          }
          catch (InvalidOperationException)
          {
          }

          page._menuRows = [page._items.Rows[e.RowIndex]];
        }

        UiHelpers.ShowMenuAtCursorSmart(menu);
      }
    }

    internal void
    DisposeMenu(object a, EventArgs b)
    {
      menu.Dispose();
    }
  }

  private sealed class OnItemsCellClickScope
  {
    /// <summary>
    /// Carries the row index captured at click time for a deferred ShowCommissionPicker call.
    /// </summary>
    public int pickedRow;
    public AutoPurchasePage.SetupItemsGridScope gridScope;

    internal void
    ShowCommissionPickerForRow()
    {
      gridScope.page.ShowCommissionPicker(pickedRow);
    }
  }

  private sealed class GoToIssueScope
  {
    public AutoPurchasePage page;
    public (int Row, int DisplayIndex) key;

    internal bool
    IsOnVisibleCell(Issue i)
    {
      // Issues whose row was removed (index -1) or whose column is hidden are skipped.
      return i.Row.Index >= 0 && page._items.Columns[i.Column].Visible;
    }

    internal (int Row, int Display, string Col)
    ToPosition(Issue i)
    {
      return (i.Row.Index, page._items.Columns[i.Column].DisplayIndex, i.Column);
    }

    internal int
    CompareToKey((int Row, int Display, string Col) c)
    {
      // Issues are ordered by row first, then by the column's on-screen DisplayIndex, so
      // navigation follows reading order even when columns were reordered. IsAfterKey keeps issues after
      // the key and IsBeforeKey keeps those before it.
      return c.Row == key.Row ? c.Display.CompareTo(key.DisplayIndex) : c.Row.CompareTo(key.Row);
    }

    /// <summary>
    /// With a key of (3,2), an issue at (3,5) is after the key, while one at (2,9) is before it
    /// because the row is compared first.
    /// </summary>
    internal bool
    IsAfterKey((int Row, int Display, string Col) c)
    {
      return CompareToKey(c) > 0;
    }

    internal bool
    IsBeforeKey((int Row, int Display, string Col) c)
    {
      return CompareToKey(c) < 0;
    }
  }

  private sealed class ShowScanSupplierChipScope
  {
    public Partner byNumber;

    internal bool
    IsByNumber(Partner x)
    {
      // Matches by Id only, not by name.
      return x.Id == byNumber.Id;
    }
  }

  private sealed class OfferSaveBizNoScope
  {
    public AutoPurchasePage page;
    public Partner partner;
    public ScanChecks.BizNoResult biz;
    public Func<Partner, bool> samePartnerFilter;
  }

  private sealed class OfferSaveBizNoChipScope
  {
    public StandardIconLabel ask;
    public Button save;
    public AutoPurchasePage.OfferSaveBizNoScope bizNoScope;

    internal void
    OnSaveClick(object a, EventArgs b)
    {
      // Reloads the suppliers to get the stored record, and uses the scope's partner when the
      // record is not found.
      List<Partner> all = bizNoScope.page._db.GetPartners(PartnerKind.Supplier, "");
      Func<Partner, bool> predicate = bizNoScope.samePartnerFilter ??= x => x.Id == bizNoScope.partner.Id;
      var partner = all.FirstOrDefault(predicate) ?? bizNoScope.partner;
      bizNoScope.page._db.SavePartner(partner with { BusinessNumber = bizNoScope.biz.Formatted });
      // The cache is reloaded after saving so later lookups see the new number. The scan result is
      // then marked as matched, and the button is hidden so the same number is not saved twice.
      bizNoScope.page._supplierCache = bizNoScope.page._db.GetPartners(PartnerKind.Supplier, "");
      bizNoScope.page._scanBizNo = bizNoScope.biz with { Verdict = ScanChecks.BizNoVerdict.Matched, Partner = partner };
      ask.Text = $"✔ {partner.Name}에 사업자번호 {bizNoScope.biz.Formatted}을 저장했습니다";
      save.Visible = false;
    }
  }

  private sealed class ShowPdaResultScope
  {
    public int token;
    public AutoPurchasePage page;
    public long code;
    public int day;

    internal void
    ShowGroups(List<PdaGroup> groups)
    {
      // A result whose token is no longer _pdaToken belongs to an older request and is dropped. An
      // empty result shows no banner.
      if (token != page._pdaToken || page.IsDisposed || groups.Count is 0)
      {
        return;
      }

      int count = groups.Sum(g => g.Rows.Count);
      page._pdaText.Text = $"📟 포스 수신리스트에 이 매입처 PDA 줄 {count}개"
        + $"({string.Join(", ", groups.Select(g => g.TimeText))})가 와 있습니다 — 명세서와 맞춰 보세요.";
      page._pdaBanner.Visible = true;
    }

    internal List<PdaGroup>
    ReadGroupsOrEmpty()
    {
      try
      {
        // On a SqlException the error goes to PosLink.DescribeForSend and an empty list is
        // returned, so no banner appears.
        return PosPdaInbox.ReadGroups(page._db, code, day);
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
    OnReadDone(Task<List<PdaGroup>> t)
    {
      // 창을 닫았으면 늦게 붙이지 않음
      if (page.IsDisposed || !page.IsHandleCreated)
      {
        return;
      }

      // Moves to the UI thread. ShowGroups checks disposal again because the page can close before
      // the invoke runs.
      page.BeginInvoke(() => ShowGroups(t.Result));
    }
  }

  private sealed class ShowPdaResultContinuationScope
  {
    public Task<List<PdaGroup>> t;
    public AutoPurchasePage.ShowPdaResultScope pdaScope;

    internal void
    ShowResult()
    {
      // Shows the finished task's groups through the same checks in ShowGroups.
      pdaScope.ShowGroups(t.Result);
    }
  }

  private enum IssueKind { Unlinked, Fuzzy, QtyZero, PriceZero, MathError, PriceJump, LowConfidence, BadBarcode, UnitDiff }
}
