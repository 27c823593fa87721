using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JalvaTec;

// 옛 포맷(.xls, BIFF) 통합 문서 리더
// .xls는 바이너리라 직접 읽어야 하므로 여기서 해석:
//   1) 컨테이너: OLE2(Compound File Binary) — 섹터로 나뉜 파일 안에 통합문서가 통째로 들어 있다.
//      통합문서는 FAT 체인으로 이은 /Workbook(BIFF8 이름) 또는 /Book(BIFF5) 스트림 하나다.
//   2) 표: 그 스트림이 BIFF 레코드의 흐름. SST(문자열 표) + 셀 레코드(LABELSST·NUMBER·RK·MULRK·LABEL·FORMULA)만 추린다.
// OLE2 컨테이너 없이 BIFF2 레코드만 이어진 파일도 읽는다. 수식은 저장된 결과값으로 대체된다.
internal static partial class LegacyXlsReader
{
    /// <summary>파일이 BIFF(.xls) 컨테이너(OLE2)인지 — OpenXML(.xlsx)은 PK.. 서명이라 구분된다.</summary>
    public static bool IsLegacyXls(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> sig = stackalloc byte[8];
            if (fs.Read(sig) != 8) return false;
            // OLE2 서명: D0 CF 11 E0 A1 B1 1A E1
            return sig[0] == 0xD0 && sig[1] == 0xCF && sig[2] == 0x11 && sig[3] == 0xE0
                && sig[4] == 0xA1 && sig[5] == 0xB1 && sig[6] == 0x1A && sig[7] == 0xE1;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// 첫 시트 값을 [행[열]] 행렬(0부터)로. 비어 있는 셀은 "".
    /// 모든 행의 열 개수는 같으며, 가장 오른쪽에 있는 셀의 열까지다.
    /// </summary>
    public static List<string[]> Read(string path)
    {
        // RAW BIFF2 — OLE2 컨테이너 없이 BIFF 레코드 흐름 그대로다.
        if (IsRawBiff2(path)) return ParseBiff2(File.ReadAllBytes(path));
        var workbook = ExtractWorkbookStream(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("엑셀(.xls) 안에서 Workbook 스트림을 찾지 못했습니다.");
        return ParseBiff(workbook);
    }

    /// <summary>OLE2 컨테이너 없이 BIFF2 BOF 레코드(종류 0x0009, 길이 4)로 시작하는 파일인지.</summary>
    private static bool IsRawBiff2(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[4];
            return fs.Read(head, 0, 4) == 4 && head[0] == 0x09 && head[1] == 0x00 && head[2] == 0x04 && head[3] == 0x00;
        }
        catch (IOException) { return false; }
    }

    // ── BIFF2 해석 — RAW .xls(OLE2 없이 BIFF2 레코드 흐름).
    //    레코드: [종류2][길이2][본문]. 셀은 INTEGER(0x0002)·NUMBER(0x0003)·LABEL(0x0004)만 읽는다.
    //    셀 본문: 행2·열2·속성3 뒤에 값이 온다.
    private static List<string[]> ParseBiff2(byte[] data)
    {
        var cells = new Dictionary<(int row, int col), string>();
        int maxRow = -1, maxCol = -1;
        var kor = GetKoreanEncoding();

        int i = 0;
        while (i + 4 <= data.Length)
        {
            ushort type = BitConverter.ToUInt16(data, i);
            ushort len = BitConverter.ToUInt16(data, i + 2);
            i += 4;
            if (i + len > data.Length) break;
            int b = i; i += len;
            // INTEGER·NUMBER·LABEL만(그 밖의 레코드는 건너뜀)
            if ((type == 2 || type == 3 || type == 4) && len >= 7)
            {
                ushort r = BitConverter.ToUInt16(data, b), c = BitConverter.ToUInt16(data, b + 2);
                string v;
                if (type == 4)
                {
                    // LABEL: 행2·열2·속성3·글자길이1(8비트) 뒤에 문자열.
                    // 디코딩은 CP949(쓸 수 없으면 UTF-8).
                    byte charLen = data[b + 7];
                    if (b + 8 + charLen > data.Length) continue;
                    v = kor.GetString(data, b + 8, charLen).Trim();
                }
                else if (type == 3)
                {
                    // NUMBER: 행2·열2·속성3·double 8
                    if (len < 15) continue;
                    v = NumText(BitConverter.ToDouble(data, b + 7));
                }
                else
                {
                    // INTEGER: 행2·열2·속성3·부호 없는 정수 2
                    if (len < 9) continue;
                    v = BitConverter.ToUInt16(data, b + 7).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                cells[(r, c)] = v;
                if (r > maxRow) maxRow = r;
                if (c > maxCol) maxCol = c;
            }
        }
        var rows = new List<string[]>(Math.Max(0, maxRow + 1));
        for (int r = 0; r <= maxRow; r++)
        {
            var row = new string[maxCol + 1];
            for (int c = 0; c <= maxCol; c++) row[c] = cells.GetValueOrDefault((r, c), "");
            rows.Add(row);
        }
        return rows;
    }

    // BIFF2 LABEL 문자열 코드페이지 — 한국어 엑셀 관례대로 CP949, 쓸 수 없으면 UTF-8.
    private static Encoding GetKoreanEncoding()
    {
        try { return Encoding.GetEncoding(949); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException) { return Encoding.UTF8; }
    }

    // ── OLE2(CFB) 컨테이너에서 Workbook/Book 스트림을 꺼낸다 ──
    private static byte[] ExtractWorkbookStream(byte[] file)
    {
        if (file.Length < 512) return null;
        int sectorShift = BitConverter.ToUInt16(file, 30);
        int miniSectorShift = BitConverter.ToUInt16(file, 32);
        if (sectorShift > 30 || miniSectorShift > 30) return null;
        int sectorSize = 1 << sectorShift;                                // 보통 512
        int miniSectorSize = 1 << miniSectorShift;                        // 보통 64
        long totalSectors = (file.Length - 512L) / sectorSize;
        int dirStart = BitConverter.ToInt32(file, 48);
        uint miniCutoff = BitConverter.ToUInt32(file, 56);
        int miniFatStart = BitConverter.ToInt32(file, 60);
        int difatStart = BitConverter.ToInt32(file, 68);
        int numDifatSectors = BitConverter.ToInt32(file, 72);

        // 1) FAT 섹터 번호 모으기: 헤더 안의 109칸 + DIFAT 체인(크면)
        var fatSectorNumbers = new List<int>();
        for (int i = 0; i < 109; i++)
        {
            int s = BitConverter.ToInt32(file, 76 + i * 4);
            if (s >= 0) fatSectorNumbers.Add(s); else break;
        }
        int ds = difatStart;
        var difatSeen = new HashSet<int>();
        for (int g = 0; g < numDifatSectors && Ok(ds) && difatSeen.Add(ds); g++)
        {
            int off = Off(ds);
            int per = sectorSize / 4 - 1;          // 마지막 칸은 다음 DIFAT 섹터 번호
            for (int k = 0; k < per; k++)
            {
                int s = BitConverter.ToInt32(file, off + k * 4);
                if (s >= 0) fatSectorNumbers.Add(s);
            }
            ds = BitConverter.ToInt32(file, off + per * 4);
        }

        // 2) FAT 읽기
        var fat = new List<int>();
        foreach (int fs in fatSectorNumbers)
        {
            if (fat.Count >= totalSectors) break;   // 파일 안 섹터 수만큼이면 충분
            if (!Ok(fs)) continue;
            int off = Off(fs);
            for (int k = 0; k < sectorSize / 4; k++) fat.Add(BitConverter.ToInt32(file, off + k * 4));
        }

        // 3) MiniFAT 읽기
        var miniFat = new List<int>();
        {
            int m = miniFatStart;
            int guard = 0;
            var miniFatSeen = new HashSet<int>();
            while (m >= 0 && Ok(m) && miniFatSeen.Add(m) && guard++ < 100000)
            {
                int off = Off(m);
                for (int k = 0; k < sectorSize / 4; k++) miniFat.Add(BitConverter.ToInt32(file, off + k * 4));
                m = m < fat.Count ? fat[m] : -1;
            }
        }

        // 4) 디렉터리(128바이트 항목) 읽기
        byte[] dir = ReadChain(dirStart, 0, false, null, miniFat);
        byte[] miniStream = null;
        var entries = new List<(string name, int start, long size, byte type)>();
        for (int p = 0; p + 128 <= dir.Length; p += 128)
        {
            ushort nameLen = BitConverter.ToUInt16(dir, p + 64);
            if (nameLen < 2 || nameLen > 64) continue;
            string nm = Encoding.Unicode.GetString(dir, p, nameLen - 2);
            byte type = dir[p + 66];
            int start = BitConverter.ToInt32(dir, p + 116);
            long size = BitConverter.ToInt64(dir, p + 120);
            entries.Add((nm, start, size, type));
        }
        // 미니스트림(루트 항목, type 5) 먼저 확보 — 작은 Workbook은 여기 들어 있다
        var root = entries.FirstOrDefault(e => e.type == 5);
        if (root.type == 5 && root.size > 0)
            miniStream = ReadChain(root.start, root.size, false, null, miniFat);

        foreach (string name in new[] { "Workbook", "Book" })
        {
            var e = entries.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.Ordinal) && x.type == 2);
            if (e.name == null || e.size <= 0) continue;
            return e.size >= miniCutoff
                ? ReadChain(e.start, e.size, false, null, miniFat)        // 큰 스트림 → 일반 FAT 체인
                : ReadChain(e.start, e.size, true, miniStream, miniFat);  // 작은 스트림 → 미니스트림 체인
        }
        return null;

        int Off(int sector) => (int)(512L + (long)sector * sectorSize);   // CFB: 데이터 섹터0은 파일 512바이트 뒤부터
        bool Ok(int sector) => sector >= 0 && 512L + (long)sector * sectorSize + sectorSize <= file.Length;

        byte[] ReadChain(int start, long size, bool mini, byte[] miniStream, List<int> miniFat)
        {
            int unit = mini ? miniSectorSize : sectorSize;
            using var ms = new MemoryStream();
            int sector = start;
            int guard = 0;
            var chain = mini ? miniFat : fat;
            var seen = new HashSet<int>();
            while (sector >= 0 && seen.Add(sector) && guard++ < 1_000_000)
            {
                if (size > 0 && ms.Length >= size) break;
                if (mini)
                {
                    long off = (long)sector * miniSectorSize;
                    if (miniStream == null || off + unit > miniStream.Length) break;
                    ms.Write(miniStream, (int)off, unit);
                }
                else
                {
                    if (!Ok(sector)) break;
                    ms.Write(file, Off(sector), unit);
                }
                if (sector >= chain.Count) break;
                sector = chain[sector];
            }
            byte[] data = ms.ToArray();
            return size > 0 && size < data.Length ? data[..(int)size] : data;
        }
    }

