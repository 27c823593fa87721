/*
 * Keeps voice-device settings and imported call recordings under a root directory, with a SQLite
 * database there holding one settings row as JSON and a recordings table. The constructor creates
 * the directory and both tables, so the other methods can assume they exist. Each method opens and
 * disposes its own connection through Open. ImportRecording stages a copy of a WAV file, validates
 * it with ReadPcmMinutes, stores it under its SHA-256 hash and adds a row marked
 * WAITING_ACTIVATION. NormalizePhone reduces numbers to comparable digit strings, which
 * MatchPartners uses to find active partners for a caller number.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed record VoiceDeviceSettings(string Model, string Host, string Extension, string PurchaseExtension);

internal sealed record VoiceRecording(
    string Id,
    string FileName,
    string Type,
    double Minutes,
    string Status,
    string ReceivedAt);

internal sealed class VoicePreparationStore
{
    private readonly string _root;
    private readonly string _connectionString;

    public VoicePreparationStore(string root)
    {
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(_root, "voice.db") }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The CHECK(id=1) limits settings to a single row. A recording's id is the hash of its
        // contents, so importing the same audio twice hits the same primary key.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS settings (id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS recordings (
              id TEXT PRIMARY KEY, filename TEXT NOT NULL, type TEXT NOT NULL,
              minutes REAL NOT NULL, status TEXT NOT NULL, received_at TEXT NOT NULL);
            """;
        command.ExecuteNonQuery();
    }

    public VoiceDeviceSettings LoadSettings()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM settings WHERE id=1";
        // A missing row, or JSON that deserializes to null, falls back to the first accepted model
        // with an empty host and empty extensions.
        return command.ExecuteScalar() is string value
            ? JsonSerializer.Deserialize<VoiceDeviceSettings>(value) ?? new("UCM6104 (시험용)", "", "", "")
            : new("UCM6104 (시험용)", "", "", "");
    }

    public void SaveSettings(VoiceDeviceSettings settings)
    {
        if (settings.Model is not "UCM6104 (시험용)" and not "UCM6300 계열 (향후 검증)")
            throw new ArgumentException("지원할 장비 구분을 선택하세요.");
        // An empty host is allowed. A non-empty host is rejected if it is longer than 253
        // characters or if Uri.CheckHostName cannot classify it as a DNS name or an IP address.
        if (settings.Host.Length > 253 || settings.Host.Length > 0 && Uri.CheckHostName(settings.Host) == UriHostNameType.Unknown)
            throw new ArgumentException("PBX 주소는 IP 또는 호스트명만 입력하세요. 포트·경로·비밀번호는 넣지 않습니다.");
        // Both extensions may be empty. Otherwise they may hold only ASCII digits, up to 16 of
        // them.
        foreach (var extension in new[] { settings.Extension, settings.PurchaseExtension })
            if (extension.Length > 16 || extension.Any(c => c is < '0' or > '9'))
                throw new ArgumentException("내선은 숫자 16자리 이내로 입력하세요.");
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO settings VALUES(1,$json) ON CONFLICT(id) DO UPDATE SET json=excluded.json";
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(settings));
        command.ExecuteNonQuery();
    }

    public static string NormalizePhone(string value)
    {
        var text = value.Trim();
        // Any character other than digits, space, parentheses, plus or hyphen invalidates the
        // whole number. The empty string is the invalid result.
        if (text.Any(c => c is not (>= '0' and <= '9' or ' ' or '(' or ')' or '+' or '-'))) return "";
        var digits = new string(text.Where(c => c is >= '0' and <= '9').ToArray());
        if (text.StartsWith("+82", StringComparison.Ordinal))
        {
            // For example, "+82 10-1234-5678" yields the digits "821012345678". Dropping "82"
            // leaves "1012345678", and adding the leading zero gives "01012345678".
            digits = digits[2..];
            if (!digits.StartsWith('0')) digits = "0" + digits;
        }
        // Results shorter than 8 or longer than 12 digits also become the empty string.
        return digits.Length is >= 8 and <= 12 ? digits : "";
    }

    public static List<Partner> MatchPartners(IEnumerable<Partner> partners, string number)
    {
        var normalized = NormalizePhone(number);
        // An invalid caller number returns no matches. Without this, partners whose phone numbers
        // also normalize to empty would match.
        return normalized.Length == 0 ? [] : partners.Where(p => p.IsActive && (NormalizePhone(p.Phone) == normalized || NormalizePhone(p.Mobile) == normalized)).ToList();
    }

    public List<VoiceRecording> ListRecordings()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // received_at is stored as a UTC round-trip ("O") string, so sorting the text sorts by
        // time. Only the newest 500 rows are returned.
        command.CommandText = "SELECT id,filename,type,minutes,status,received_at FROM recordings ORDER BY received_at DESC LIMIT 500";
        using var reader = command.ExecuteReader();
        var result = new List<VoiceRecording>();
        while (reader.Read()) result.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetDouble(3), reader.GetString(4), reader.GetString(5)));
        return result;
    }

    public bool ImportRecording(string source, string type)
    {
        if (type is not ("PURCHASE_RECEIPT" or "SALES_ORDER" or "UNKNOWN"))
            throw new ArgumentException("통화 유형을 선택하세요.");
        // The staging file sits in the root directory beside the final destination.
        var staged = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size limit is checked before any bytes are copied.
                if (input.Length > 100L * 1024 * 1024)
                    throw new InvalidDataException("파일은 100MB 이하만 등록할 수 있습니다.");
                using var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                input.CopyTo(output);
                // The copy is flushed to disk before it is validated, hashed and moved.
                output.Flush(flushToDisk: true);
            }
            // Validation runs on the staged copy, so a bad file throws here and the finally block
            // removes the copy.
            var minutes = ReadPcmMinutes(staged);
            string id;
            // The id is the uppercase hex SHA-256 of the contents, so identical recordings share
            // one file name and one row id.
            using (var imported = File.OpenRead(staged)) id = Convert.ToHexString(SHA256.HashData(imported));
            var destination = Path.Combine(_root, id + ".wav");
            try
            {
                // If the destination already exists, the catch below re-hashes that file. A
                // matching hash means this import is a duplicate. A different hash throws.
                File.Move(staged, destination, overwrite: false);
            }
            catch (IOException) when (File.Exists(destination))
            {
                using var existing = File.OpenRead(destination);
                if (Convert.ToHexString(SHA256.HashData(existing)) != id)
                    throw new InvalidDataException("기존 보관 파일이 손상되었습니다. 원본은 삭제하지 마세요.");
            }
            using var connection = Open();
            using var command = connection.CreateCommand();
            // INSERT OR IGNORE keeps the earlier row for a duplicate id. In that case
            // ExecuteNonQuery returns 0, so the method returns false.
            command.CommandText = "INSERT OR IGNORE INTO recordings VALUES($id,$name,$type,$minutes,'WAITING_ACTIVATION',$at)";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$name", Path.GetFileName(source));
            command.Parameters.AddWithValue("$type", type);
            command.Parameters.AddWithValue("$minutes", minutes);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            return command.ExecuteNonQuery() == 1;
        }
        finally
        {
            // The staging file is deleted on every path. After a successful move it no longer
            // exists.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    public static double ReadPcmMinutes(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII);
        string Tag() => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
        if (stream.Length < 44 || Tag() != "RIFF") throw new InvalidDataException("정상 WAV 파일이 아닙니다.");
        // The RIFF size field counts the bytes after the first 8. The declared total must
        // therefore equal the file length, which rejects a truncated file.
        long declared = 8 + reader.ReadUInt32();
        if (declared != stream.Length || Tag() != "WAVE") throw new InvalidDataException("녹음 파일이 완성되지 않았거나 손상되었습니다.");
        uint byteRate = 0;
        long dataSize = 0;
        bool foundFormat = false, foundData = false;
        ushort blockAlign = 0;
        // Each chunk has a 4-byte tag, a 4-byte size and a payload padded to an even length. For
        // example, a chunk of size 7 advances 8 bytes past its header.
        while (stream.Position + 8 <= declared)
        {
            var tag = Tag();
            uint size = reader.ReadUInt32();
            long next = stream.Position + size + (size & 1);
            if (next > declared) throw new InvalidDataException("WAV 데이터 길이가 올바르지 않습니다.");
            if (tag == "fmt ")
            {
                if (foundFormat || size < 16) throw new InvalidDataException("WAV 형식 정보가 올바르지 않습니다.");
                var format = reader.ReadUInt16(); var channels = reader.ReadUInt16(); var sample = reader.ReadUInt32();
                byteRate = reader.ReadUInt32(); blockAlign = reader.ReadUInt16(); var bits = reader.ReadUInt16();
                // As a worked case, 8000 Hz mono needs blockAlign 2 and byteRate 16000.
                if (format != 1 || channels is < 1 or > 2 || bits != 16 || sample is < 8000 or > 48000 || blockAlign != channels * 2 || byteRate != sample * blockAlign)
                    throw new InvalidDataException("준비 버전은 16bit PCM WAV(모노/스테레오, 8~48kHz)만 지원합니다. 원본을 보존하고 복사본을 변환하세요.");
                foundFormat = true;
            }
            else if (tag == "data") { if (foundData) throw new InvalidDataException("여러 데이터 구간 WAV는 아직 지원하지 않습니다."); foundData = true; dataSize = size; }
            // Seeking to next skips any extra fmt bytes and any unknown chunks.
            stream.Position = next;
        }
        // The chunk walk must end exactly at the declared length, and the data must be whole
        // sample frames.
        if (stream.Position != declared || !foundFormat || !foundData || dataSize <= 0 || dataSize % blockAlign != 0)
            throw new InvalidDataException("음성 데이터가 없거나 불완전합니다.");
        // For example, 960000 data bytes at a byteRate of 16000 gives 60 seconds, which is 1
        // minute.
        var minutes = (double)dataSize / byteRate / 60;
        if (minutes > 30) throw new InvalidDataException("시험 녹음은 한 파일당 30분 이하로 등록하세요.");
        return minutes;
    }

    private SqliteConnection Open()
    {
        // The caller owns the returned open connection and must dispose it.
        var connection = new SqliteConnection(_connectionString); connection.Open(); return connection;
    }
}
