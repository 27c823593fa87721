using System;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec
{
    // ════════════════════════════════════════════════════════════════
    //  통합 열 너비 표준
    //
    //  열 타입(Date/Number/Text 등)별 기준폭을 정의하고,
    //  헤더 텍스트·열 이름·값 타입으로 열 종류를 추정한다.
    // ════════════════════════════════════════════════════════════════
    internal static class GridWidthStandard
    {
        /// <summary>
        /// Unknown, Fixed and Fit fall to the default arm of Base and get width 0. Every other member
        /// has its own base width there.
        /// </summary>
        internal enum Kind
        {
            Unknown,
            No,
            Date,
            DateTime,
            Item,
            Partner,
            Person,
            Origin,
            Short,
            Tiny,
            Qty,
            Price,
            Amount,
            Memo,
            Status,
            BizNo,
            Phone,
            Barcode,
            Fixed,
            Fit,
            Trace  // 2026-05-20: '이력번호/묶음번호' 전용 (두께감 있는 숫자+하이픈, 190)
        }

        // 2026-05-20: 사용자 검토 확정 기준폭 (◎=확정 / ※=추정 임시값·사용자 확인요망)
        internal static int Base(Kind kind) => kind switch
        {
            Kind.No          => 40,   // 참조용
            Kind.Date        => 90,   // 기존표준유지
            Kind.DateTime    => 130,  // 확정(수정일시)
            Kind.Item        => 200,  // 기존표준유지
            Kind.Partner     => 160,  // ◎확정
            Kind.Person      => 90,   // ◎확정(대표자)
            Kind.Origin      => 80,   // ◎확정(원산지·넉넉함)
            Kind.Short       => 70,   // ※추정(규격)
            Kind.Tiny        => 50,   // ◎확정(단위/등급 모두50으로 검토완료, 참조용)
            Kind.Qty         => 60,   // ◎확정
            Kind.Price       => 80,   // ◎확정
            Kind.Amount      => 95,   // ◎확정(공급가금액·세액·금액 모두 통일)
            Kind.Memo        => 160,  // ◎확정(비고/적요)
            Kind.Status      => 70,   // ※추정(계산서여부 등 짧은 상태값)
            Kind.BizNo       => 110,  // ◎확정(사업자번호)
            Kind.Phone       => 110,  // ※추정(전화/연락처)
            Kind.Barcode     => 120,  // 기존표준유지
            Kind.Trace       => 190,  // 신규: 이력번호/묶음번호(숫자+하이픈, 판매입력이력 기준 190)
            _                => 0
        };

        internal static bool IsNumberKind(Kind kind) =>
            kind is Kind.Qty or Kind.Price or Kind.Amount;

        private static bool Has(string text, params string[] words)
            => words.Any(w => text.Contains(w, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The first matching rule wins, so the order of the checks decides ambiguous headers.
        /// Header rules run first, then column-name rules, then the value type.
        /// </summary>
        internal static Kind Infer(DataGridViewColumn col)
        {
            // 체크/이미지/버튼열은 표준폭 대상 아님
            if (col is DataGridViewCheckBoxColumn || col is DataGridViewImageColumn || col is DataGridViewButtonColumn)
                return Kind.Fixed;

            var headerRaw = col.HeaderText ?? "";
            // Newlines and spaces are removed before matching, so a header such as "거래 일자" is
            // matched as "거래일자".
            var header = headerRaw.Replace("\n", " ").Replace(" ", "").Trim();
            var name = col.Name ?? "";

            // Only an exact match after space removal counts here. "번호" inside a longer header
            // does not.
            if (header is "No" or "NO" or "no" or "번호" or "순번" or "#" or "순")
                return Kind.No;
            if (header.Length > 0)
            {
                // 2026-05-20: 숫자열 판정을 느슨한 '수'가 아니라 '수량/개수/건수'로 확정 (수금 등 오판 방지)
                // 순서 중요: 바코드 > 이력번호 > 코드 > 사업자 > 전화 > 일시 > 일자 > 거래처 > 품목수 > 품목 > 성명 > 비고 > 원산지 > 규격 > 단위 > 수량 > 률/율
                if (Has(header, "바코드")) return Kind.Barcode;
                if (Has(header, "이력번호", "묶음번호")) return Kind.Trace;  // 코드보다 먼저 (이력번호/묶음번호에 코드가 겹치지 않음)
                if (Has(header, "코드")) return Kind.Unknown;                // 품목코드 등 숫자/텍스트 섞여 별도 정책
                if (Has(header, "사업자")) return Kind.BizNo;
                if (Has(header, "전화", "연락처", "휴대", "핸드폰", "팩스")) return Kind.Phone;
                if (Has(header, "일시", "시각", "최종수정", "등록시간", "수정시간")) return Kind.DateTime;
                if (Has(header, "날짜", "일자", "거래일", "최근거래")) return Kind.Date;
                // A header of 3 or more characters ending in "일" counts as a date, for example
                // "등록일". "요일" is excluded, and two-character headers are skipped.
                if (header.Length >= 3 && header.EndsWith("일", System.StringComparison.Ordinal) && !Has(header, "요일"))
                    return Kind.Date;
                // 거래처 > 품목수 > 품목: '수'(느슨한 숫자열 신호)를 최상단에서 제거. '품'을 거래처보다 앞에 두지 않음(거래처 오판 방지)
                if (Has(header, "거래처", "매출처", "매입처", "상호", "업체", "고객", "공급자", "공급받는")) return Kind.Partner;
                // This must stay above the Item check, or "품목수" would match "품목" and get the Item
                // width of 200.
                if (Has(header, "품목수", "전표수", "건수", "거래수", "개수")) return Kind.Qty;   // 조회 합계 count 열: 일반 셀 폭으로 최적화 (여백 과대 방지)
                if (Has(header, "품목", "품명", "상품", "요약")) return Kind.Item;
                if (Has(header, "성명", "이름", "직원", "담당", "대표")) return Kind.Person;
                if (Has(header, "비고", "메모", "적요", "내용", "설명")) return Kind.Memo;
                if (Has(header, "원산지", "산지")) return Kind.Origin;
                if (Has(header, "규격")) return Kind.Short;
                if (Has(header, "단위", "등급")) return Kind.Tiny;
                if (Has(header, "수량", "개수", "건수")) return Kind.Qty;
                if (Has(header, "률", "율")) return Kind.Unknown;   // 이익률/수수료율/가격비율
                // 2026-05-20: '원가' 단독 셀 = 표준폭(80, 기준원가/기초원가/출고 등). 단, '매출원가/매입원가'는 계산식 금액열이라 Amount 유지
                if (Has(header, "매출원가", "매입원가")) return Kind.Amount;
                if (Has(header, "단가", "가격", "원가", "판매가", "매입가")) return Kind.Price;
                // "합" and "액" match almost any total, so earlier and narrower rules must come
                // first.
                if (Has(header, "금액", "합계", "공급가", "부가세", "세액", "잔액", "미수", "미지급",
                       "입금", "출금", "수금", "지급액", "매출액", "매입액", "이익", "합", "액"))
                    return Kind.Amount;
                if (Has(header, "상태", "구분", "종류", "유형", "계산서", "여부")) return Kind.Status;
            }

            if (name == "No" || name == "Seq") return Kind.No;
            // This must stay above the "Date" check, or a name such as "ModifiedDate" would become
            // Date.
            if (Has(name, "Modified", "Updated", "CreatedAt", "UpdatedAt")) return Kind.DateTime;
            if (Has(name, "Date")) return Kind.Date;
            if (Has(name, "Qty", "Quantity")) return Kind.Qty;
            if (Has(name, "Price")) return Kind.Price;
            if (Has(name, "Amount", "Total", "Supply", "Balance")) return Kind.Amount;
            if (Has(name, "Memo", "Note", "Remark")) return Kind.Memo;
            if (Has(name, "Phone", "Tel")) return Kind.Phone;
            if (Has(name, "Barcode")) return Kind.Barcode;

            // Nullable types are unwrapped, so a DateTime? column is treated as DateTime. A null
            // ValueType never matches and ends as Unknown.
            var vt = Nullable.GetUnderlyingType(col.ValueType ?? typeof(object)) ?? col.ValueType;
            if (vt == typeof(System.DateTime)) return Kind.Date;
            return Kind.Unknown;
        }
    }
}