    // ── BIFF 레코드 흐름에서 첫 시트의 셀만 추림 ──
    private static List<string[]> ParseBiff(byte[] wb)
    {
        var sst = new List<string>();
        var cells = new Dictionary<(int row, int col), string>();
        int maxRow = -1, maxCol = -1;
        int sheetStarted = 0;  // 첫 시트(BOF 0x0010 워크시트)만

        void Put(int row, int col, string value)
        {
            if (sheetStarted > 1) return;          // 다음 시트는 무시
            cells[(row, col)] = value;
            if (row > maxRow) maxRow = row;
            if (col > maxCol) maxCol = col;
        }

        int i = 0;
        while (i + 4 <= wb.Length)
        {
            ushort type = BitConverter.ToUInt16(wb, i);
            ushort len = BitConverter.ToUInt16(wb, i + 2);
            int d = i + 4;
            if (d + len > wb.Length) break;
            switch (type)
            {
                case 0x0809: // BOF
                    if (len >= 4)
                    {
                        ushort dt = BitConverter.ToUInt16(wb, d + 2);
                        if (dt == 0x0010) sheetStarted++;
                    }
                    break;
                case 0x00FC: // SST
                    ParseSst(wb, i, sst);
                    break;
                case 0x00FD: // LABELSST: row(2) col(2) xf(2) sstIndex(4)
                    if (len >= 10)
                    {
                        int idx = BitConverter.ToInt32(wb, d + 6);
                        Put(BitConverter.ToUInt16(wb, d), BitConverter.ToUInt16(wb, d + 2),
                            idx >= 0 && idx < sst.Count ? sst[idx] : "");
                    }
                    break;
                case 0x0204: // LABEL: row col xf 문자열
                    if (len >= 8)
                    {
                        int row = BitConverter.ToUInt16(wb, d), col = BitConverter.ToUInt16(wb, d + 2);
                        Put(row, col, ReadUnicodeString(wb, d + 6, out _));
                    }
                    break;
                case 0x0203: // NUMBER: row col xf double
                    if (len >= 14)
                    {
                        double v = BitConverter.ToDouble(wb, d + 6);
                        Put(BitConverter.ToUInt16(wb, d), BitConverter.ToUInt16(wb, d + 2), NumText(v));
                    }
                    break;
                case 0x027E: // RK: row col xf rk(4)
                    if (len >= 10)
                    {
                        double v = DecodeRk(BitConverter.ToInt32(wb, d + 6));
                        Put(BitConverter.ToUInt16(wb, d), BitConverter.ToUInt16(wb, d + 2), NumText(v));
                    }
                    break;
                case 0x00BD: // MULRK: row firstCol xfRk*n lastCol(2)
                    if (len >= 6)
                    {
                        int row = BitConverter.ToUInt16(wb, d), firstCol = BitConverter.ToUInt16(wb, d + 2);
                        int nPairs = (len - 6) / 6;
                        for (int k = 0; k < nPairs; k++)
                        {
                            double v = DecodeRk(BitConverter.ToInt32(wb, d + 4 + k * 6 + 2));
                            Put(row, firstCol + k, NumText(v));
                        }
                    }
                    break;
                case 0x0006: // FORMULA: 캐시된 값(문자열이면 뒤에 STRING 레코드가 온다)
                    if (len >= 20)
                    {
                        int row = BitConverter.ToUInt16(wb, d), col = BitConverter.ToUInt16(wb, d + 2);
                        if (wb[d + 12] == 0xFF && wb[d + 13] == 0xFF)
                        {
                            if (wb[d + 6] == 0) // 문자열이 곧 뒤따른다(STRING 레코드)
                            {
                                int next = i + 4 + len;
                                if (next + 4 <= wb.Length && BitConverter.ToUInt16(wb, next) == 0x0207)
                                    Put(row, col, ReadUnicodeString(wb, next + 4, out _));
                            }
                        }
                        else Put(row, col, NumText(BitConverter.ToDouble(wb, d + 6)));
                    }
                    break;
            }
            i = d + len;
        }

        var rows = new List<string[]>();
        for (int r = 0; r <= maxRow; r++)
        {
            var row = new string[maxCol + 1];
            for (int c = 0; c <= maxCol; c++) row[c] = cells.TryGetValue((r, c), out var v) ? v : "";
            rows.Add(row);
        }
        return rows;
    }

