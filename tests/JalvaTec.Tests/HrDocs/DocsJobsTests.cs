using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>Documents, contracts, signatures and legal forms, as their pages run them.</summary>
public class DocsJobsTests
{
    private static string Png(int w = 120, int h = 60)
    {
        var path = Path.Combine(HrDb.DataDir(), Guid.NewGuid().ToString("N") + ".png");
        using var b = new Bitmap(w, h);
        using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); g.DrawLine(new Pen(Color.Black, 6), 5, 5, w - 5, h - 5); g.DrawLine(new Pen(Color.Black, 6), 5, h - 5, w - 5, 5); }
        b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    [Fact]
    public void EmployeeDocumentsGoToTheArchiveAndOldPayTaxDocsAreCleaned()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2015-01-01", 2_000_000m);
        using (var dlg = new EmployeeDocsDialog(db, a, "근로계약서")) dlg.Add(Png());
        using (var dlg = new EmployeeDocsDialog(db, a, ""))
        {
            dlg.SetKindForTest(YearEndChecklist.DocWithholding, DateTime.Today.Year - 8);
            var saved = dlg.Add(Png());
            Assert.True(File.Exists(Path.Combine(ContractArchivePage.DocDir, saved)));
        }
        using var archive = new ContractArchivePage(db);
        Assert.Equal(1, archive.RowCountForTest);                // the withholding receipt is a pay-tax document
        PayTaxDocsPage.SuppressMessagesForTest = true;
        using var pay = new PayTaxDocsPage(db);
        Assert.Equal(1, pay.RowCountForTest);
        Assert.Equal(1, pay.CleanExpired());
        Assert.Single(db.GetHrDocuments(a.Id));
    }

    [Fact]
    public void CabinetImportsShowsAndTrashesDocuments()
    {
        var db = HrDb.New();
        DocCabinetPage.SuppressMessagesForTest = true;
        using var page = new DocCabinetPage(db);
        var file = Path.Combine(AppPaths.LocalDir, "사업자등록증_2025-01-02.png");
        File.Copy(Png(), file, true);
        var (added, _, failed) = page.ImportPlanned(DocCabinet.PlanFiles(db, [file], null));
        Assert.Equal(1, added);
        Assert.Empty(failed);
        Assert.Equal(1, page.CardCountForTest);
        Assert.Equal(DocCabinet.KBiz, DocCabinet.FolderOf(db.GetCabinetDocuments().Single()));
        Assert.Equal(0, page.ImportPlanned(DocCabinet.PlanFiles(db, [file], null)).Added);   // the same file again is not added
        page.CardClick(page.FirstCardForTest!, Keys.None);
        page.TrashSelected();
        Assert.Empty(db.GetCabinetDocuments());
        Assert.Single(db.GetCabinetDocuments(trash: true));
    }

    [Fact]
    public void ViewerTurnsAFileGivenByPath()
    {
        var db = HrDb.New();
        var file = Png(120, 60);
        using var viewer = new DocViewerForm(db, [new ViewItem { Title = "파일", FilePath = file }], 0, false);
        Assert.Equal(new Size(120, 60), viewer.ImageSizeForTest);
        viewer.RotateForTest();
        Assert.Equal(new Size(60, 120), viewer.ImageSizeForTest);
    }

    [Fact]
    public void LegalFormSavesSignsAndArchivesWhenEverySignerHasSigned()
    {
        var db = HrDb.New();
        LegalFormsPage.SuppressMessagesForTest = true;
        using var page = new LegalFormsPage(db);
        page.StartNew("loan");
        page.SetValueForTest("채권자.name", "김빌림");
        page.SetValueForTest("채무자.name", "이갚음");
        page.SetValueForTest("total", "5000000");
        var id = page.SaveDoc();
        var d = db.GetLegalDoc(id)!.Data;
        Assert.Equal("5000000", d.Values["total"]);
        using var sign = new Bitmap(Png());
        LegalSignStore.Put(db, id, LegalForms.ContentHash(d), "채권자", sign, DateTime.Now, "n", "채권자 PC 서명");
        Assert.Null(LegalSignStore.ArchiveIfComplete(db, id, d));                  // the debtor has not signed yet
        LegalSignStore.Put(db, id, LegalForms.ContentHash(d), "채무자", sign, DateTime.Now, "n", "채무자 PC 서명");
        var file = LegalSignStore.ArchiveIfComplete(db, id, d);
        Assert.NotNull(file);
        Assert.True(File.Exists(Path.Combine(LegalForms.DocDir, file!)));
        Assert.Equal(file, db.GetLegalDoc(id)!.File);
        // A changed document drops the signatures given to the old text.
        LegalSignStore.Put(db, id, "other", "채권자", sign, DateTime.Now, "n", "");
        Assert.Single(LegalSignStore.Get(db, id).Entries);
    }

    [Fact]
    public void LeaseSignLinkComesBackAndBothSignaturesFileTheContract()
    {
        var db = HrDb.New();
        var leaseId = db.SaveLease(new LeaseContract(0, LeaseContract.Kinds[0], "박주인", "010-1", "시장길 1", 10_000_000m, 500_000m, 0, "2025-03-01", "2027-02-28", 5, false, ""));
        var lease = db.GetLeases().Single(l => l.Id == leaseId);
        LeaseDocForm.SuppressMessagesForTest = true;
        using (var f = new LeaseDocForm(db, lease)) f.SaveDoc();
        var d = db.GetLeaseDoc(leaseId)!;
        Assert.Equal(1_000_000m, d.DownPay);
        Assert.True(LeaseDoc.MoneyAddsUp(d));

        // The phone side: the server keeps the sealed document, the signer returns a sealed signature.
        var sent = new List<string>();
        PhoneLink.FakeServerForTest = (path, payload) => { sent.Add(path); return JsonDocument.Parse("{}"); };
        try
        {
            using var pages = new Bitmap(100, 100);
            SignLink.CreateAsync(db, "lease", leaseId, LeaseSignStore.Lessor, "박주인", LeaseDoc.Title(d), [pages], LeaseDocForm.CheckItems, LeaseDoc.ContentHash(d), "").GetAwaiter().GetResult();
        }
        finally { PhoneLink.FakeServerForTest = null; }
        Assert.Contains("/sg/pc/create", sent);
        var pending = SignLink.Find(db, "lease", leaseId, LeaseSignStore.Lessor)!;
        var sig = JsonSerializer.SerializeToUtf8Bytes(new { png = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(Png(300, 100))), name = "박주인", read = true, hash = pending.Hash, checks = LeaseDocForm.CheckItems });
        var msg = SignLink.Accept(db, pending, SignLink.Seal(pending.Token, sig));
        Assert.Contains("임차인 서명이 남았습니다", msg);
        Assert.NotNull(LeaseSignStore.Get(db, leaseId).Lessor);

        using var sign = new Bitmap(Png());
        LeaseSignStore.Put(db, leaseId, LeaseDoc.ContentHash(d), false, sign, DateTime.Now, "n", "임차인 PC 서명");
        LeaseSignStore.SaveBoth(db, lease, d, LeaseSignStore.Get(db, leaseId));
        var leaseFile = Assert.Single(db.GetLeaseFiles(leaseId));
        Assert.Contains("양쪽 서명", leaseFile.Note);
        Assert.True(File.Exists(Path.Combine(LeaseArchivePage.DocDir, leaseFile.FileName)));
    }

    [Fact]
    public void LaborContractDraftStaysWithItsEmployeeWhenTheTargetChanges()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        HrDb.Emp(db, "나", "2021-01-01", 2_000_000m);
        LaborContractForm.SuppressMessagesForTest = true;
        using var form = new LaborContractForm(db, db.GetEmployees(true), a);
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        All(form).OfType<TextBox>().Single(b => b.Multiline).Text = "가의 특약";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 500) { Application.DoEvents(); Thread.Sleep(20); }   // the preview redraws; the draft save waits
        form.SetEmployeeForTest(2);
        Assert.Equal("가의 특약", JsonSerializer.Deserialize<LaborContractData>(db.GetSetting($"contract.draft.{a.Id}", ""))!.Extra);
    }

    [Fact]
    public void LaborSignLinkRejectsAChangedContract()
    {
        var db = HrDb.New();
        var p = new SignLink.Pending("id", "tok", "labor", 1, "근로자", "가", "근로계약서", "0000000000000000", "{}", DateTime.Now);
        using var img = new Bitmap(Png());
        var signed = new SignLink.Signed(img, "가", DateTime.Now, "", ContractSign.CheckItems, true, "");
        Assert.Throws<InvalidDataException>(() => ContractSign.ApplyLinkSign(db, p, signed));
    }

    [Fact]
    public void BusinessCardsAndDocumentsAreListedAndRemoved()
    {
        var db = HrDb.New();
        db.SaveBusinessCard(new BusinessCard(0, "가나상사", "김영업", "과장", "02-1", "010-1", "a@b.c", "", ""));
        db.SaveBusinessCard(new BusinessCard(0, "다라유통", "이구매", "", "", "010-2", "", "", ""));
        BusinessCardPage.SuppressMessagesForTest = true;
        using var cards = new BusinessCardPage(db);
        Assert.Equal(2, cards.RowCountForTest);
        cards.SearchForTest("다라");
        Assert.Equal(1, cards.RowCountForTest);
        cards.SelectForTest(0);
        cards.Delete();
        Assert.Single(db.GetBusinessCards());

        db.SaveBusinessDocument(new BusinessDocument(0, "발주장", DateTime.Today, "농산물공판장", "배추 30망", 375_000m, "작성", ""));
        db.SaveBusinessDocument(new BusinessDocument(0, "영수증", DateTime.Today, "손님", "현금", 10_000m, "발행", ""));
        using var orders = new BusinessDocumentPage(db, "발주장");
        Assert.Equal(1, orders.RowCountForTest);
        using var bmp = new Bitmap(800, 1100);
        using var g = Graphics.FromImage(bmp);
        orders.Draw(g, new Rectangle(50, 50, 700, 1000), db.GetBusinessDocuments("발주장", DateTime.Today, DateTime.Today)[0], null);
    }

    [Fact]
    public void LegalTextsShipWithTheProgramAndAgreementIsRemembered()
    {
        Assert.Contains("제11조", LegalDocs.Load(LegalDocs.FileOf(LegalDoc.Terms)));
        Assert.Contains(LegalMarkdown.ToRtf(LegalDocs.Load(LegalDocs.FileOf(LegalDoc.Privacy)), 9000).Headings, h => h.Text.StartsWith("제6조", StringComparison.Ordinal));
        Assert.Contains("제6조", LegalDocs.Load(LegalDocs.FileOf(LegalDoc.Privacy)));
        Assert.Equal("전자(세금)계산서 발행을 위한 개인정보 제3자 제공 동의", PopbillNotice.Consent().Title);
        var db = HrDb.New();
        Assert.False(LegalAck.Current(db));
        PhoneLink.FakeServerForTest = (_, _) => JsonDocument.Parse("{}");
        try
        {
            LegalAck.Record(db);
            Assert.True(LegalAck.Current(db));
            Assert.True(LegalAck.SendAsync(db).GetAwaiter().GetResult());
        }
        finally { PhoneLink.FakeServerForTest = null; }
        Assert.Equal("", db.GetSetting(LegalAck.PendingKey, ""));
    }

    [Fact]
    public void StampImageIsReadOnceUntilTheFileChanges()
    {
        var path = Png();
        var first = StampSettings.LoadImage(path);
        Assert.NotNull(first);
        Assert.Same(first, StampSettings.LoadImage(path));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Assert.NotSame(first, StampSettings.LoadImage(path));
        Assert.Null(StampSettings.LoadImage(path + ".none"));
    }

    [Fact]
    public void StampedDocumentIsFiledInTheEmployeesBox()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        using (var st = new Bitmap(Png())) { var (f, s) = StampSettings.SaveImages(db, st, st); StampSettings.Save(db, new StampConfig { File = f, Source = s }); }
        DocStampForm.SuppressMessagesForTest = true;
        using var form = new DocStampForm(db, db.GetEmployees(true), a, Png(620, 877));
        form.SaveToArchive();
        Assert.True(form.SavedToArchive);
        var doc = Assert.Single(db.GetHrDocuments(a.Id));
        Assert.Contains("회사 도장 찍음", doc.Note);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(ContractArchivePage.DocDir, doc.FileName)), 0, 4));
    }

    [Fact]
    public void PictureFiledWithoutStampNeedsNoCompanyStamp()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        DocStampForm.SuppressMessagesForTest = true;
        using var form = new DocStampForm(db, db.GetEmployees(true), a, Png(620, 877));
        form.SetNoStampForTest(true);
        form.SaveToArchive();
        Assert.True(form.SavedToArchive);
        var doc = Assert.Single(db.GetHrDocuments(a.Id));
        Assert.Contains("도장 없이", doc.Note);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(ContractArchivePage.DocDir, doc.FileName)), 0, 4));
    }

    [Fact]
    public void OfficialLetterTakesItsNumberAndIsListed()
    {
        var db = HrDb.New();
        var d = OfficialLetter.New(db, OfficialLetter.Kinds[0], new DateTime(2025, 5, 2));
        OfficialLetterForm.SuppressMessagesForTest = true;
        using (var f = new OfficialLetterForm(db, d)) f.Save("발송");
        Assert.NotEqual(d.DocNo, OfficialLetter.New(db, OfficialLetter.Kinds[0], new DateTime(2025, 5, 2)).DocNo);
        using var page = new OfficialLetterPage(db);          // its hidden Id column is narrower than Mono allows
        page.LoadRows();
        Assert.Equal("발송", Assert.Single(db.GetOfficialLetters()).Status);
    }

    [Fact]
    public void CertificateAndLetterPrintButtonsShowInTheirWindow()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        foreach (var form in new Form[] { new EmploymentCertificateForm(db, db.GetEmployees(true), a),
                     new OfficialLetterForm(db, OfficialLetter.New(db, OfficialLetter.Kinds[0], DateTime.Today)) })
            using (form)
            {
                form.Show();
                Application.DoEvents();
                // Scrolled to the end as a user would, the print button lies inside every panel around it.
                var all = PartnerEditForm.EnumerateChildren(form).ToList();
                foreach (var s in all.OfType<ScrollableControl>().Where(s => s.AutoScroll)) s.AutoScrollPosition = new Point(0, 10_000);
                var print = all.OfType<Button>().Single(b => b.Text == "🖨 인쇄");
                var shown = print.RectangleToScreen(print.ClientRectangle);
                for (var c = print.Parent; c != null; c = c.Parent)
                    Assert.True(c.RectangleToScreen(c.ClientRectangle).Contains(shown), $"{form.Text}: 인쇄 {shown} lies outside {c.GetType().Name}");
            }
    }
}
