/*
 * Writes a one-sheet workbook as a zip of the minimal Open XML parts: content types,
 * relationships, workbook, styles and sheet1. Rows are gathered in a StringBuilder, and the sheet
 * is written as the last entry. Numbers go in as plain values; dates and everything else go in as
 * inline strings. Null and empty values leave no cell at all. Small helpers turn column indexes
 * into letters, clean the sheet name and escape XML text.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 시트 하나짜리 엑셀(xlsx) 파일을 쓴다. 숫자는 숫자 칸, 날짜는 yyyy-MM-dd 글, 나머지는 글 칸.
/// forceTextCells면 글 칸에 '텍스트' 서식을 걸어 엑셀이 0으로 시작하는 번호 등을 숫자로 바꾸지 않게 한다.
/// </summary>
internal static class MiniXlsx
{
    internal static void Write(string path, string sheetName, IEnumerable<object?[]> rows, bool forceTextCells)
    {
        // Creates the target folder first; a bare file name resolves to the current folder, which
        // already exists.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // FileMode.Create replaces any existing file at the path.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        Entry(zip, "[Content_Types].xml", """
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/><Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/></Types>
            """);
        Entry(zip, "_rels/.rels", """
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>
            """);
        Entry(zip, "xl/_rels/workbook.xml.rels", """
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>
            """);
        Entry(zip, "xl/workbook.xml", $"""
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="{Xml(SheetName(sheetName))}" sheetId="1" r:id="rId1"/></sheets></workbook>
            """);
        // Style 1 is the text number format (@).
        Entry(zip, "xl/styles.xml", """
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <styleSheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><fonts count="1"><font><sz val="11"/><name val="맑은 고딕"/></font></fonts><fills count="2"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill></fills><borders count="1"><border/></borders><cellStyleXfs count="1"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/></cellStyleXfs><cellXfs count="2"><xf numFmtId="0" fontId="0" fillId="0" borderId="0" xfId="0"/><xf numFmtId="49" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/></cellXfs></styleSheet>
            """);
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        var r = 0;
        foreach (var row in rows)
        {
            r++;
            sheet.Append("<row r=\"").Append(r).Append("\">");
            // A null row still writes an empty row element, so the rows after it keep row numbers
            // that match their position in the input.
            for (var c = 0; c < (row?.Length ?? 0); c++)
            {
                var value = row![c];
                // Because c keeps counting past a skipped cell, the next value still gets its own
                // column letter.
                if (value is null) continue;
                var cellRef = Column(c) + r.ToString(CultureInfo.InvariantCulture);
                // Numbers are written in the invariant culture, so 1234.5 appears as "1234.5" even
                // where the local decimal separator is a comma. The text style is not applied to
                // them.
                if (value is int or long or short or byte or decimal or double or float)
                {
                    var number = Convert.ToString(value, CultureInfo.InvariantCulture);
                    sheet.Append("<c r=\"").Append(cellRef).Append("\"><v>").Append(number).Append("</v></c>");
                    continue;
                }
                // A DateTime at midnight prints only the date. One at 14:05 also gets " 14:05"
                // appended.
                var text = value is DateTime d
                    ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                if (text.Length == 0) continue;
                // s="1" refers to the second cellXfs entry, number format 49, which is Excel's
                // text format.
                sheet.Append("<c r=\"").Append(cellRef).Append(forceTextCells ? "\" s=\"1\"" : "\"")
                    .Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(Xml(text)).Append("</t></is></c>");
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");
        Entry(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
    }

    private static void Entry(ZipArchive zip, string name, string content)
    {
        // Writes UTF-8 without a BOM. Trim makes the XML declaration the first characters of each
        // part.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(content.Trim());
    }

    /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
    private static string Column(int index)
    {
        var name = "";
        // Works like bijective base 26. For example, index 27 gives n = 28, which yields 'B' and
        // then 'A', so the result is "AB".
        for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>엑셀 시트 이름: 31자까지, : \ / ? * [ ] 는 뺀다.</summary>
    private static string SheetName(string name)
    {
        // Forbidden characters are removed before the length check, and a name left empty becomes
        // "Sheet1".
        var clean = new string((name ?? "").Where(ch => ch is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray()).Trim();
        if (clean.Length == 0) clean = "Sheet1";
        return clean.Length > 31 ? clean.Substring(0, 31) : clean;
    }

    /// <summary>
    /// Control characters other than tab, CR and LF are dropped because XML 1.0 cannot hold them.
    /// SecurityElement.Escape then escapes &amp;, &lt;, &gt;, quote and apostrophe.
    /// </summary>
    private static string Xml(string text) =>
        SecurityElement.Escape(new string(text.Where(ch => ch is '\t' or '\n' or '\r' || ch >= ' ').ToArray())) ?? "";
}