    // SST 레코드 해석(CONTINUE 포함) — 유니코드 문자열은 "문자(2바이트)·0(압축 8비트)" 구조
    private static void ParseSst(byte[] wb, int sstPos, List<string> sst)
    {
        // SST + CONTINUE 조각을 연결하여 단일 바이트열로 본다.
        // 단, CONTINUE는 문자열 도중에 끊길 수 있어(글자 방식 비트가 바뀜) 조각 경계를 기록해 처리한다.
        var pieces = new List<(int pos, int len)>();
        ushort firstLen = BitConverter.ToUInt16(wb, sstPos + 2);
        pieces.Add((sstPos + 4, firstLen));
        int p = sstPos + 4 + firstLen;
        while (p + 4 <= wb.Length && BitConverter.ToUInt16(wb, p) == 0x003C)
        {
            ushort len = BitConverter.ToUInt16(wb, p + 2);
            pieces.Add((p + 4, len));
            p += 4 + len;
        }
        var all = new List<byte>();
        var breaks = new List<int>();   // all에서 "여기가 CONTINUE 경계"인 오프셋
        foreach (var pc in pieces)
        {
            if (all.Count > 0) breaks.Add(all.Count);
            for (int k = 0; k < pc.len && pc.pos + k < wb.Length; k++) all.Add(wb[pc.pos + k]);
        }
        byte[] b = all.ToArray();
        if (b.Length < 8) return;
        int total = BitConverter.ToInt32(b, 4);
        int off = 8;
        for (int n = 0; n < total && off + 3 <= b.Length; n++)
        {
            ushort cch = BitConverter.ToUInt16(b, off);
            byte flags = b[off + 2];
            off += 3;
            bool wide = (flags & 0x01) != 0;
            bool rich = (flags & 0x08) != 0;
            bool far = (flags & 0x04) != 0;
            int cRun = 0, cbExt = 0;
            if (rich && off + 2 <= b.Length) { cRun = BitConverter.ToUInt16(b, off); off += 2; }
            if (far && off + 4 <= b.Length) { cbExt = BitConverter.ToInt32(b, off); off += 4; }
            // 문자열 본문 — CONTINUE 경계를 넘을 때 "첫 바이트에 다시 읽히는 0x00/0x01 = 새 글자 방식"
            var sb = new StringBuilder(cch);
            int consumed = 0;
            bool curWide = wide;
            while (consumed < cch && off < b.Length)
            {
                if (breaks.Contains(off))
                {
                    curWide = (b[off] & 0x01) != 0;   // 경계 첫 바이트 = 새 조각의 글자 방식
                    off++;
                    breaks.Remove(off - 1);
                    continue;
                }
                if (curWide)
                {
                    if (off + 2 > b.Length) break;     // 문자는 항상 2바이트이므로
                    sb.Append((char)BitConverter.ToUInt16(b, off));
                    off += 2;
                }
                else
                {
                    sb.Append((char)b[off]);
                    off++;
                }
                consumed++;
            }
            off += cRun * 4 + cbExt;
            sst.Add(sb.ToString());
        }
    }

