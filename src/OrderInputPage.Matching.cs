using System.Globalization;

namespace JalvaTec;

/// <summary>재래시장 주문을 주문서·수첩 사진이나 붙여넣은 글로 받아, 라인을 그 자리에서 검토한 뒤 주문에 넣는 화면.</summary>
internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    // ===================== 품목 매칭 =====================
    private static Product? MatchProduct(IEnumerable<Product> source, string name, string spec, string grade, string unit, long preferredId = 0)
    {
        // The source is read several times below, so it is materialized once.
        var products = source.ToList();
        name = name.Trim(); spec = spec.Trim(); grade = grade.Trim(); unit = unit.Trim();
        var nameMatches = products.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (preferredId > 0)
        {
            var chosen = products.FirstOrDefault(x => x.Id == preferredId);
            // The preferred id wins only if the typed name does not point elsewhere: no exact name
            // match, the preferred item is among the matches, or every match is a "신규"/"신규품목" item
            // whose code starts with "009". Any spec, grade or unit that was given must also
            // agree.
            if (chosen != null && (nameMatches.Count == 0 || nameMatches.Any(x => x.Id == preferredId) || nameMatches.All(x => x.Category is "신규" or "신규품목" && x.Code.StartsWith("009", StringComparison.Ordinal))) &&
                (spec.Length == 0 || chosen.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase)) &&
                (grade.Length == 0 || chosen.Grade.Equals(grade, StringComparison.OrdinalIgnoreCase)) &&
                (unit.Length == 0 || chosen.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase)))
                return chosen;
        }
        // ① 이름이 '완전히 같은' 품목 중 규격/단위로 좁혀지는 유일한 후보(완전 일치 우선).
        if (spec.Length > 0 || grade.Length > 0 || unit.Length > 0)
        {
            // Two results are enough to tell a unique candidate from an ambiguous one.
            var specOnly = nameMatches.Where(x => (spec.Length == 0 || x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase)) && (grade.Length == 0 || x.Grade.Equals(grade, StringComparison.OrdinalIgnoreCase)) && (unit.Length == 0 || x.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase))).Take(2).ToList();
            if (specOnly.Count == 1) return specOnly[0];
            // ⚠️ 규격/단위까지 적었는데 이름 동명이 여러 개라 정해지지 않으면, 이름 없는 후보로
            // 넘기지 않는다 — '로메로 3Kg'이 '3.5Kg'으로 미채움 처리되는 오자동화 방지.
            if (nameMatches.Count > 0) return null;
        }
        // ② 후보가 단 하나뿐이면 자동.
        if (nameMatches.Count == 1) return nameMatches[0];
        // ③ 후보가 여럿이면 자동선정하지 않는다 → 유사매칭 팝업으로 고르게 한다.
        if (nameMatches.Count > 1) return null;
        // ④ 이름으로 못 찾으면, 주문서 규격과 '충돌'하지 않는 품목 중에서만 유사도 매칭한다.
        //    규격이 다른 품목(국산 엘로우킹 수박 vs 신엘로우킹 수박)이 후보가 되는 것을 차단한다.
        var safe = products.Where(x => !ProductSize.Conflicts(name, spec, x)).ToList();
        // A prefix match is used only when exactly one safe product starts with the name.
        var prefix = safe.Where(x => x.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        if (prefix.Count == 1) return prefix[0];
        // ⑤ 오타(오잉끼↔오이피클↔오이고추) 보정도 '유사도'로만 잡는다.
        var ranked = safe.Select(x => (x, sim: GeminiScanService.NameSimilarity(name, x.Name)))
                         .Where(x => x.sim >= FuzzyCutoff).OrderByDescending(x => x.sim).Take(2).ToList();
        // A lone candidate above FuzzyCutoff is taken whatever its score.
        if (ranked.Count == 1) return ranked[0].x;
        // With two candidates the leader must be ahead by at least 0.05. For example, 0.90 vs 0.80
        // picks the first, while 0.82 vs 0.80 returns null.
        if (ranked.Count == 2 && ranked[0].sim - ranked[1].sim >= 0.05) return ranked[0].x;
        return null;                        // ⑥ 나머지는 품목 셀을 비우고 매칭 팝업을 띄운다.
    }

    // ===================== 판매가 =====================
    private void RefreshAutomaticStorePrices()
    {
        // 행마다 품목 시세를 따로 조회하지 않도록 메모.
        if (_selectedStoreId <= 0) return;
        // The try/finally ends the price memo even if a row throws.
        BeginPriceMemo();
        try
        {
            foreach (DataGridViewRow row in _parsed.Rows)
            {
                // Rows edited by hand keep their price. They are also not recalculated here.
                if (row.IsNewRow || _manualPriceRows.Contains(row)) continue;   // 손으로 입력한 금액은 보존
                var pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
                if (!_productById.TryGetValue(pid, out var product)) continue;
                var price = AutoSalePrice(product);
                // A non-positive automatic price leaves the current price in place, but the row
                // amount is still recalculated.
                if (price > 0) row.Cells["UnitPrice"].Value = price;
                RecalcRow(row.Index);
            }
        }
        finally { EndPriceMemo(); }
        // The total is updated once after all rows, not once per row.
        UpdateTotal();
    }

    // ===================== 중복 주문 감지 =====================
    /// <summary>행의 품목 식별 키. ProductId 연결이 있으면 그것으로, 새 품목(미연결)이면
    /// 정규화한 이름으로 묶는다. 둘 다 없으면 비교 대상에서 제외한다.</summary>
    private static string DuplicateKey(DataGridViewRow row)
    {
        var productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        // 🆕(v1.36.3): 코너까지 구분. 같은 품목이라도 코너가 다르면
        // 별개 명세서 줄이므로 중복이 아니다. 코너 없는 주문은 기존대로.
        var corner = CornerColumn.Get(row);
        var cornerPart = corner.Length > 0 ? "|c:" + corner : "";
        // The "p:" and "n:" prefixes keep id keys and name keys apart. Product 42 in corner A
        // gives "p:42|c:A", and without a corner it gives "p:42".
        if (productId > 0) return "p:" + productId.ToString(CultureInfo.InvariantCulture) + cornerPart;
        // Spaces are removed so that "a b" and "ab" fall into the same group.
        var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim().Replace(" ", "");
        // A row with neither an id nor a name gives an empty key, and the caller skips it.
        return name.Length == 0 ? "" : "n:" + name + cornerPart;
    }

    /// <summary>입력 결과(표)의 품목 칸에 '같은 주문 안 중복' 표시를 하고,
    /// 중복·새 품목 경고 문구를 갱신한다.</summary>
    private void RefreshDuplicateMarks()
    {
        // Grouping ignores case, so keys differing only in letter case count as duplicates.
        var dupGroups = new Dictionary<string, List<DataGridViewRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _parsed.Rows)
        {
            if (row.IsNewRow) continue;
            var key = DuplicateKey(row);
            if (key.Length == 0) continue;
            if (!dupGroups.TryGetValue(key, out var list)) dupGroups[key] = list = new List<DataGridViewRow>();
            list.Add(row);
        }
        var nowDup = new HashSet<DataGridViewRow>();
        // 🆕(v1.35.0): 감지된 중복 묶음을 사유 표시용 라벨로도 모은다(안내 문구에 인용).
        var dupLabels = new List<string>();
        foreach (var group in dupGroups.Values.Where(x => x.Count > 1))
        {
            // The group is labelled by its first row's name. A group with a blank first name still
            // gets coloured but is not quoted.
            var groupLabel = (Convert.ToString(group[0].Cells["Name"].Value) ?? "").Trim();
            if (groupLabel.Length > 0) dupLabels.Add($"{groupLabel} {group.Count}행");
            // 묶음에 속한 행 전체의 품목 칸을 중복 색으로 표시.
            foreach (var row in group) { nowDup.Add(row); var cell = row.Cells["Name"]; cell.Style.BackColor = DupHi; cell.Style.ForeColor = DupText; cell.Style.Font = DupFont; }
        }
        // The cleared rows must be taken from the old set before _dupRows is replaced.
        var cleared = _dupRows.Where(r => !nowDup.Contains(r)).ToList();
        _dupRows.Clear();
        foreach (var r in nowDup) _dupRows.Add(r);
        foreach (var row in cleared)
        {
            // A row removed from the grid has no DataGridView and is skipped.
            var host = row.DataGridView;
            if (host == null) continue;
            // BackColor is left for RecolorRow. It runs after _dupRows is updated, so it does not
            // repaint the duplicate colours on a cleared row.
            var cell = row.Cells["Name"]; cell.Style.ForeColor = Color.Empty; cell.Style.Font = null;
            RecolorRow(row);
        }
        // ProductId가 연결되지 않은 줄을 새 품목으로 센다.
        var newNames = new List<string>();
        foreach (var row in _parsed.Rows.Cast<DataGridViewRow>())
        {
            if (row.IsNewRow) continue;
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            if (name.Length > 0 && Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)) <= 0)
                newNames.Add(name);
        }
        // At most four groups are quoted. With six groups, four are listed followed by " 외 2".
        _dupNoticeText = dupLabels.Count > 0
            ? "⚠ 같은 품목이 두 번: " + string.Join(", ", dupLabels.Take(4)) + (dupLabels.Count > 4 ? $" 외 {dupLabels.Count - 4}" : "") + " — 추가 주문인지 중복인지 확인하세요"
            : "";
        // In offline mock mode the notice is shown even when there are no duplicates.
        if (_offlineMockScan) _dupNoticeText = OfflineMockNotice + (_dupNoticeText.Length > 0 ? "  ·  " + _dupNoticeText : "");
        // At most three names are shown, then " 외". The tooltip below lists every name.
        _newNoticeText = newNames.Count > 0
            ? $"🆕 새 품목 {newNames.Count}개({string.Join(", ", newNames.Take(3))}{(newNames.Count > 3 ? " 외" : "")}) — 저장하면 등록"
            : "";
        _dupWarn.Text = _dupNoticeText;
        // Warnings stay hidden while the result grid is hidden, even if text is set.
        _dupWarn.Visible = _dupNoticeText.Length > 0 && _parsed.Visible;
        _newWarn.Text = _newNoticeText;
        _newWarn.Visible = _newNoticeText.Length > 0 && _parsed.Visible;
        // This must run after the Visible flags are set, because the bar height follows them.
        FitBottomBar();   // 경고 개수에 따라 하단 바 높이를 맞춘다
        _warnTip.SetToolTip(_newWarn, _newNoticeText.Length > 0
            ? "새 품목: " + string.Join(", ", newNames) + "\n노란색 품목명은 저장하면 새 품목으로 등록됩니다. 이미 있는 품목이면 품목명 칸을 두 번 눌러 선택하세요."
            : "");
        _warnTip.SetToolTip(_dupWarn, _dupNoticeText);
        if (_legend != null) _legend.Visible = _parsed.Visible;
    }

    /// <summary>행의 상태(등록/신규, 중복)에 맞춰 색을 다시 입힌다.
    /// 같은 뜻은 어디서나 같은 색으로 보이게 한다.</summary>
    private void RecolorRow(DataGridViewRow row)
    {
        var productId = UiHelpers.DecimalFrom(row.Cells["ProductId"].Value);
        var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        // A blank row (no id, no name) is not treated as new and stays uncoloured.
        var isNew = productId <= 0 && name.Length > 0;
        // 미연결 품목은 품목명·코드 칸을 신규 색으로 칠한다.
        row.Cells["Name"].Style.BackColor = isNew ? NewItemHi : Color.Empty;
        row.Cells["Code"].Style.BackColor = isNew ? NewItemHi : Color.Empty;
        row.Cells["Code"].Style.ForeColor = isNew ? NewItemText : Color.Empty;
        // 신규 품목의 코드칸에 '신규?' 표식
        row.Cells["Code"].Value = isNew ? "신규?" : Convert.ToString(row.Cells["Code"].Value);
        MarkPriceCell(row);
        // 신고 대상 품목이면 원산지 칸을 다른 색으로 표시. 새 품목은 강조하지 않는다.
        // ⚠️ 대상 판정은 신고에 올라가는 판정과 같은 한 곳을 쓴다.
        var originForClass = Convert.ToString(row.Cells["Origin"].Value) ?? "";
        // Because of the short-circuit, new items skip the reportable check entirely.
        var pass = !isNew && PassService.IsReportableLine(_db, name, originForClass);
        row.Cells["Origin"].Style.BackColor = pass ? PassHi : Color.Empty;
        row.Cells["Origin"].Style.ForeColor = pass ? PassText : Color.Empty;
        row.Cells["Origin"].Style.Font = pass ? PassFont : null;
        row.Cells["Origin"].ToolTipText = pass ? "🛃 수입농산물 유통이력 신고 대상 — 저장하면 신고함에 자동으로 올라갑니다." : "";
        // 중복 표식은 이후 새로고침에서 다시 그려지지 않으므로 여기서 보존한다
        if (_dupRows.Contains(row))
        {
            // This is applied last so the duplicate colour overrides the name background set
            // above.
            row.Cells["Name"].Style.BackColor = DupHi;
            row.Cells["Name"].Style.ForeColor = DupText;
            row.Cells["Name"].Style.Font = DupFont;
        }
    }

    // ===================== 우측 패널(주문 내역) =====================
    private Control BuildRightPanel()
    {
        var root = new StandardIconGroupBox {
            Text = "주문 내역", Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong, Padding = new Padding(6, 10, 6, 6),
        };
        // The recent-orders grid fills the leftover height. The button, hint and detail rows are
        // fixed at 42, 32 and 250 pixels.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 250));
        root.Controls.Add(table);

        _recentEntries.RowHeadersVisible = false;
        _recentEntries.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.TextStrong;
        _recentEntries.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _recentEntries.Columns.Add("Id", "ID"); _recentEntries.Columns["Id"]!.Visible = false;
        _recentEntries.Columns.Add("Date", "날짜");
        _recentEntries.Columns.Add("Store", "매출처");
        _recentEntries.Columns.Add("Amount", "금액");
        _recentEntries.Columns.Add("Items", "항목");
        _recentEntries.Columns["Store"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _recentEntries.Columns["Amount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _recentEntries.SelectionChanged += (_, _) => LoadEntryDetail();
        // 더블클릭 → 매출처 거래입력(상세에서 수정·삭제)
        _recentEntries.CellDoubleClick += (_, _) => _openPage("partner_transaction_store");
        table.Controls.Add(_recentEntries, 0, 0);

        // 행을 선택하지 않아도 눌러서 바로 다른 화면으로 갈 수 있는 분명한 버튼
        var recheck = MakeColorButton("🔍  선택한 주문 검토", Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), 200);
        recheck.Dock = DockStyle.Fill;
        recheck.Margin = new Padding(0, 4, 0, 4);
        recheck.Click += (_, _) => _openPage("partner_transaction_store");
        table.Controls.Add(recheck, 0, 1);

        // 하단 힌트도 크고 눈에 띄게(파랑 강조 바 + 굵은 글씨)
        table.Controls.Add(new StandardIconLabel {
            Text = "주문을 클릭하면 아래에 세부 품목이 표시됩니다 (읽기 전용)",
            Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong, BackColor = Color.FromArgb(240, 249, 255),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0),
        }, 0, 2);

        _entryDetail.RowHeadersVisible = false;
        _entryDetail.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        _entryDetail.Columns.Add("Name", "품목");
        _entryDetail.Columns.Add("Origin", "원산지");
        _entryDetail.Columns.Add("Spec", "규격");
        _entryDetail.Columns.Add("Unit", "단위");
        _entryDetail.Columns.Add("Qty", "수량");
        _entryDetail.Columns.Add("Price", "단가");
        _entryDetail.Columns.Add("Amount", "금액");
        _entryDetail.Columns["Name"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        foreach (var c in new[] { "Qty", "Price", "Amount" }) _entryDetail.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // For example, 1234.5 shows as "1,234.5" and 3 shows as "3".
        _entryDetail.Columns["Qty"]!.DefaultCellStyle.Format = "#,0.##";
        table.Controls.Add(_entryDetail, 0, 3);
        return root;
    }

    // ===================== 매칭 / 매출처 선택 =====================
    /// <summary>검색어로 매출처를 찾는다. 후보가 하나뿐이면 바로 선택하고, 아니면 후보 칩을 띄운다.</summary>
    private void SearchStore()
    {
        var query = _search.Text.Trim();
        if (query.Length == 0) return;
        var norm = query.Replace(" ", "");
        // Up to 20 candidates above FuzzyCutoff are kept. On equal scores the shorter name comes
        // first.
        var ranked = _stores.Select(s => (store: s, score: MatchScore(query, norm, s.Name)))
                            .Where(x => x.score >= FuzzyCutoff)
                            .OrderByDescending(x => x.score).ThenBy(x => x.store.Name.Length)
                            .Take(20).ToList();
        // A store is selected automatically only when exactly one candidate passes. Otherwise the
        // chips are shown, or the empty message when there are none.
        if (ranked.Count == 1)
        {
            SelectStore(ranked[0].store);
            _matchHint.Text = $"✔ '{query}' 검색 결과가 [{ranked[0].store.Name}] 1곳뿐이라 바로 선택했습니다";
            _matchHint.ForeColor = UiTheme.Success;
            return;
        }
        ShowMatches(ranked.Select(x => x.store).ToList(),
            ranked.Count == 0 ? "'" + query + "' 와 비슷한 매출처가 없습니다. 신규 매출처(F3)로 등록하세요." : null, true);
    }

    /// <summary>매출처 이름의 검색 점수. 순위 일치 > 공백 무시 포함 > 이름 유사도 순.</summary>
    private static double MatchScore(string query, string norm, string name)
    {
        var rank = PartnerMatch.Rank(name, PartnerMatch.Normalize(query));
        // Rank 0 gives 2.2, rank 1 gives 2.1 and rank 2 gives 2.0, so only ranks 0 and 1 beat a
        // plain space-insensitive substring hit (2.0).
        if (rank != -1) return 2d + (2 - rank) * 0.1;
        if (name.Replace(" ", "").Contains(norm, StringComparison.OrdinalIgnoreCase)) return 2d;
        return GeminiScanService.NameSimilarity(query, name);
    }

    /// <summary>매칭 칩 줄을 다시 채운다. 레이아웃을 잠시 멈춰 다시 그릴 때의 깜박임을 막는다.</summary>
    private void ShowMatches(List<Partner> matches, string? emptyMessage, bool focusFirst = false)
    {
        _matchRow.SuspendLayout();
        try { ShowMatchesCore(matches, emptyMessage); }
        finally { _matchRow.ResumeLayout(true); }
        // Index 0 is the close button, so Controls[1] is the first store chip. With no matches
        // only the hint is present and nothing is focused.
        if (focusFirst && _matchRow.Controls.Count > 1) _matchRow.Controls[1].Focus();
    }

    /// <summary>칩 줄을 비운다. 기존 칩은 Dispose하고 _matchHint는 보존한다.</summary>
    private void ClearMatchRow()
    {
        // _matchHint is reused by ShowMatchesCore, so it is kept out of the disposal list.
        var old = _matchRow.Controls.Cast<Control>().Where(c => !ReferenceEquals(c, _matchHint)).ToList();
        _matchRow.Controls.Clear();
        if (old.Count == 0) return;
        // 핸들이 있으면 Dispose를 BeginInvoke로 미루고, 없으면 바로 지운다.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(() => { old.ForEach(c => c.Dispose()); });
        else old.ForEach(c => c.Dispose());
    }

    private void ShowMatchesCore(List<Partner> matches, string? emptyMessage)
    {
        ClearMatchRow();
        // With no matches only the hint is re-added. When chips are shown the hint stays off the
        // row.
        if (matches.Count == 0)
        {
            _matchHint.Text = emptyMessage ?? "";
            _matchHint.ForeColor = UiTheme.TextFaint;
            _matchRow.Controls.Add(_matchHint);
            return;
        }
        // 칩을 모아 한 번에 추가한다.
        var kids = new List<Control>(matches.Count + 1);
        // 맨 앞은 닫기 버튼(후보가 여럿이면 건수 표시).
        var closeBtn = new StandardActionButton {
            Text = matches.Count > 1 ? $"✕ 닫기 ({matches.Count})" : "✕ 닫기", AutoSize = true, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(254, 226, 226), ForeColor = Color.FromArgb(153, 27, 27),
            Font = MatchButtonFont, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 8, 0),
        };
        closeBtn.FlatAppearance.BorderColor = Color.FromArgb(252, 165, 165);
        closeBtn.Click += (_, _) => ShowMatches(new List<Partner>(), null);
        kids.Add(closeBtn);
        foreach (var store in matches)
        {
            var button = new StandardActionButton {
                Text = store.Name, AutoSize = true, Height = 28,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(239, 246, 255), ForeColor = Color.FromArgb(30, 64, 175),
                Font = MatchButtonFont, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 4, 0),
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(147, 197, 253);
            button.Click += (_, _) => SelectStore(store);
            // ESC 닫기, ←↑ / →↓ 칩 이동.
            button.KeyDown += (s, e) =>
            {
                if (s is not Button b) return;
                switch (e.KeyCode)
                {
                    case Keys.Left:
                    case Keys.Up:
                        // Wrapping is on, so the arrow keys cycle through all chips, the close
                        // button included.
                        _matchRow.SelectNextControl(b, false, true, false, true); e.Handled = true; break;
                    case Keys.Right:
                    case Keys.Down:
                        _matchRow.SelectNextControl(b, true, true, false, true); e.Handled = true; break;
                    case Keys.Escape:
                        ShowMatches(new List<Partner>(), null);
                        _search.Focus();
                        e.Handled = true;
                        break;
                }
            };
            kids.Add(button);
        }
        _matchRow.Controls.AddRange(kids.ToArray());
    }

    private void SelectStore(Partner store)
    {
        // Clearing the typed new-store name stops AddNewStore from prefilling it after a real
        // selection.
        _newStoreName = "";
        _selectedStoreId = store.Id;
        _selectedStore.Text = store.Name;
        _selectedStore.ForeColor = UiTheme.TextPrimary;
        // 선택된 거래처는 배경색으로 표시.
        _selectedStore.BackColor = SelectedStoreBack;
        ShowMatches(new List<Partner>(), null);
        BuildItemCands();
        // 거래처가 정해지면 자동 판매가를 다시 반영
        RefreshAutomaticStorePrices();
        // 품목마다의 거래처별 단가 추천도 여기서 갱신
        RefreshAllRecommendations();
        // 선택한 거래처의 코너 목록으로 전환
        var choices = (_db.GetPartner(store.Id) ?? store).CornerNames;
        _corner?.SetCorners(choices);
        // The last corner used for this store is preselected, or none if it was never used.
        _cornerSelector.SetCorners(choices, _lastCorner.TryGetValue(store.Id, out var lastCorner) ? lastCorner : "");   // 마지막으로 쓴 코너를 기본 선택
        ApplyCornerHints();               // 거래처 기본값 + 품목 이력으로 코너 미리 채우기
    }

    private void ClearStoreSelection()
    {
        _newStoreName = "";
        _selectedStoreId = 0;
        _selectedStore.Text = "";
        _selectedStore.ForeColor = UiTheme.TextMuted;
        _selectedStore.BackColor = UiTheme.PanelBg;   // 선택 해제 = 기본 배경 복귀
        BuildItemCands();
        RefreshAllRecommendations();
        // 거래처 선택이 해제되면 코너 목록을 비운다
        _corner?.SetCorners(Array.Empty<string>());
        _cornerSelector.SetCorners(Array.Empty<string>(), "");
    }
    internal Color SelectedStoreBackForTest => _selectedStore.BackColor;

    private void AddNewStore()
    {
        // 입력칸에 적은 상호가 있으면 새 등록 창에 미리 채운다.
        var draft = _newStoreName.Length > 0 ? new Partner(0, PartnerKind.Store, _newStoreName, "", "", "", "", "", true, "", "", "", "", "", "", "", "", "", "", "", "", "") : null;
        using var m = new PartnerEditForm(PartnerKind.Store, draft, _db);
        if (m.ShowDialog(this) != DialogResult.OK) return;
        var id = _db.SavePartner(m.Value);
        // The list is reloaded with active stores only. A store saved as inactive is not found and
        // is not selected.
        _stores = _db.GetPartners(PartnerKind.Store, "").Where(x => x.IsActive).ToList();
        var store = _stores.FirstOrDefault(x => x.Id == id);
        if (store != null) SelectStore(store);
    }

    // ===================== 주문서 붙여넣기 (클립보드) =====================
    /// <summary>클립보드의 주문서를 입력으로 넘긴다. 클립보드에 글이 없으면 입력칸의 글을 쓴다.</summary>
    private void PasteOrder()
    {
        if (_scanBusy) return;   // 기존 주문이 다시 써지지 않도록
        // Clipboard text takes priority over the text box.
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : _orderText.Text;
        if (string.IsNullOrWhiteSpace(text)) { MessageBox.Show(this, "클립보드에 텍스트가 없습니다.", "붙여넣기"); return; }
        PasteIncomingOrder(text);
    }
}
