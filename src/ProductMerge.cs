using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

static class ProductMerge
{
  // 품목·묶음 저장 후 기존 라벨 경고 확인을 묻지 않는 스위치.  운영에서는 항상 끔.
  internal static bool SuppressLabelWarningForTest = false;

  // 품목을 저장하기 전에, 같은 이름·규격·원산지의 딴 품목이 이미 등록돼 있는지부터 본다.
  // 거래·재고는 last_in_product_id(마지막 입고 단위)로만 이어지고 이름으로는 묶이지 않기 때문에,
  // 같은 품목이 묶음 내역서 경로로 따로 등록되면 거래·재고가 갈라진다.
  // 사용자가 합치기를 고르면 거래·재고를 옮기고 옛 품목은 숨기며, 이전 이력 가져오기에도 반영된다.
  // edited.Id>0(수정)일 때만 조회하며, 자기 자신은 조회에서 뺀다.
  // 반환: 합치기를 골랐을 때는 겹친 기존 품목 id, 따로 저장했을 때는 저장된 품목 id(취소하면 0).
  public static long SaveWithMergePrompt(IWin32Window owner, AppDb db, Product edited, string source)
  {
    // Names, specs and origins match after trimming and ignoring case, so " Apple" equals "apple".
    // New products (Id 0) and inactive ones are never matched, and only the first hit is offered.
    var dup = edited.Id > 0
      ? db.GetProducts().FirstOrDefault(p => p.Id != edited.Id && p.IsActive
          && p.Name.Trim().Equals(edited.Name.Trim(), System.StringComparison.OrdinalIgnoreCase)
          && p.Spec.Trim().Equals(edited.Spec.Trim(), System.StringComparison.OrdinalIgnoreCase)
          && p.Origin.Trim().Equals(edited.Origin.Trim(), System.StringComparison.OrdinalIgnoreCase))
      : null;
    if (dup == null) { return WarnLabelHolds(owner, db, db.SaveProduct(edited, source)); }

    var ans = MessageBox.Show(owner,
      $"같은 품목이 이미 등록되어 있습니다:\n\n" +
      $"    {dup.Name}  {dup.Spec}  {dup.Origin}  (단위 {dup.Unit})\n\n" +
      "하나로 합칠까요?\n\n" +
      "[예] — 지금 고치던 품목의 거래·재고 기록이 위 품목으로 이어지고, " +
      "고치던 품목은 목록에서 숨겨집니다.\n" +
      "        이전 자료를 다시 가져올 때도 위 품목으로 연결됩니다. (권장)\n" +
      "[아니오] — 합치지 않고 같은 이름으로 따로 저장합니다.",
      "같은 품목 발견 — 하나로 합치기",
      MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    // Cancel saves nothing and returns 0.
    if (ans == DialogResult.Cancel) { return 0; }
    if (ans == DialogResult.No) { return WarnLabelHolds(owner, db, db.SaveProduct(edited, source)); }
    // This path never calls SaveProduct, so changes made to edited are not written and no label
    // warning is shown; the caller gets dup.Id.
    db.MergeProducts(edited.Id, dup.Id);
    return dup.Id;
  }

  // 저장은 막지 않고, 붙어 있는 라벨이 예전 설정을 그대로 쓰는 이유만 알려 준다.
  static long WarnLabelHolds(IWin32Window owner, AppDb db, long id)
  {
    // LastLabelSyncHolds is read after SaveProduct, and at most five entries are listed.
    if (db.LastLabelSyncHolds.Count > 0 && !SuppressLabelWarningForTest)
    {
      MessageBox.Show(owner,
        "품목은 저장했습니다. 그런데 라벨출력기 품목은 바꾸지 못했습니다:\n\n"
          + string.Join("\n", db.LastLabelSyncHolds.Take(5).Select(x => "· " + x))
          + "\n\n그 라벨은 '확인 필요'로 인쇄를 막아 두었습니다. 라벨출력기 [⚙ 설정]의 품목에서 원산지·중량을 맞춰 저장하면 풀립니다.",
        "라벨 확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    return id;
  }
}