    // 글자열(BIFF8) 해석: len(2) flags(1) [..] chars — 소모 바이트 수를 out으로 돌려준다
    private static string ReadUnicodeString(byte[] b, int off, out int consumed)
    {
        int start = off;
        if (off + 3 > b.Length) { consumed = 0; return ""; }
        ushort cch = BitConverter.ToUInt16(b, off);
        byte flags = b[off + 2];
        off += 3;
        bool wide = (flags & 0x01) != 0;
        if ((flags & 0x08) != 0) off += 2;
        if ((flags & 0x04) != 0) off += 4;
        var sb = new StringBuilder(cch);
        for (int k = 0; k < cch; k++)
        {
            if (wide)
            {
                if (off + 2 > b.Length) break;
                sb.Append((char)BitConverter.ToUInt16(b, off)); off += 2;
            }
            else
            {
                if (off >= b.Length) break;
                sb.Append((char)b[off]); off++;
            }
        }
        consumed = off - start;
        return sb.ToString();
    }

    // RK 숫자 디코딩: 비트0 = ÷100, 비트1 = 정수 표현(>>2), 아니면 상위30비트로 만든 double
    private static double DecodeRk(int rk)
    {
        double v = (rk & 0x02) != 0 ? (rk >> 2) : BitConverter.Int64BitsToDouble((long)((uint)(rk & ~0x03)) << 32);
        return (rk & 0x01) != 0 ? v / 100d : v;
    }

    // 숫자를 보기 좋은 문자열로: 정수는 정수 표현, 아니면 일반 표현
    private static string NumText(double v) =>
        Math.Abs(v - Math.Round(v)) < 1e-9
            ? ((long)Math.Round(v)).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
}
