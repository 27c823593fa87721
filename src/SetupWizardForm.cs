/*
 * Runs a five-step, operator-only dialog that prepares a customer PC through a USB drive or a
 * chosen folder. Loading a probe report in step two fills _report and _found and opens the working
 * ledger _ws, restoring any earlier session. Step three imports chosen legacy files into _ws and
 * compares balances and tax invoices. Step five turns step four's controls into a SetupPlan,
 * writes it into the ledger, builds a signed kit, then reads the apply result, saves a handover
 * PDF and records it on the server. Actions show a status message instead of running until the
 * state they need exists, and _busy blocks closing, import, reset and wipe during long tasks.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace JalvaTec
{
    /// <summary>
    /// 새 업장 세팅 도우미 — 운영자 PC의 USB(또는 폴더)로 고객 PC를 점검하고, 기존 자료를 옮기고,
    /// 확인된 설정만 넣은 꾸러미를 만들어 고객 PC에서 적용합니다. 운영자 PC에서만 쓰입니다.
    /// </summary>
    internal sealed class SetupWizardForm : Form
    {
        /// <summary>
        /// Shown in the step list and redrawn by DrawStep with a mark in front; its five entries
        /// line up by index with the five panels in _pages.
        /// </summary>
        private static readonly string[] StepTitles = ["① USB 준비", "② 점검 보고서", "③ 자료 가져오기·검증", "④ 맞춤 설정", "⑤ 꾸러미·인계서"];

        /// <summary>
        /// Lookup table that ChosenSources uses to turn a spreadsheet-kind label picked in the grid
        /// back into a LegacyEntity, by comparing each entry's LegacyEntityInfo.Label with the cell
        /// text.
        /// </summary>
        private static readonly LegacyEntity[] EntityOrder =
        [
            LegacyEntity.Store, LegacyEntity.Supplier, LegacyEntity.Product, LegacyEntity.Sale,
            LegacyEntity.Purchase, LegacyEntity.Collection, LegacyEntity.Payment, LegacyEntity.TaxInvoice,
        ];

        /// <summary>
        /// Local check only, through OperatorClient.Hint; Open and the constructor both call it, so
        /// the form cannot be built on a PC that fails it.
        /// </summary>
        internal static bool CanOpen(AppDb db)
        {
            return OperatorClient.Hint(db);
        }

        /// <summary>
        /// Opens the wizard modally after two gates: the local CanOpen check, then a server
        /// identity check. A null answer from the server stops here, while an OperatorException
        /// lets the wizard open anyway, so a PC that passes the local check can work when the
        /// server cannot be reached.
        /// </summary>
        internal static void Open(IWin32Window owner, AppDb db)
        {
            if (!CanOpen(db))
            {
                MessageBox.Show(owner, "운영자 PC에서만 쓸 수 있습니다.", "세팅 도우미");
                return;
            }
            try
            {
                // The async call runs on a thread-pool thread and the UI thread waits for its
                // result, so the dialog appears only after the server replies or fails.
                var info = Task.Run(() => OperatorClient.WhoAmIAsync(db)).GetAwaiter().GetResult();
                if (info == null)
                {
                    MessageBox.Show(owner, "이 PC는 운영자 PC가 아닙니다(관리 웹에서 지정해야 합니다).", "세팅 도우미");
                    return;
                }
            }
            catch (OperatorException)
            {
                // 서버 확인이 안 돼도 로컬 설정이 맞으면 도구는 씁니다(웹 받기 전을 막지 않음).
            }
            // The form is disposed once ShowDialog returns, whether the operator finished the
            // steps or closed early.
            using var form = new SetupWizardForm(db);
            form.ShowDialog(owner);
        }
        /// <summary>
        /// Shared app database; passed to the kit builder, the handover PDF and the server record,
        /// and used by the operator checks.
        /// </summary>
        private readonly AppDb _db;
        /// <summary>
        /// Owner-drawn so DrawStep can put a state mark in front of each title; ItemHeight sets the
        /// row height of every item, because the draw mode is fixed-size.
        /// </summary>
        private readonly ListBox _steps = new()
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            Font = new Font("맑은 고딕", 11F),
            ItemHeight = 34,
            DrawMode = DrawMode.OwnerDrawFixed,
            BorderStyle = BorderStyle.None,
        };
        private readonly Panel _host = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8) };
        /// <summary>
        /// Single status line at the bottom of the form; SetStatus overwrites it, so only the
        /// latest message stays visible.
        /// </summary>
        private readonly Label _status = new()
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(12, 6, 12, 0),
            ForeColor = UiTheme.TextSecondary,
        };

        // ── 화면 ──
        private readonly Panel[] _pages = new Panel[5];
        /// <summary>
        /// Items are display strings: removable drives as "E: LABEL (1.5GB …)", folder picks as
        /// FolderPrefix plus a path, or a placeholder line. SelectedUsbRoot turns the selected
        /// string back into a path.
        /// </summary>
        private readonly ComboBox _usb = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly TextBox _usbLog = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.White,
        };
        /// <summary>
        /// Holds probe folder paths found under the current USB root; RefreshProbeList rebuilds it
        /// whenever step two is shown.
        /// </summary>
        private readonly ComboBox _probe = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        private readonly DataGridView _findings = UiHelpers.Grid();
        private readonly Label _probeHead = new() { AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 6, 0, 6) };
        private readonly DataGridView _sources = UiHelpers.Grid();
        private readonly DataGridView _balances = UiHelpers.Grid();
        private readonly TextBox _importLog = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.White,
        };
        private readonly CheckBox _onlyDiff = new() { Text = "다른 곳만 보기", AutoSize = true, Checked = true };
        /// <summary>
        /// Filled in BuildSettingsPage with one text box per key in SetupPlan.CompanyFields;
        /// ordinal comparison means keys must match case exactly, as SetForTest relies on.
        /// </summary>
        private readonly Dictionary<string, TextBox> _company = new(StringComparer.Ordinal);
        private readonly CheckBox _applyCompany = new() { Text = "사업자 정보 넣기", AutoSize = true, Checked = true };
        private readonly CheckBox _vatExempt = new() { Text = "면세사업자(매출에 부가세를 쓰지 않음)", AutoSize = true };
        private readonly CheckBox _applyPrinters = new() { Text = "프린터·양식 지정", AutoSize = true, Checked = true };
        private readonly ComboBox _stPrinter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly ComboBox _stPaper = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly ComboBox _a4Printer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly ComboBox _labelPrinter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly CheckBox _labelPc = new() { Text = "이 PC는 라벨출력기 전용(작업장 PC)", AutoSize = true };
        private readonly CheckBox _subPc = new() { Text = "이 PC는 서브 PC(메인 PC 장부를 씀 — 장부는 바꾸지 않음)", AutoSize = true };
        private readonly CheckBox _applyBackup = new() { Text = "바깥 백업 위치", AutoSize = true, Checked = true };
        /// <summary>
        /// An editable drop-down, so the operator can type a backup path that is not among the
        /// probe's suggestions; BuildPlan reads its Text, not its selected item.
        /// </summary>
        private readonly ComboBox _backupDir = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 360 };
        /// <summary>
        /// Neither this check box nor _license is added to any page, so in this class only
        /// SetForTest changes them before BuildPlan reads them.
        /// </summary>
        private readonly CheckBox _applyLicense = new() { Text = "라이선스 인증키", AutoSize = true, Visible = false };
        private readonly TextBox _license = new() { Width = 360, Visible = false };
        private readonly Label _printerHint = new() { AutoSize = true, ForeColor = UiTheme.TextMuted, MaximumSize = new Size(760, 0) };
        private readonly TextBox _kitLog = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.White,
        };

        /// <summary>
        /// Probe report loaded in step two; null until LoadProbe succeeds, and every later step
        /// checks it or _ws before doing work.
        /// </summary>
        private SetupProbeReport? _report;

        /// <summary>
        /// Findings from SetupProbe.Analyze for the current report; passed on to the handover and
        /// the PDF so warnings end up in the remaining-work list.
        /// </summary>
        private List<SetupFinding> _found = [];
        /// <summary>
        /// Working ledger and folder for the loaded report; set by LoadProbe and ResetWorkspace,
        /// and cleared to null by WipeWorkspace.
        /// </summary>
        private SetupWorkspace? _ws;
        /// <summary>
        /// Rows of the sources grid come from this list; each row's Tag holds the same object, so
        /// edits in ChosenSources change these entries in place.
        /// </summary>
        private readonly List<SetupSource> _sourceList = [];

        /// <summary>
        /// Empty string means no kit yet; DrawStep, ReadResult and SaveHandoverPdf test its length
        /// rather than null.
        /// </summary>
        private string _kitPath = "";
        private SetupKitManifest? _kitManifest;
        private SetupKitHandover? _handover;
        /// <summary>
        /// Set for the length of USB preparation, import and kit building; FormClosing cancels
        /// while it is true, and import, reset and wipe refuse to start.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Apply result read back from the kit folder; RecordAsync only sends its time when Ok is
        /// true.
        /// </summary>
        private SetupApplyResult? _applied;

        /// <summary>운영자 서버 서명 자리 교체(실증용).</summary>
        internal Func<SetupKitManifest, string, Task<SetupKitSignature>>? SignerForTest;

        /// <summary>꾸러미 만들기 전 "안 풀린 것이 있습니다" 확인창 응답 — 실제 창은 모달이라 화면 점검에서 호출이 멈춥니다(회귀 플랜 10.12).</summary>
        internal Func<string, bool>? ConfirmUnresolvedForTest;

        /// <summary>
        /// Throws instead of showing a message when the local check fails, so callers that skip
        /// Open still cannot get a usable form. Builds the step list on the left, the five pages in
        /// a shared host panel, and the status line at the bottom.
        /// </summary>
        internal SetupWizardForm(AppDb db)
        {
            if (!CanOpen(db))
            {
                throw new InvalidOperationException("운영자 PC에서만 쓸 수 있습니다.");
            }
            _db = db;
            Text = "🧰 세팅 도우미 (운영자 전용)";
            Font = UiHelpers.BaseFont;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(1180, 800);
            MinimumSize = new Size(960, 640);
            BackColor = Color.White;

            foreach (var title in StepTitles)
            {
                _steps.Items.Add(title);
            }
            _steps.DrawItem += DrawStep;
            // Selecting a row is the only way to switch pages; GoToStepForTest changes the page by
            // setting the same index.
            _steps.SelectedIndexChanged += (_, _) => ShowStep(_steps.SelectedIndex);
            var left = new Panel
            {
                Dock = DockStyle.Left,
                Width = 220,
                Padding = new Padding(8, 12, 8, 8),
                BackColor = UiTheme.PanelBg,
            };
            left.Controls.Add(_steps);
            left.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 46,
                Text = "새 업장 세팅\n순서대로 진행하세요",
                ForeColor = UiTheme.TextSecondary,
            });
            _steps.BackColor = UiTheme.PanelBg;

            // Order must match StepTitles, because ShowStep shows the page at the same index as
            // the selected step.
            _pages[0] = BuildUsbPage();
            _pages[1] = BuildProbePage();
            _pages[2] = BuildImportPage();
            _pages[3] = BuildSettingsPage();
            _pages[4] = BuildKitPage();
            foreach (var page in _pages)
            {
                page.Dock = DockStyle.Fill;
                page.Visible = false;
                // WinForms docks controls from the back of the z-order, so sending the top rows
                // and then the heading to the back makes the heading dock first at the very top,
                // each page's rows stack below it with the last one added nearest the heading, and
                // the fill panel takes what is left.
                foreach (var topRow in page.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Top && c.Name != "pageHead").ToList())
                {
                    topRow.SendToBack();
                }
                page.Controls["pageHead"]?.SendToBack();
                _host.Controls.Add(page);
            }

            // The same z-order rule applies here: _status is added last so it docks at the bottom
            // first, the left step list docks next, and the host fills the rest.
            Controls.Add(_host);
            Controls.Add(left);
            Controls.Add(_status);
            // Setting the index raises SelectedIndexChanged, which makes the first page visible;
            // until then every page is hidden.
            _steps.SelectedIndex = 0;
            RefreshUsbList();
            // Cancelling here keeps the modal dialog open while a background task still writes to
            // the USB or ledger.
            FormClosing += (_, e) =>
            {
                if (_busy)
                {
                    e.Cancel = true;
                    SetStatus("작업 중입니다. 끝난 뒤 닫아 주세요.");
                }
            };
        }

        /// <summary>
        /// Paints each step row with the selection tint or panel colour, then the title with a
        /// two-character mark; rows without a mark get three spaces so titles line up.
        /// </summary>
        private void DrawStep(object? sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }
            using var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? UiTheme.AccentTint : UiTheme.PanelBg);
            e.Graphics.FillRectangle(bg, e.Bounds);
            // Step two is marked once a report is loaded, step five once a kit path exists, and
            // step three uses ImportStepMark so it can show a warning instead of a tick.
            var mark = e.Index switch
            {
                1 when _report != null => "✔ ",
                2 => ImportStepMark(_ws),
                4 when _kitPath.Length > 0 => "✔ ",
                _ => "   ",
            };
            TextRenderer.DrawText(
                e.Graphics,
                mark + StepTitles[e.Index],
                _steps.Font,
                new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height),
                UiTheme.TextPrimary,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        /// <summary>③번 표식 — 잔액이 안 맞거나 세금계산서가 빠지거나 오류가 남으면 ✔가 아니라 ⚠입니다(실제 테스트에서 결과와 표식이 어긋났음).</summary>
        internal static string ImportStepMark(SetupWorkspace? ws)
        {
            // No workspace or no imports gives blank padding, not a warning, so step three stays
            // unmarked before any work.
            if (ws == null || ws.Imports.Count == 0)
            {
                return "   ";
            }
            // Every import must have no error, at least one balance row, all balances matching and
            // all tax totals matching. For two imports where one has a single mismatched partner,
            // the result is the warning mark; an import with no error but no balance rows also
            // gives a warning.
            bool allOk = ws.Imports.All(o => o.Error.Length == 0 && o.Balances.Count > 0
                && o.Balances.All(b => b.Match) && o.Tax.All(t => t.Match));
            return allOk ? "✔ " : "⚠ ";
        }

        /// <summary>
        /// Shows only the page at index i; a -1 index hides every page.
        /// </summary>
        private void ShowStep(int i)
        {
            for (var n = 0; n < _pages.Length; n++)
            {
                _pages[n].Visible = n == i;
            }
            // The probe list is refilled every time step two is shown, so a USB chosen or prepared
            // in step one appears without pressing a button.
            if (i == 1)
            {
                RefreshProbeList();
            }
            // Redraw so marks changed by work on other pages are shown.
            _steps.Invalidate();
        }

        internal void GoToStepForTest(int i) => _steps.SelectedIndex = i;

        private void SetStatus(string text)
        {
            _status.Text = text;
        }

        /// <summary>
        /// Builds a page with a top-docked heading panel named "pageHead"; the constructor finds it
        /// by that name to keep it at the top.
        /// </summary>
        private static Panel Page(string title, string help)
        {
            var p = new Panel();
            var head = new FlowLayoutPanel
            {
                Name = "pageHead",
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
            };
            head.Controls.Add(new Label
            {
                AutoSize = true,
                Text = title,
                Font = new Font("맑은 고딕", 14F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 4),
            });
            head.Controls.Add(new Label
            {
                AutoSize = true,
                Text = help,
                ForeColor = UiTheme.TextSecondary,
                MaximumSize = new Size(880, 0),
                Margin = new Padding(0, 0, 0, 10),
            });
            p.Controls.Add(head);
            return p;
        }

        /// <summary>
        /// Wraps controls in a top-docked, wrapping row and replaces each control's margin with the
        /// same spacing, overriding any margin set earlier.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0, 2, 0, 2),
            };
            foreach (var c in controls)
            {
                c.Margin = new Padding(0, 3, 8, 3);
                row.Controls.Add(c);
            }
            return row;
        }

        /// <summary>
        /// A positive width gives a fixed-width, left-aligned label 26 pixels tall for grid
        /// columns; zero gives an auto-sized label pushed down 5 pixels by padding.
        /// </summary>
        private static Label Lbl(string text, int width = 0)
        {
            return width > 0
                ? new Label { Text = text, Width = width, TextAlign = ContentAlignment.MiddleLeft, Height = 26 }
                : new Label { Text = text, AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
        }

        // ═══════════════ ① USB 준비 ═══════════════

        private Panel BuildUsbPage()
        {
            // The log panel is added before the button row and brought to the front so it fills
            // the space under the row once the constructor reorders the docking.
            var p = Page("① USB 준비", "USB에 점검기·적용 도구와 최신 설치파일을 넣습니다. 고객 PC에서 [1_점검하기]를 두 번 누르면 PC를 읽기만 하고, 기존 장부 자료를 USB로 복사합니다(원본은 그대로).");
            var refresh = UiHelpers.SoftButton("새로 찾기");
            refresh.Click += (_, _) => RefreshUsbList();
            var prepare = UiHelpers.PrimaryButton("💾 설치·점검 USB 생성");
            prepare.Click += async (_, _) => await PrepareUsbAsync();
            var asFolder = UiHelpers.SoftButton("📁 폴더를 USB처럼…");
            asFolder.Click += (_, _) => PickFolderAsUsb();
            var clear = UiHelpers.SoftButton("🧽 USB 고객 자료 지우기");
            clear.Click += (_, _) => ClearUsb();
            var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            logPanel.Controls.Add(_usbLog);
            p.Controls.Add(logPanel);
            p.Controls.Add(Row(Lbl("USB:"), _usb, refresh, asFolder, prepare, clear));
            logPanel.BringToFront();
            return p;
        }

        private void PickFolderAsUsb()
        {
            using var dialog = new FolderBrowserDialog { Description = "USB 대신 쓸 폴더 — 이 안에 '바로장부세팅' 폴더를 만들어 씁니다" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // The prefix marks the item as a folder so RefreshUsbList keeps it and SelectedUsbRoot
            // strips it; adding it only when missing avoids duplicate entries for the same folder.
            var item = FolderPrefix + dialog.SelectedPath;
            if (!_usb.Items.Contains(item))
            {
                _usb.Items.Add(item);
            }
            _usb.SelectedItem = item;
            SetStatus("폴더를 USB처럼 씁니다: " + SetupProbe.UsbRoot(dialog.SelectedPath));
        }

        /// <summary>
        /// Must stay identical in PickFolderAsUsb, RefreshUsbList and SelectedUsbRoot, since they
        /// match it with ordinal StartsWith and slice off its length.
        /// </summary>
        private const string FolderPrefix = "폴더: ";

        /// <summary>
        /// When set, SelectedUsbRoot returns it without looking at the combo box at all.
        /// </summary>
        internal string? UsbRootForTest;

        /// <summary>
        /// Rebuilds the drive list from ready removable drives while keeping a chosen folder item.
        /// Free space is bytes divided by 1,073,741,824 with one optional decimal, so 1,610,612,736
        /// bytes shows as 1.5GB and 16,106,127,360 bytes as 15GB.
        /// </summary>
        private void RefreshUsbList()
        {
            var keep = _usb.SelectedItem as string;
            _usb.Items.Clear();
            // Only folder items are carried over; a previous drive entry is dropped and rebuilt,
            // because its free-space text may have changed.
            if (keep != null && keep.StartsWith(FolderPrefix, StringComparison.Ordinal))
            {
                _usb.Items.Add(keep);
            }
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Removable))
            {
                _usb.Items.Add($"{drive.Name.TrimEnd('\\')} {drive.VolumeLabel} ({drive.AvailableFreeSpace / 1_073_741_824.0:0.#}GB 남음)");
            }
            // The placeholder keeps the combo selectable; SelectedUsbRoot returns null for it
            // because its second character is not a colon.
            if (_usb.Items.Count == 0)
            {
                _usb.Items.Add("(인식된 USB 없음)");
            }
            // Reselects the kept item when it is still present, otherwise the first entry; a drive
            // whose free-space text changed counts as a different item.
            _usb.SelectedIndex = keep != null && _usb.Items.Contains(keep) ? _usb.Items.IndexOf(keep) : 0;
        }

        /// <summary>
        /// Maps the selection to a USB root through SetupProbe.UsbRoot. For "E: LABEL (1.5GB …)"
        /// only the first two characters are read, giving "E:\"; a folder item has its prefix
        /// removed and the rest passed on.
        /// </summary>
        private string? SelectedUsbRoot()
        {
            if (UsbRootForTest != null)
            {
                return UsbRootForTest;
            }
            var item = _usb.SelectedItem as string ?? "";
            if (item.StartsWith(FolderPrefix, StringComparison.Ordinal))
            {
                return SetupProbe.UsbRoot(item[FolderPrefix.Length..]);
            }
            // 드라이브 문자만 뽑기 — 볼륨 이름 속의 ':'(예 "편한:꾸러미")에 속지 않도록(회귀 플랜 10.12)
            return item.Length >= 2 && item[1] == ':' ? SetupProbe.UsbRoot(item[..2] + "\\") : null;
        }

        /// <summary>
        /// Finds or downloads the installer on a worker thread, then has SetupProbe.PrepareUsb
        /// write the tools and returns its lines to the log. A missing installer is not an error; a
        /// warning line is added and the rest of the USB is still prepared.
        /// </summary>
        private async Task PrepareUsbAsync()
        {
            var root = SelectedUsbRoot();
            if (root == null)
            {
                SetStatus("USB를 꽂고 [새로 찾기]를 눌러 주세요.");
                return;
            }
            // Set before the first await, so the form cannot close while files are written; the
            // finally block clears it on every path.
            _busy = true;
            try
            {
                SetStatus("설치파일을 준비하는 중…");
                var installer = await Task.Run(FindOrDownloadInstallerAsync);
                var lines = SetupProbe.PrepareUsb(root, installer);
                if (installer == null)
                {
                    lines.Add("⚠ 설치파일을 받지 못했습니다(인터넷 확인). 바로장부가 이미 깔린 PC면 점검은 됩니다.");
                }
                // The root is put first in the log lines, followed by the next step for the
                // operator.
                _usbLog.Text = string.Join(Environment.NewLine, lines.Prepend("USB: " + root))
                    + Environment.NewLine + Environment.NewLine + "다음: 고객 PC에서 USB의 [1_점검하기]를 두 번 누르세요. 끝나면 USB를 다시 꽂고 [② 점검 보고서]로.";
                SetStatus("USB 준비를 마쳤습니다.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                SetStatus("USB에 쓰지 못했습니다: " + e.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>USB용 설치파일 — 운영자 PC의 업로드 폴더→받아 둔 것→없으면 서버에서 받아 확인합니다.</summary>
        private static async Task<string?> FindOrDownloadInstallerAsync()
        {
            // Checks, in this order, a local upload folder four levels above the app's base
            // directory, a verified download already in the temp folder, and then a fresh
            // download.
            var baseDir = AppContext.BaseDirectory;
            var uploadDir = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "dist", "업데이트서버_업로드용"));
            if (Directory.Exists(uploadDir))
            {
                // Takes the first file whose name matches the pattern; with several matches the
                // order depends on the file system enumeration.
                var local = Directory.EnumerateFiles(uploadDir, "*Setup_1.37.0.exe").FirstOrDefault();
                if (local != null)
                {
                    return local;
                }
            }
            try
            {
                // A null release description means no update info could be fetched, and null is
                // returned, which PrepareUsbAsync reports as a warning.
                var info = await UpdateService.FetchLatestAsync(UpdateService.CandidateUrls(null, "https://updates.example/latest.json")).ConfigureAwait(false);
                if (info == null)
                {
                    return null;
                }
                var dest = Path.Combine(Path.GetTempPath(), "barojangbu-setup-" + info.Version + ".exe");
                // VerifyFile reports a problem as text, so an empty string means size and hash
                // match and the cached file is reused without downloading.
                if (File.Exists(dest) && UpdateService.VerifyFile(dest, info.Sha256, info.Size).Length == 0)
                {
                    return dest;
                }
                // A long timeout covers the whole transfer, while stallSeconds limits how long it
                // may make no progress; progress and status callbacks are discarded.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                var result = await UpdateService.DownloadVerifiedAsync(
                    http, info, dest, (_, _) => { }, _ => { }, stallSeconds: 60, CancellationToken.None).ConfigureAwait(false);
                return result.Ok ? dest : null;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes customer data from the USB after a warning confirmation;
        /// SetupProbe.ClearCustomerData returns how many entries it removed, which goes to the log
        /// and the status line.
        /// </summary>
        private void ClearUsb()
        {
            var root = SelectedUsbRoot();
            // A root that does not exist on disk is treated as not a wizard USB, so nothing is
            // deleted.
            if (root == null || !Directory.Exists(root))
            {
                SetStatus("세팅 도우미 USB가 아닙니다.");
                return;
            }
            if (MessageBox.Show(this, "USB의 점검 자료·꾸러미(고객 장부 사본 포함)를 지울까요?\n도구와 설치파일은 남깁니다.", "USB 고객 자료 지우기",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            var removed = SetupProbe.ClearCustomerData(root);
            _usbLog.AppendText(Environment.NewLine + $"USB 고객 자료 {removed}개를 지웠습니다.");
            SetStatus($"USB 고객 자료 {removed}개를 지웠습니다.");
        }

        // ═══════════════ ② 점검 보고서 ═══════════════

        private Panel BuildProbePage()
        {
            // Findings grid with mark, area and text columns, a summary label, and a row to choose
            // or browse for a probe folder.
            var p = Page("② 점검 보고서", "고객 PC에서 [1_점검하기]로 남긴 자료를 엽니다. ⚠·✖ 줄은 세팅 전에 손볼 것입니다(인계서의 '남은 일'에도 들어갑니다).");
            var open = UiHelpers.PrimaryButton("📂 점검 자료 열기");
            open.Click += (_, _) => LoadProbe(_probe.SelectedItem as string);
            var browseProbe = UiHelpers.SoftButton("다른 폴더…");
            browseProbe.Click += (_, _) =>
            {
                using var dialog = new FolderBrowserDialog { Description = "probe.json 이 있는 점검 폴더" };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadProbe(dialog.SelectedPath);
                }
            };
            _findings.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mark", HeaderText = "", Width = 34 });
            _findings.Columns.Add(new DataGridViewTextBoxColumn { Name = "Area", HeaderText = "분야", Width = 100 });
            _findings.Columns.Add(new DataGridViewTextBoxColumn { Name = "Text", HeaderText = "내용", Width = 760 });
            // Restores any saved column layout under this key, with a width for the Text column.
            GridLayoutKit.Apply(_findings, "SetupWizard.findings", null, null, new Dictionary<string, int> { ["Text"] = 760 }, null, null, null, null, null);

            var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            wrap.Controls.Add(_findings);
            p.Controls.Add(wrap);
            p.Controls.Add(Row(_probeHead));
            p.Controls.Add(Row(Lbl("점검 자료:"), _probe, open, browseProbe));
            wrap.BringToFront();
            return p;
        }

        /// <summary>
        /// Lists probe folders from the current USB root, selecting the first one; with no USB or
        /// no folders the list stays empty and LoadProbe reports that there is no data.
        /// </summary>
        private void RefreshProbeList()
        {
            _probe.Items.Clear();
            var root = SelectedUsbRoot();
            if (root != null)
            {
                foreach (var folder in SetupProbe.ProbeFolders(root))
                {
                    _probe.Items.Add(folder);
                }
            }
            if (_probe.Items.Count > 0)
            {
                _probe.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Loads the report, turns it into findings, then opens the workspace for that report. A
        /// load failure leaves the previous report and workspace in place and only shows the
        /// message.
        /// </summary>
        internal void LoadProbe(string? folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                SetStatus("점검 자료가 없습니다. 고객 PC에서 [1_점검하기]를 먼저 하세요.");
                return;
            }
            try
            {
                _report = SetupProbeReport.Load(folder);
            }
            catch (SetupKitException e)
            {
                SetStatus(e.Message);
                return;
            }
            // Problems are painted red and other non-Ok levels dark yellow; Ok rows keep the
            // default colour.
            _found = SetupProbe.Analyze(_report);
            _findings.Rows.Clear();
            foreach (var f in _found)
            {
                var row = _findings.Rows.Add(f.Mark, f.Area, f.Text);
                if (f.Severity != SetupFinding.Level.Ok)
                {
                    _findings.Rows[row].DefaultCellStyle.ForeColor = f.Severity == SetupFinding.Level.Problem ? Color.Firebrick : Color.DarkGoldenrod;
                }
            }
            // The header shows PC name, maker, model, probe time and the counts of problem and
            // warning findings.
            int problems = _found.Count(f => f.Severity == SetupFinding.Level.Problem);
            int warns = _found.Count(f => f.Severity == SetupFinding.Level.Warn);
            _probeHead.Text = $"{_report.PcName} ({_report.Manufacturer} {_report.Model}) · 점검 {_report.CreatedAt} · 문제 {problems} · 주의 {warns}";

            // RestoreSession must run right after the workspace opens: it clears kit state from
            // any earlier report and reloads this report's past imports and kit.
            _ws = SetupWorkspace.Open(_report);
            RestoreSession();
            _sourceList.Clear();
            // Suggested sources replace any files added by hand for an earlier report.
            _sourceList.AddRange(_ws.SuggestedSources());
            FillSources();
            // Needs _ws to be set already, because it ends by filling company fields from the
            // working ledger.
            FillSettingsFromProbe();
            SetStatus(_ws.SessionNote.Length > 0 ? _ws.SessionNote : "점검 자료를 열었습니다. 작업 장부: " + _ws.LedgerPath);
            _steps.Invalidate();
        }

        // ═══════════════ ③ 자료 가져오기·검증 ═══════════════

        private Panel BuildImportPage()
        {
            // Sources grid on top, then the import log and the balance table side by side, 42 and
            // 58 percent of the width.
            var p = Page("③ 기존 자료 가져오기·검증", "점검 때 복사해 온 자료를 노트북의 작업 장부(고객 장부 사본 또는 새 장부)에 가져오고, 거래처별 잔액·세금계산서를 예전 프로그램과 대조합니다. 고객의 진짜 장부는 건드리지 않습니다.");
            // The grid is made editable only so the check box and kind columns can change; the
            // kind and file columns are locked per column.
            _sources.ReadOnly = false;
            _sources.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "가져옴", Width = 60 });
            _sources.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "종류", Width = 130, ReadOnly = true });
            _sources.Columns.Add(new DataGridViewTextBoxColumn { Name = "File", HeaderText = "파일", Width = 420, ReadOnly = true });
            var entityCol = new DataGridViewComboBoxColumn
            {
                Name = "Entity",
                HeaderText = "엑셀 표",
                Width = 100,
                FlatStyle = FlatStyle.Flat,
            };
            // These labels must match what LegacyEntityInfo.Label returns, because FillSources
            // writes that label into the cell and ChosenSources maps it back through EntityOrder.
            entityCol.Items.AddRange(new object[] { "매출처", "매입처", "품목", "매출내역", "매입내역", "수금", "지급", "세금계산서" });
            _sources.Columns.Add(entityCol);
            _sources.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Ref", HeaderText = "품목 참고용", Width = 90 });
            GridLayoutKit.Apply(_sources, "SetupWizard.sources", null, null, new Dictionary<string, int> { ["File"] = 420 }, null, null, null, null, null);

            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Side", HeaderText = "구분", Width = 70 });
            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Partner", HeaderText = "거래처", Width = 220 });
            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Src", HeaderText = "예전 잔액", Width = 110, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "App", HeaderText = "바로장부 잔액", Width = 110, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Diff", HeaderText = "차이", Width = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "State", HeaderText = "상태", Width = 120 });
            _balances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codes", HeaderText = "원본 코드(사업자번호)", Width = 220 });
            GridLayoutKit.Apply(_balances, "SetupWizard.balances", null, null, null, null, null, null, null, null);
            // Toggling the filter rebuilds the table from the workspace imports; nothing is
            // re-imported.
            _onlyDiff.CheckedChanged += (_, _) => FillBalances();

            var add = UiHelpers.SoftButton("파일 추가…");
            add.Click += (_, _) => AddSourceFile();
            var run = UiHelpers.PrimaryButton("▶ 고른 자료 가져오기·대조");
            run.Click += async (_, _) => await RunImportAsync();
            var reset = UiHelpers.SoftButton("작업 장부 처음부터");
            reset.Click += (_, _) => ResetWorkspace();
            var csv = UiHelpers.SoftButton("대조표 저장(CSV)");
            csv.Click += (_, _) => SaveBalanceCsv();

            var top = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(0, 0, 0, 8) };
            top.Controls.Add(_sources);
            var split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 8, 0) };
            logPanel.Controls.Add(_importLog);
            logPanel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 26, Text = "가져오기 기록", Font = UiHelpers.HeaderFont });
            _importLog.BringToFront();
            var balPanel = new Panel { Dock = DockStyle.Fill };
            balPanel.Controls.Add(_balances);
            balPanel.Controls.Add(Row(new Label { AutoSize = true, Text = "거래처별 잔액 대조표", Font = UiHelpers.HeaderFont, Padding = new Padding(0, 5, 0, 0) }, _onlyDiff, csv));
            _balances.BringToFront();
            split.Controls.Add(logPanel, 0, 0);
            split.Controls.Add(balPanel, 1, 0);
            var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            wrap.Controls.Add(split);
            wrap.Controls.Add(top);
            split.BringToFront();
            p.Controls.Add(wrap);
            p.Controls.Add(Row(add, run, reset));
            wrap.BringToFront();
            return p;
        }

        /// <summary>
        /// Rebuilds the grid from _sourceList with every row checked. Only spreadsheet sources keep
        /// an editable kind cell; other types have it cleared and locked, since their contents are
        /// not chosen by table kind.
        /// </summary>
        private void FillSources()
        {
            _sources.Rows.Clear();
            foreach (var src in _sourceList)
            {
                var row = _sources.Rows.Add(
                    true,
                    src.Type switch { "mdb" => "판매틀", "iquest" => "얼마에요", "bjbmove" => "이전 파일", _ => "엑셀" },
                    src.Label.Length > 0 ? src.Label : src.Path,
                    LegacyEntityInfo.Label(src.ExcelEntity),
                    src.ProductsAsReference);
                if (src.Type != "excel")
                {
                    _sources.Rows[row].Cells["Entity"].ReadOnly = true;
                    _sources.Rows[row].Cells["Entity"].Value = null;
                }
                // ChosenSources reads the source back from this Tag; rows without it are skipped.
                _sources.Rows[row].Tag = src;
            }
        }

        /// <summary>
        /// Needs a workspace first. The type is guessed from the file name; a file whose type
        /// cannot be guessed is dropped without a message.
        /// </summary>
        private void AddSourceFile()
        {
            if (_ws == null)
            {
                SetStatus("먼저 ② 점검 자료를 여세요.");
                return;
            }
            using var dlg = new OpenFileDialog
            {
                Filter = "기존 장부 자료|*.mdb;*.MDB;*.bak;*.iquest;*.xlsx;*.xls;*.csv;*.bjbmove|모든 파일|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            var type = SetupSource.GuessType(dlg.FileName);
            if (type == null)
            {
                return;
            }
            // Database-style sources start with their products marked as reference only;
            // spreadsheets start unmarked and get a guessed table kind.
            _sourceList.Add(new SetupSource
            {
                Path = dlg.FileName,
                Type = type,
                Label = dlg.FileName,
                ExcelEntity = SetupSource.GuessExcelEntity(dlg.FileName),
                ProductsAsReference = type is "mdb" or "iquest",
            });
            FillSources();
        }

        /// <summary>
        /// Collects the checked rows and copies the grid's reference flag and table kind into their
        /// SetupSource objects, which are the same objects held in _sourceList.
        /// </summary>
        private List<SetupSource> ChosenSources()
        {
            // Commits a check box still being edited, so a box clicked just before pressing the
            // button counts.
            _sources.EndEdit();
            var list = new List<SetupSource>();
            foreach (DataGridViewRow row in _sources.Rows)
            {
                // Only a true value counts; an unchecked or empty cell gives false or null and the
                // row is skipped.
                if (row.Tag is not SetupSource src || row.Cells["Use"].Value is not true)
                {
                    continue;
                }
                src.ProductsAsReference = row.Cells["Ref"].Value is true;
                if (src.Type == "excel" && row.Cells["Entity"].Value is string label)
                {
                    // A label that matches no entry keeps the source's current kind, through the
                    // default argument of FirstOrDefault.
                    src.ExcelEntity = EntityOrder.FirstOrDefault(e => LegacyEntityInfo.Label(e) == label, src.ExcelEntity);
                }
                list.Add(src);
            }
            return list;
        }

        /// <summary>
        /// Imports each chosen source one after another on a worker thread, logging its summary and
        /// notes, then refreshes the balance table and company fields. It returns early when busy,
        /// when no workspace is open or when nothing is checked.
        /// </summary>
        internal async Task RunImportAsync()
        {
            if (_busy)
            {
                SetStatus("작업 중입니다. 끝난 뒤 해 주세요.");
                return;
            }
            if (_ws == null)
            {
                SetStatus("먼저 ② 점검 자료를 여세요.");
                return;
            }
            var sources = ChosenSources();
            if (sources.Count == 0)
            {
                SetStatus("가져올 자료를 고르세요.");
                return;
            }
            _busy = true;
            UseWaitCursor = true;
            try
            {
                foreach (var src in sources)
                {
                    SetStatus("가져오는 중: " + Path.GetFileName(src.Path));
                    // Captures the workspace in a local so the worker thread uses the one that was
                    // current when this source started.
                    var ws = _ws;
                    var outcome = await Task.Run(() => ws.Import(src));
                    _importLog.AppendText($"■ {Path.GetFileName(src.Path)}{Environment.NewLine}{outcome.Summary()}{Environment.NewLine}");
                    foreach (var note in outcome.Notes)
                    {
                        _importLog.AppendText("   " + note + Environment.NewLine);
                    }
                    _importLog.AppendText(Environment.NewLine);
                }
                // FillCompanyFromLedger fills only empty company boxes, so values typed in step
                // four survive a later import.
                FillBalances();
                FillCompanyFromLedger();
                SetStatus("가져오기·대조를 마쳤습니다. 다른 곳이 있으면 원인을 확인한 뒤 ④ 맞춤 설정으로.");
            }
            finally
            {
                _busy = false;
                UseWaitCursor = false;
                _steps.Invalidate();
            }
        }

        /// <summary>
        /// Lists balance rows from every import, keeping only mismatches when the filter is on,
        /// largest absolute difference first, up to 2000 rows. With differences of -50,000 and
        /// 30,000, the -50,000 row comes first.
        /// </summary>
        private void FillBalances()
        {
            _balances.Rows.Clear();
            if (_ws == null)
            {
                return;
            }
            var rows = _ws.Imports.SelectMany(o => o.Balances)
                .Where(b => !_onlyDiff.Checked || !b.Match)
                .OrderByDescending(b => Math.Abs(b.Diff))
                .Take(2000);
            foreach (var b in rows)
            {
                // The status column shows a merged-partner conflict ahead of match or mismatch, so
                // a conflict row reads as needing a check even when its amounts agree.
                var row = _balances.Rows.Add(
                    b.IsStore ? "매출처" : "매입처",
                    b.Name,
                    b.Source.ToString("N0"),
                    b.App.ToString("N0"),
                    b.Diff.ToString("N0"),
                    b.Conflict ? "확인 필요(합쳐짐)" : b.Match ? "일치" : "다름",
                    b.Codes);
                if (!b.Match)
                {
                    _balances.Rows[row].DefaultCellStyle.ForeColor = Color.Firebrick;
                }
            }
        }

        /// <summary>
        /// Writes every balance row and every tax-invoice total to a timestamped CSV in the
        /// workspace folder, ignoring the on-screen filter and row limit, then opens Explorer with
        /// the file selected.
        /// </summary>
        private void SaveBalanceCsv()
        {
            if (_ws == null || _ws.Imports.Count == 0)
            {
                return;
            }
            var path = Path.Combine(_ws.Dir, $"대조표_{DateTime.Now:yyyyMMdd_HHmm}.csv");
            var lines = new List<string> { "구분,거래처,예전 잔액,바로장부 잔액,차이,상태,원본 코드(사업자번호)" };
            foreach (var b in _ws.Imports.SelectMany(o => o.Balances))
            {
                // Partner names are quoted with inner quotes doubled, as CSV requires; a name with
                // a comma stays in one column.
                lines.Add($"{(b.IsStore ? "매출처" : "매입처")},\"{b.Name.Replace("\"", "\"\"")}\",{b.Source},{b.App},{b.Diff},{b.State},\"{b.Codes}\"");
            }
            foreach (var t in _ws.Imports.SelectMany(o => o.Tax))
            {
                // Tax rows reuse the partner column for the direction and compute the difference
                // as app total minus source total; 990,000 against 1,000,000 gives -10000.
                lines.Add($"세금계산서,{t.Direction},{t.SourceTotal},{t.AppTotal},{t.AppTotal - t.SourceTotal},{(t.Match ? "O" : "X")}");
            }
            // The UTF-8 encoding is created to emit a byte-order mark at the start of the file.
            File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(true));
            SetStatus("대조표를 저장했습니다: " + path);
            try
            {
                // Opening Explorer is a convenience; any failure to start it is swallowed after
                // the file is already saved.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reopens the workspace in fresh mode after confirmation, clearing the import log and
        /// balance table; the source list is kept so the same files can be imported again.
        /// </summary>
        private void ResetWorkspace()
        {
            if (_report == null || _busy)
            {
                return;
            }
            if (MessageBox.Show(this, "작업 장부를 처음(점검 때 장부 사본 또는 빈 장부)으로 되돌릴까요? 가져온 자료가 지워집니다.", "작업 장부 처음부터", MessageBoxButtons.OKCancel)
                != DialogResult.OK)
            {
                return;
            }
            _ws = SetupWorkspace.Open(_report, fresh: true);
            _importLog.Clear();
            FillBalances();
            SetStatus("작업 장부를 처음으로 되돌렸습니다.");
        }

        // ═══════════════ ④ 맞춤 설정 ═══════════════

        private Panel BuildSettingsPage()
        {
            // Settings are laid out in one scrolling top-down column; each group has a header
            // label and its own apply check box.
            var p = Page("④ 맞춤 설정", "체크한 것만 적용합니다. 장부 설정(사업자 정보·면세·명세서 양식)은 작업 장부에, PC 설정(프린터·백업 위치·라벨출력기·라이선스)은 꾸러미에 담겨 고객 PC에서 적용됩니다.");
            var scroll = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
            };
            scroll.Controls.Add(new Label { AutoSize = true, Text = "사업자 정보", Font = UiHelpers.HeaderFont, Margin = new Padding(0, 6, 0, 2) });
            scroll.Controls.Add(_applyCompany);
            // With four columns, each row holds two label and text-box pairs.
            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 4,
                Margin = new Padding(0, 0, 0, 6),
            };
            foreach (var (key, label) in SetupPlan.CompanyFields)
            {
                var box = new TextBox { Width = 250 };
                _company[key] = box;
                grid.Controls.Add(Lbl(label, 80));
                grid.Controls.Add(box);
            }
            scroll.Controls.Add(grid);
            scroll.Controls.Add(_vatExempt);

            scroll.Controls.Add(new Label { AutoSize = true, Text = "프린터·양식", Font = UiHelpers.HeaderFont, Margin = new Padding(0, 12, 0, 2) });
            scroll.Controls.Add(_applyPrinters);
            // CheckPrinterPaper reads these texts by prefix and content, so a new paper label must
            // start with A5 or A4 or contain 57 to map to a form other than the 80mm thermal one.
            _stPaper.Items.AddRange(new object[] { "A5 세로", "A4 세로", "A4 반지(2단)", "A5 가로", "감열 80mm", "감열 57mm" });
            scroll.Controls.Add(Row(Lbl("거래명세서", 110), _stPrinter, Lbl("양식", 0), _stPaper));
            scroll.Controls.Add(Row(Lbl("A4 문서·주문장", 110), _a4Printer));
            scroll.Controls.Add(Row(Lbl("라벨", 110), _labelPrinter));
            scroll.Controls.Add(_printerHint);
            // Either combo changing re-runs the paper check, so the hint follows both the printer
            // and the form.
            _stPrinter.SelectedIndexChanged += (_, _) => CheckPrinterPaper();
            _stPaper.SelectedIndexChanged += (_, _) => CheckPrinterPaper();

            scroll.Controls.Add(new Label { AutoSize = true, Text = "이 PC", Font = UiHelpers.HeaderFont, Margin = new Padding(0, 12, 0, 2) });
            scroll.Controls.Add(_labelPc);
            scroll.Controls.Add(_subPc);
            scroll.Controls.Add(Row(_applyBackup, _backupDir));
            scroll.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                ForeColor = UiTheme.TextMuted,
                Margin = new Padding(0, 8, 0, 0),
                Text = "라이선스 인증키는 꾸러미(USB)에 넣지 않습니다. 고객 PC에서 꾸러미를 적용할 때 그 화면에서 입력하세요(USB를 잃어도 키가 새지 않게).",
            });

            p.Controls.Add(scroll);
            scroll.BringToFront();
            return p;
        }

        /// <summary>
        /// Fills printer and backup choices from the probe report and applies
        /// SetupProbe.RecommendPrinters. Every printer combo starts with a "not set" entry at index
        /// 0, which BuildPlan treats as an empty printer name.
        /// </summary>
        private void FillSettingsFromProbe()
        {
            if (_report == null)
            {
                return;
            }
            foreach (var combo in new[] { _stPrinter, _a4Printer, _labelPrinter })
            {
                combo.Items.Clear();
                combo.Items.Add("(지정 안 함)");
                foreach (var pr in _report.Printers)
                {
                    combo.Items.Add(pr.Name);
                }
                combo.SelectedIndex = 0;
            }
            var rec = SetupProbe.RecommendPrinters(_report);
            Select(_stPrinter, rec.statement);
            Select(_a4Printer, rec.a4);
            Select(_labelPrinter, rec.label);
            // An empty recommended paper falls back to A4 portrait.
            _stPaper.SelectedItem = rec.paper.Length > 0 ? rec.paper : "A4 세로";

            _backupDir.Items.Clear();
            foreach (var target in _report.BackupTargets)
            {
                _backupDir.Items.Add(target.Path);
            }
            // Backup targets are ranked usb, then drive, then nas, then anything else, and the
            // first path becomes the text; with no targets the text is empty and the backup check
            // box is cleared.
            _backupDir.Text = _report.BackupTargets.OrderBy(t => t.Kind switch { "usb" => 0, "drive" => 1, "nas" => 2, _ => 3 }).FirstOrDefault()?.Path ?? "";
            _applyBackup.Checked = _backupDir.Text.Length > 0;
            // Both spellings of the sub role check the sub-PC box.
            _subPc.Checked = _report.BjLanRole is "sub" or "Sub";
            FillCompanyFromLedger();
        }

        /// <summary>
        /// Selects the named item, or index 0 when the name is empty or absent; IndexOf returns -1
        /// for a missing name.
        /// </summary>
        private static void Select(ComboBox c, string name)
        {
            int index = name.Length > 0 ? c.Items.IndexOf(name) : -1;
            c.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Copies ledger settings into company boxes that are empty after trimming, leaving typed
        /// values alone. The VAT-exempt box, unlike the text boxes, is always overwritten from the
        /// ledger.
        /// </summary>
        private void FillCompanyFromLedger()
        {
            if (_ws == null)
            {
                return;
            }
            foreach (var (key, box) in _company)
            {
                if (box.Text.Trim().Length == 0)
                {
                    box.Text = _ws.Db.GetSetting(key);
                }
            }
            _vatExempt.Checked = VatPolicy.IsExemptBusiness(_ws.Db);
        }

        /// <summary>
        /// Clears the hint, then checks the chosen statement printer against the paper list the
        /// probe recorded for it. No hint is shown when no printer is chosen, the printer is not in
        /// the report or its paper list is empty.
        /// </summary>
        private void CheckPrinterPaper()
        {
            _printerHint.Text = "";
            if (_report == null || _stPrinter.SelectedIndex <= 0 || _stPaper.SelectedItem is not string paper)
            {
                return;
            }
            var printer = _report.Printers.FirstOrDefault(x => x.Name == (string)_stPrinter.SelectedItem);
            if (printer == null || printer.Papers.Count == 0)
            {
                return;
            }
            // A5 and A4 labels map by prefix; others map to 57mm thermal when they contain "57",
            // otherwise to 80mm thermal.
            var needed = paper.StartsWith("A5", StringComparison.Ordinal) ? PrinterPaperCheck.PaperForm.A5
                : paper.StartsWith("A4", StringComparison.Ordinal) ? PrinterPaperCheck.PaperForm.A4
                : paper.Contains("57") ? PrinterPaperCheck.PaperForm.Thermal57 : PrinterPaperCheck.PaperForm.Thermal80;
            var warn = PrinterPaperCheck.Mismatch(printer.Name, needed, printer.Papers, "거래명세서");
            _printerHint.Text = warn != null ? "⚠ " + warn : "✔ 이 프린터로 이 양식을 찍을 수 있습니다.";
        }

        /// <summary>
        /// Reads the current controls into a SetupPlan. VAT is always set to apply, and a printer
        /// left at "not set" becomes an empty name; company values are copied for every key even
        /// when the company box is unchecked, since ApplyCompany carries that choice.
        /// </summary>
        internal SetupPlan BuildPlan()
        {
            var plan = new SetupPlan
            {
                ApplyCompany = _applyCompany.Checked,
                ApplyVat = true,
                VatExempt = _vatExempt.Checked,
                ApplyPrinters = _applyPrinters.Checked,
                StatementPrinter = _stPrinter.SelectedIndex > 0 ? (string)_stPrinter.SelectedItem : "",
                StatementPaper = _stPaper.SelectedItem as string ?? "",
                A4Printer = _a4Printer.SelectedIndex > 0 ? (string)_a4Printer.SelectedItem : "",
                LabelPrinter = _labelPrinter.SelectedIndex > 0 ? (string)_labelPrinter.SelectedItem : "",
                LabelPcMode = _labelPc.Checked,
                SubPc = _subPc.Checked,
                ApplyBackup = _applyBackup.Checked,
                BackupDir = _backupDir.Text.Trim(),
                ApplyLicense = _applyLicense.Checked,
                LicenseKey = _license.Text.Trim(),
            };
            foreach (var (key, box) in _company)
            {
                plan.Company[key] = box.Text.Trim();
            }
            return plan;
        }

        /// <summary>
        /// Fills the name, business number, backup and license fields directly; the indexer throws
        /// if either company key is missing from SetupPlan.CompanyFields.
        /// </summary>
        internal void SetForTest(string companyName, string biz, string backupDir, string license)
        {
            _company["company.name"].Text = companyName;
            _company["company.business_number"].Text = biz;
            _backupDir.Text = backupDir;
            _applyBackup.Checked = backupDir.Length > 0;
            _license.Text = license;
            _applyLicense.Checked = license.Length > 0;
        }

        /// <summary>실증용: 지금 선택된 거래명세서 프린터·용지(체크박스를 켜지 않아도 읽힘).</summary>
        internal string StatementPrinterForTest => _stPrinter.SelectedItem as string ?? "";

        /// <summary>
        /// Reads the paper combo whatever the printer check box says, as with
        /// StatementPrinterForTest.
        /// </summary>
        internal string StatementPaperForTest => _stPaper.SelectedItem as string ?? "";

        // ═══════════════ ⑤ 꾸러미·인계서 ═══════════════

        private Panel BuildKitPage()
        {
            // Buttons run the kit flow in order: build, read result, PDF, server record, then
            // wiping the local working data.
            var p = Page("⑤ 꾸러미·인계서", "[꾸러미 만들기]는 작업 장부에 설정을 넣고 서버 서명을 받아 USB의 '꾸러미' 폴더에 둡니다(7일 동안, 점검한 그 PC에서만 적용). 고객 PC에서 [3_적용하기]를 누른 뒤 USB를 다시 꽂고 [적용 결과 확인] → [인계서 PDF]·[관리 서버에 기록].");
            var build = UiHelpers.PrimaryButton("📦 꾸러미 만들기(서버 서명)");
            build.Click += async (_, _) => await BuildKitAsync();
            var readResult = UiHelpers.SoftButton("적용 결과 확인");
            readResult.Click += (_, _) => ReadResult();
            var pdf = UiHelpers.PrimaryButton("📄 인계서 PDF");
            pdf.Click += (_, _) => SaveHandoverPdf();
            var record = UiHelpers.SoftButton("☁ 관리 서버에 기록");
            record.Click += async (_, _) => await RecordAsync();
            var wipe = UiHelpers.SoftButton("🧽 노트북 작업 자료 지우기");
            wipe.Click += (_, _) => WipeWorkspace();
            var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            logPanel.Controls.Add(_kitLog);
            p.Controls.Add(logPanel);
            p.Controls.Add(Row(build, readResult, pdf, record, wipe));
            logPanel.BringToFront();
            return p;
        }

        /// <summary>
        /// Builds the kit and returns whether it succeeded. It needs a report and workspace, a PC
        /// fingerprint of at least 16 characters, confirmation when imports are unresolved, and a
        /// copied ledger when the plan replaces it.
        /// </summary>
        internal async Task<bool> BuildKitAsync()
        {
            if (_ws == null || _report == null)
            {
                SetStatus("먼저 ② 점검 자료를 여세요.");
                return false;
            }
            if (_report.Fingerprint.Length < 16)
            {
                SetStatus("점검 자료에 PC 인증코드가 없습니다. 고객 PC에서 다시 점검하세요.");
                return false;
            }
            var plan = BuildPlan();
            // Four separate counts feed the warning: imports with errors, mismatched balance rows,
            // mismatched tax totals, and error-free imports with no balance rows. One error and
            // three mismatched partners give two lines in the message.
            int importErrors = _ws.Imports.Count(o => o.Error.Length > 0);
            int balanceDiffs = _ws.Imports.Sum(o => o.Balances.Count(b => !b.Match));
            int taxDiffs = _ws.Imports.Sum(o => o.Tax.Count(t => !t.Match));
            int noCheck = _ws.Imports.Count(o => o.Error.Length == 0 && o.Balances.Count == 0);
            if (importErrors + balanceDiffs + taxDiffs + noCheck > 0 || _ws.Imports.Count == 0)
            {
                var warn = (_ws.Imports.Count == 0 ? "가져온 기존 자료가 없습니다(새 장부로 시작)." : "자료 확인이 끝나지 않았습니다.") + Environment.NewLine
                    + (importErrors > 0 ? $"· 가져오기 오류 {importErrors}건{Environment.NewLine}" : "")
                    + (balanceDiffs > 0 ? $"· 잔액이 다르거나 확인할 거래처 {balanceDiffs}곳{Environment.NewLine}" : "")
                    + (taxDiffs > 0 ? $"· 세금계산서 다름 {taxDiffs}건{Environment.NewLine}" : "")
                    + (noCheck > 0 ? $"· 잔액을 대조하지 못한 자료 {noCheck}개{Environment.NewLine}" : "")
                    + Environment.NewLine + "그래도 꾸러미를 만들까요? (남은 일은 인계서에 적힙니다)";
                // When the confirm hook is set it answers instead of the modal message box; false
                // or No stops before anything is written.
                if (!(ConfirmUnresolvedForTest?.Invoke(warn) ?? MessageBox.Show(this, warn, "꾸러미 만들기 전 확인",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes))
                {
                    SetStatus("꾸러미 만들기를 멈췄습니다. ③에서 다른 곳을 확인하세요.");
                    return false;
                }
            }
            // A ledger-replacing plan cannot proceed when the probe saw the app running, because
            // that probe could not copy the ledger.
            if (plan.ReplaceLedger && _report.BjRunning)
            {
                SetStatus("점검 때 바로장부가 켜져 있어 장부를 복사하지 못했습니다 — 고객 PC에서 바로장부를 끄고 다시 점검하세요.");
                return false;
            }
            var root = SelectedUsbRoot();
            // The kit goes into the USB folder when the root exists on disk, otherwise into the
            // workspace folder.
            var outDir = root != null && Directory.Exists(root) ? Path.Combine(root, "꾸러미") : Path.Combine(_ws.Dir, "꾸러미");

            _busy = true;
            UseWaitCursor = true;
            try
            {
                SetStatus("장부에 설정을 넣고 꾸러미를 만드는 중…");
                // Settings are written into the working ledger first, on the UI thread; the
                // handover is built from that result and the findings, then the kit is built on a
                // worker thread from locals captured here.
                var applied = _ws.ApplyLedgerSettings(plan);
                _handover = _ws.BuildHandover(plan, applied, _found);
                var ws = _ws;
                var handover = _handover;
                var (path, manifest) = await Task.Run(() => ws.BuildKitAsync(_db, plan, handover, outDir, SignerForTest));
                _kitPath = path;
                _kitManifest = manifest;
                // The log shows the first eight characters of the kit id and the first ten of the
                // expiry text, the target PC, whether the ledger is replaced, and the done and
                // remaining lists.
                _kitLog.Text = $"꾸러미를 만들었습니다: {path}{Environment.NewLine}"
                    + $"번호 {manifest.KitId[..8]} · {manifest.TargetPcName} 전용 · {manifest.ExpiresAt[..10]}까지 · 장부 {(manifest.ReplaceLedger ? "바꿈" : "안 바꿈")}{Environment.NewLine}{Environment.NewLine}"
                    + "한 일: " + string.Join(", ", _handover.Done) + Environment.NewLine
                    + "남은 일: " + (_handover.Remaining.Count > 0 ? string.Join(", ", _handover.Remaining) : "없음") + Environment.NewLine
                    + Environment.NewLine + "다음: 고객 PC에서 USB의 [3_적용하기]를 두 번 누르세요.";
                SetStatus("꾸러미를 만들었습니다.");
                return true;
            }
            catch (SetupKitException e)
            {
                // Only SetupKitException is caught here; other exceptions propagate after the
                // finally block clears the busy state.
                _kitLog.Text = "꾸러미를 만들지 못했습니다: " + e.Message;
                SetStatus(e.Message);
                return false;
            }
            finally
            {
                _busy = false;
                UseWaitCursor = false;
                _steps.Invalidate();
            }
        }

        /// <summary>
        /// Clears all kit and result state, so nothing from a previously loaded report remains,
        /// then replays this workspace's earlier imports and reloads its kit if the kit file still
        /// exists.
        /// </summary>
        private void RestoreSession()
        {
            _importLog.Clear();
            _kitLog.Clear();
            _kitPath = "";
            _kitManifest = null;
            _handover = null;
            _applied = null;
            if (_ws == null)
            {
                return;
            }
            foreach (var o in _ws.Imports)
            {
                _importLog.AppendText($"■ {Path.GetFileName(o.Source.Path)} (지난번 결과){Environment.NewLine}{o.Summary()}{Environment.NewLine}{Environment.NewLine}");
            }
            FillBalances();
            // A recorded kit path whose file is gone is ignored, leaving the kit state empty.
            if (_ws.KitPath.Length > 0 && File.Exists(_ws.KitPath))
            {
                try
                {
                    _kitManifest = SetupKitFormat.ReadManifest(_ws.KitPath);
                    _handover = SetupKitFormat.ReadHandover(_ws.KitPath);
                    _kitPath = _ws.KitPath;
                    // The apply result may be missing; null means the customer PC has not run the
                    // kit yet.
                    _applied = SetupApply.LoadResult(_kitPath);
                    _kitLog.Text = $"지난번에 만든 꾸러미를 이어서 씁니다: {_kitPath}{Environment.NewLine}"
                        + $"번호 {_kitManifest.KitId[..8]} · {_kitManifest.ExpiresAt[..10]}까지"
                        + (_applied == null ? " · 아직 적용 결과 없음" : _applied.Ok ? " · 고객 PC 적용됨" : " · 고객 PC 적용 실패(결과 확인)");
                }
                catch (Exception e) when (e is SetupKitException or IOException or InvalidDataException or System.Text.Json.JsonException)
                {
                    _kitLog.Text = "지난번 꾸러미를 읽지 못했습니다: " + e.Message;
                }
            }
            // A session note takes priority for the status line; otherwise a resume message
            // appears only when there were earlier imports or a kit.
            if (_ws.SessionNote.Length > 0)
            {
                _importLog.AppendText(_ws.SessionNote + Environment.NewLine);
                SetStatus(_ws.SessionNote);
            }
            else if (_ws.Imports.Count > 0 || _kitPath.Length > 0)
            {
                SetStatus("같은 점검 자료의 지난 작업을 이어서 엽니다.");
            }
        }

        /// <summary>
        /// Reads the apply result the customer PC wrote next to the kit and appends its text to the
        /// log. Newlines are converted, because a multiline TextBox breaks lines only on the
        /// platform newline.
        /// </summary>
        internal void ReadResult()
        {
            if (_kitPath.Length == 0)
            {
                SetStatus("먼저 꾸러미를 만드세요.");
                return;
            }
            _applied = SetupApply.LoadResult(_kitPath);
            if (_applied == null)
            {
                SetStatus("아직 적용 결과가 없습니다(고객 PC에서 [3_적용하기] 뒤 USB를 다시 꽂으세요).");
                return;
            }
            _kitLog.AppendText(Environment.NewLine + Environment.NewLine + "■ 고객 PC 적용 결과" + Environment.NewLine + _applied.Text.Replace("\n", Environment.NewLine));
            SetStatus(_applied.Ok ? "고객 PC에 적용됐습니다. 인계서를 만드세요." : "고객 PC 적용이 되지 않았습니다 — 결과를 확인하세요.");
        }

        /// <summary>
        /// Renders the handover PDF and saves it to target, or by default next to the kit, or into
        /// the workspace folder when there is no kit. It returns the file path, or null when it
        /// cannot save.
        /// </summary>
        internal string? SaveHandoverPdf(string? target = null)
        {
            if (_ws == null || _handover == null)
            {
                SetStatus("먼저 꾸러미를 만드세요.");
                return null;
            }
            // The plan is rebuilt from the current controls, so edits made after the kit was built
            // appear in the PDF.
            var plan = BuildPlan();
            var doc = SetupHandoverPdf.Build(_ws, plan, _handover, _found, _applied, _db);
            var bytes = SetupHandoverPdf.Render(doc);
            var dir = target ?? (_kitPath.Length > 0 ? Path.GetDirectoryName(_kitPath)! : _ws.Dir);
            // Characters invalid in file names are removed from the store name, so "A/B store"
            // becomes "AB store" in the file name, followed by the date.
            var file = Path.Combine(dir, $"세팅인계서_{new string(doc.Store.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray())}_{DateTime.Now:yyyyMMdd}.pdf");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(file, bytes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                SetStatus("인계서를 저장하지 못했습니다(열려 있는 PDF를 닫고 다시 해 보세요): " + e.Message);
                return null;
            }
            _kitLog.AppendText(Environment.NewLine + "인계서를 저장했습니다: " + file);
            SetStatus("인계서를 저장했습니다. 인쇄해 고객께 드리세요.");
            // The PDF is opened with the default viewer only when no target folder was given;
            // failures to open are ignored.
            if (target == null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                }
                catch (Exception)
                {
                }
            }
            return file;
        }

        /// <summary>
        /// Deletes the whole workspace folder after confirmation, leaving the kit on the USB and
        /// any saved PDF.
        /// </summary>
        private void WipeWorkspace()
        {
            if (_busy)
            {
                SetStatus("작업 중입니다. 끝난 뒤 해 주세요.");
                return;
            }
            if (_ws == null || !Directory.Exists(_ws.Dir))
            {
                SetStatus("지울 작업 자료가 없습니다.");
                return;
            }
            if (MessageBox.Show(this, "이 노트북에 남은 이 업장의 작업 장부·대조표(고객 장부 사본)를 지울까요?\n인계서 PDF와 USB의 꾸러미는 그대로입니다.",
                    "노트북 작업 자료 지우기", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            // The workspace reference is dropped and SQLite pools are cleared first, so pooled
            // connections release the ledger file before the folder is deleted.
            var dir = _ws.Dir;
            _ws = null;
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(dir, recursive: true);
                SetStatus("노트북 작업 자료를 지웠습니다.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                SetStatus("다 지우지 못했습니다(바로장부를 다시 켠 뒤 해 보세요): " + e.Message);
            }
            _steps.Invalidate();
        }

        /// <summary>
        /// Sends the kit id, handover and, when the result says Ok, the apply time to the server,
        /// then logs and shows the text the server call returns.
        /// </summary>
        private async Task RecordAsync()
        {
            if (_kitManifest == null || _handover == null)
            {
                SetStatus("먼저 꾸러미를 만드세요.");
                return;
            }
            string applied = (_applied?.Ok ?? false) ? _applied!.AppliedAt : "";
            // The first element of the returned pair is discarded; only the message text is shown.
            var (_, text) = await SetupWorkspace.RecordOnServerAsync(_db, _kitManifest.KitId, _handover, applied, null);
            _kitLog.AppendText(Environment.NewLine + text);
            SetStatus(text);
        }
    }
}
