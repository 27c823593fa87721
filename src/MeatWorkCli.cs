/*
 * Runs six review/work commands for meat-purchase reviews, document reviews and document work
 * batches, each as a preview/apply pair. A preview reads a CSV (or batch file), builds a plan,
 * prints a summary and, when any row is marked reviewed, rehearses it. It then writes a package
 * JSON holding the plan and a SHA-256 digest of it. An apply reads that package back, checks its
 * kind and digest against the command, applies it and writes the result JSON. The exit code is 0
 * on success, 1 on any exception and 2 when saved rows report errors.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace JalvaTec;

static class MeatWorkCli
{
    /// <summary>
    /// Hashes the compact default-options JSON, not the indented file form. Apply recomputes this
    /// over the deserialized plan, so any change to the plan that alters its serialization makes
    /// the digests differ.
    /// </summary>
    internal static string Digest(object plan) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(plan))));

    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal static bool TryRun(string[] args, out int code)
    {
        code = 0;
        // Returns false for any other first argument so the caller can handle it; every matched
        // command returns true, with the outcome only in code.
        if (args.Length == 0 || args[0] is not ("--meat-review-preview" or "--meat-review-apply" or "--doc-review-preview" or "--doc-review-apply" or "--doc-work-preview" or "--doc-work-apply")) return false;
        try
        {
            // The second argument must be the input path, not a flag.
            if (args.Length < 2 || args[1].StartsWith("--")) throw new ArgumentException("검수 CSV 또는 사본 미리보기 JSON 파일을 지정하세요.");
            var outPath = Arg("--out");
            if (outPath.Length == 0) throw new ArgumentException("결과 저장 경로 --out이 필요합니다.");
            var db = new AppDb(Arg("--db", AppPaths.DatabasePath));
            var reviewer = Arg("--reviewer");
            // Only the suffix decides the mode: "-preview" builds a package and anything else is
            // treated as apply.
            if (args[0].EndsWith("preview", StringComparison.Ordinal))
            {
                object payload;
                if (args[0].StartsWith("--meat"))
                {
                    var plan = db.PrepareMeatReview(MeatReviewCsv.Read(args[1], Arg("--source-root")));
                    var issues = plan.Rows.Where(r => r.Issue.Length > 0).ToArray();
                    Console.WriteLine($"검수 미리보기: {plan.Rows.Count}행, 체크 {plan.Rows.Count(r => r.Input.Reviewed)}행, 문제 {issues.Length}행");
                    foreach (var r in issues.Take(20)) Console.WriteLine($"  매입행 {r.Input.ItemId} ({r.Input.TraceNo}): {r.Issue}");
                    // Only the first 20 issues are printed; the rest are only in the JSON.
                    if (issues.Length > 20) Console.WriteLine($"  … 외 {issues.Length - 20}행 (결과 JSON의 Issue 칸 참고)");
                    // This flag is stored as the package's Rehearsed value, and apply refuses a
                    // package where it is false, so a CSV with no reviewed rows can be previewed
                    // but never applied.
                    var apply = plan.Rows.Any(r => r.Input.Reviewed);
                    if (apply) db.RehearseMeatReview(plan, reviewer);
                    payload = new MeatWorkPackage("meat-review-1", Digest(plan), plan, null, apply, null);
                }
                else if (args[0].StartsWith("--doc-work"))
                {
                    var plan = DocWorkBatch.Prepare(db, DocWorkBatch.Read(args[1]));
                    var issues = plan.Rows.Where(r => r.Issue.Length > 0).ToArray();
                    Console.WriteLine($"서류 작업 미리보기: {plan.Rows.Count}행, 체크 {plan.Rows.Count(r => r.Reviewed)}행, 문제 {issues.Length}행");
                    foreach (var r in plan.Rows) Console.WriteLine($"  {r.Line}번째 줄 {r.Action} 서류 {r.DocId} {r.Title}: {(r.Issue.Length > 0 ? "문제 — " + r.Issue : r.Note)}");
                    var apply = plan.Rows.Any(r => r.Reviewed);
                    if (apply)
                    {
                        var rehearsal = DocWorkBatch.Rehearse(db, plan, reviewer);
                        Console.WriteLine($"사본 적용: 신규 {rehearsal.Rows.Count(r => !r.Existing && r.Error.Length == 0)} / 이미 됨 {rehearsal.Rows.Count(r => r.Existing)} / 오류 {rehearsal.Rows.Count(r => r.Error.Length > 0)}");
                    }
                    payload = new MeatWorkPackage("doc-work-1", Digest(plan), null, null, apply, plan);
                }
                else
                {
                    var plan = DocumentReviewBatch.Read(args[1], Arg("--source-root"));
                    DocumentReviewBatch.Validate(db, plan, false);
                    var apply = plan.Rows.Any(r => r.Reviewed);
                    // When no row is reviewed, nothing is rehearsed and the fail list stays empty.
                    var fails = apply ? DocumentReviewBatch.Rehearse(db, plan, reviewer).Rows.Where(r => r.Error.Length > 0).ToList() : new List<DocumentReviewSaved>();
                    foreach (var f in fails) Console.WriteLine($"  실패 {f.Hash[..Math.Min(12, f.Hash.Length)]} ({plan.Rows.First(r => r.Hash.Equals(f.Hash, StringComparison.OrdinalIgnoreCase)).Title}): {f.Error}");
                    // Throwing here skips the write below, so no package is produced when any
                    // rehearsed document fails.
                    if (fails.Count > 0) throw new InvalidOperationException($"사본에서 서류 {fails.Count}개 등록이 실패했습니다(위 목록). 이미 등록된 서류의 철을 바꾸려면 --doc-work-preview의 '철이동'을 쓰세요.");
                    payload = new MeatWorkPackage("doc-review-1", Digest(plan), null, plan, apply, null);
                }
                // Writes UTF-8 without a byte-order mark.
                File.WriteAllText(outPath, JsonSerializer.Serialize(payload, Json), new UTF8Encoding(false));
                Console.WriteLine("검수 결과 저장: " + outPath);
            }
            else
            {
                // A reviewer made only of whitespace counts as missing.
                if (!args.Contains("--yes") || reviewer.Trim().Length == 0) throw new ArgumentException("실제 연결 저장에는 --yes와 --reviewer가 필요합니다. 매입은 재등록하지 않습니다.");
                // 보기 전용 장부면 아래 저장이 쓰기 관문에서 막힌다.
                Program.EnterLicenseState(db);
                var package = JsonSerializer.Deserialize<MeatWorkPackage>(File.ReadAllText(args[1])) ?? throw new ArgumentException("검수 패키지가 아닙니다.");
                if (!package.Rehearsed) throw new InvalidOperationException("원본 대조한 행을 CSV에서 검수확정=1로 표시하고 사본 미리보기를 다시 생성하세요.");
                // Each branch needs the command prefix, the stored kind, a non-null plan in the
                // matching slot and an equal digest. Any mismatch, such as a doc-work package
                // given to --meat-review-apply, falls through to the final throw.
                if (args[0].StartsWith("--meat") && package.Kind == "meat-review-1" && package.Meat is { } m && package.Digest == Digest(m))
                    Save(db.ApplyMeatReview(m, reviewer, true), ref code);
                else if (args[0].StartsWith("--doc-work") && package.Kind == "doc-work-1" && package.Work is { } w && package.Digest == Digest(w))
                    Save(DocWorkBatch.Apply(db, w, reviewer, true), ref code);
                else if (args[0].StartsWith("--doc-review") && package.Kind == "doc-review-1" && package.Documents is { } d && package.Digest == Digest(d))
                    Save(DocumentReviewBatch.Apply(db, d, reviewer, true), ref code);
                else throw new InvalidOperationException("패키지 종류/미리보기 내용이 바뀌었습니다. 사본 미리보기를 다시 만드세요.");
                // Shares outPath with the preview branch and sets code to 2 only for
                // document-review or doc-work results containing row errors; other result types
                // leave it at 0.
                void Save(object saved, ref int code)
                {
                    File.WriteAllText(outPath, JsonSerializer.Serialize(saved, Json), new UTF8Encoding(false));
                    Console.WriteLine("검수 결과 저장: " + outPath);
                    if (saved is DocumentReviewResult dr && dr.Rows.Any(r => r.Error.Length > 0)) code = 2;
                    if (saved is DocWorkResult wr)
                    {
                        Console.WriteLine($"서류 작업 저장: 신규 {wr.Rows.Count(r => !r.Existing && r.Error.Length == 0)} / 이미 됨 {wr.Rows.Count(r => r.Existing)} / 오류 {wr.Rows.Count(r => r.Error.Length > 0)} · 백업 {wr.Backup}");
                        if (wr.Rows.Any(r => r.Error.Length > 0)) code = 2;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including missing arguments, is reported as one line and exit code 1.
            Console.WriteLine("검수 작업 실패: " + ex.Message);
            code = 1;
        }
        return true;

        // Returns the token after the first occurrence of key. If the key is absent or is the last
        // argument, the fallback is returned, e.g. a trailing "--out" gives "" and is rejected
        // above.
        string Arg(string key, string fallback = "")
        {
            var i = Array.IndexOf(args, key);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
    }
}
