namespace JalvaTec;

/// <summary>패스 배정 상세 1건(보고 1건과 매입 1건의 만남).</summary>
internal sealed record PassAllocDetail(
    long ReportId,
    string ImportNo,
    string DistId,
    string TxSerial,
    decimal AllocKg);

/// <summary>인사 근태/연차 기록 1건.</summary>
internal sealed record AttendanceRecord(long Id, long EmployeeId,
    string WorkDate, string Status, string Memo);

/// <summary>인사 사원 증명서류(파일 스캔/PDF) 1건.</summary>
internal sealed record HrDocument(long Id, long EmployeeId,
    string DocType, string FileName, string Note, string CreatedAt);

/// <summary>
/// 명함 1건. 만능 입력 폼의 '전체 추출'로 만든 저장 대상 — 회사·이름·직함·전화·
/// 휴대폰·이메일·기타(전화번호부)와 원본 사진 파일명.
/// </summary>
internal sealed record BusinessCard(
    long Id, string Company, string Name, string Title,
    string Phone, string Mobile, string Email, string Memo,
    string ImageFile, string Fax = "", string ImageBack = "",
    string Groups = "");
