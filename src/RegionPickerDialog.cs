/*
 * Shows a two-step picker where choosing a province-level area (시·도) fills the city/county (시·군)
 * list, and the selected city's nearby-area text appears under it. The constructor reads the saved
 * region from the database. If that region was guessed from the business address, it shows an
 * extra hint. It then preselects the matching province and place. Confirm turns the chosen place
 * into a region, stores it in the same database and closes the dialog with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>날씨 보기 지역 선택 — 시·도/시·군 두 단계.</summary>
sealed class RegionPickerDialog : FitDialogForm
{
    readonly AppDb _db;
    readonly ComboBox _sido;
    readonly ComboBox _place;
    readonly Label _near;

    /// <summary>
    /// Set only by Confirm, and only when a place is selected, so it stays null after Cancel.
    /// </summary>
    public WeatherRegion? Selected { get; private set; }

    public RegionPickerDialog(AppDb db)
    {
        _db = db;
        Text = "날씨 지역 선택";
        Font = new Font("맑은 고딕", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        ClientSize = new Size(460, 250);

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(20, 16, 20, 12),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(table);

        // 저장된 지역 읽기 — 짐작한 값인지도 함께 받음.
        var current = WeatherService.GetRegion(db, out var needsMigrate);

        // 안내
        var hint = new Label
        {
            Text = "날씨를 볼 지역을 선택하세요. 가게가 있는 시·군을 선택하면 됩니다.",
            AutoSize = true,
            ForeColor = UiTheme.TextStrong,
            Margin = new Padding(0, 0, 0, 12),
        };
        table.Controls.Add(hint, 0, 0);
        table.SetColumnSpan(hint, 2);

        // 시·도
        table.Controls.Add(new Label
        {
            Text = "시·도",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            ForeColor = UiTheme.TextSecondary,
        }, 0, 1);
        var sido = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 260,
            MaxDropDownItems = 17,
            Margin = new Padding(0, 4, 0, 4),
        };
        _sido = sido;
        table.Controls.Add(_sido, 1, 1);

        // 시·군
        table.Controls.Add(new Label
        {
            Text = "시·군",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            ForeColor = UiTheme.TextSecondary,
        }, 0, 2);
        var place = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 260,
            MaxDropDownItems = 20,
            Margin = new Padding(0, 4, 0, 4),
        };
        _place = place;
        table.Controls.Add(_place, 1, 2);

        _near = new Label
        {
            AutoSize = true,
            ForeColor = UiTheme.TextMuted,
            Font = new Font("맑은 고딕", 9f),
            Margin = new Padding(0, 6, 0, 0),
        };
        table.Controls.Add(_near, 1, 3);

        // The guessed-region hint appears only when the stored region was inferred and one was
        // actually found. It takes row 4, below the nearby-area text.
        if (needsMigrate && current is not null)
        {
            var migrateHint = new Label
            {
                Text = "사업장 주소로 짐작한 지역: " + current.Name,
                AutoSize = true,
                ForeColor = UiTheme.AccentDark,
                Font = new Font("맑은 고딕", 9f),
                Margin = new Padding(0, 4, 0, 0),
            };
            table.Controls.Add(migrateHint, 1, 4);
        }

        // 버튼
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(12, 8, 12, 8),
            BackColor = UiTheme.PanelBg,
        };
        var cancel = new StandardActionButton { Text = "취소", Size = new Size(96, 34), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        cancel.FlatAppearance.BorderColor = UiTheme.Border;
        var ok = UiHelpers.PrimaryButton("확인");
        ok.AutoSize = false;
        ok.Size = new Size(96, 34);
        ok.Click += (_, _) => Confirm();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        // Items are filled and the initial selection is made before the SelectedIndexChanged
        // handlers are attached. Otherwise, selecting currentSido would run FillPlaces(null) and
        // replace the saved place with the province's first place.
        foreach (var s in WeatherRegions.All)
            _sido.Items.Add(s);

        // The saved region is matched back to a place by name and then to its province by short
        // name. If either lookup fails, both lists start empty.
        var currentPlace = current is null ? null : WeatherRegions.FindPlace(current.Name);
        var currentSido = currentPlace is null ? null : WeatherRegions.FindSido(currentPlace.SidoShort);

        if (currentSido is not null)
        {
            _sido.SelectedItem = currentSido;
            FillPlaces(currentPlace);
        }

        // Once the handlers are wired, any later province change reselects that province's first
        // place.
        _sido.SelectedIndexChanged += (_, _) => FillPlaces(null);
        _place.SelectedIndexChanged += (_, _) => ShowNear();

        DialogFit.Apply(this);
    }

    /// <summary>
    /// Rebuilds the place list for the selected province and selects the given place. If that place
    /// is null or belongs to another province, it selects the first place instead.
    /// </summary>
    void FillPlaces(WeatherPlace? select)
    {
        // BeginUpdate/EndUpdate stop the combo box from redrawing for each added item.
        _place.BeginUpdate();
        _place.Items.Clear();
        if (_sido.SelectedItem is WeatherSido s)
        {
            foreach (var p in s.Places)
                _place.Items.Add(p);
            _place.SelectedItem = select is not null && s.Places.Contains(select) ? select : s.Places[0];
        }
        _place.EndUpdate();
        // Called directly because during construction the place handler is not attached yet, so
        // the nearby text would otherwise stay blank.
        ShowNear();
    }

    void ShowNear()
    {
        _near.Text = (_place.SelectedItem as WeatherPlace)?.NearText ?? "";
    }

    /// <summary>
    /// Grid key of the region built from the selected place, or an empty string when nothing is
    /// selected.
    /// </summary>
    internal string GridForDiagnostics => (_place.SelectedItem as WeatherPlace)?.ToRegion().Key ?? "";
    internal string NearTextForTest => _near.Text;

    internal void SelectForTest(string sidoShort, string placeName)
    {
        // Setting the province fires the handler, which refills places and selects the first one.
        // A matching place name then overrides that choice; with no match, the first place stays
        // selected.
        _sido.SelectedItem = WeatherRegions.FindSido(sidoShort);
        var node = _sido.SelectedItem as WeatherSido;
        var pl = node?.Places.FirstOrDefault(x => x.Name == placeName);
        if (pl is not null)
            _place.SelectedItem = pl;
    }
    internal IReadOnlyList<string> PlaceNamesForTest => _place.Items.Cast<WeatherPlace>().Select(p => p.Name).ToList();
    internal string SelectedSidoForTest => (_sido.SelectedItem as WeatherSido)?.Short ?? "";

    /// <summary>
    /// Without a selected place, focus moves to the province box and the dialog stays open.
    /// Otherwise the region is saved before DialogResult is set, so the result is stored by the
    /// time the dialog closes.
    /// </summary>
    internal void Confirm()
    {
        if (_place.SelectedItem is not WeatherPlace place)
        {
            _sido.Focus();
            return;
        }
        Selected = place.ToRegion();
        WeatherService.SaveRegion(_db, Selected);
        DialogResult = DialogResult.OK;
    }
}
