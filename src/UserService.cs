/*
 * Stores login accounts in the settings store under user.{id}.password_hash, .role and
 * .display_name, and checks and sets passwords there. The built-in default account is accepted
 * only while DefaultLoginAllowed holds. That stops for good once an account whose role is empty or
 * admin has a non-default password. A legacy SHA-256 hex hash that matches at login is rewritten
 * as PBKDF2. SetPassword always validates before hashing, and ResetByOperator goes through it. A
 * remembered login password, kept as Base64 under login.saved_password, is updated or cleared when
 * a password changes.
 */
namespace JalvaTec;

using System.Security.Cryptography;
using System.Text;

/// <summary>로그인 계정과 비밀번호를 설정 저장소에서 다룬다.</summary>
internal static class UserService
{
    public const string DefaultUser = "admin";

    /// <summary>처음 비밀번호. 실관리자 비밀번호가 정해지면 더는 받지 않는다.</summary>
    public const string DefaultPassword = "admin1234";

    /// <summary>첫 사용자 권한.</summary>
    public const string AdminRole = "관리자";

    /// <summary>값이 "1"이면 기본 계정(admin/admin1234) 로그인은 다시 살아나지 않는다.</summary>
    public const string RetiredKey = "auth.default_retired";

    /// <summary>새 비밀번호의 최소 길이.</summary>
    public const int MinPasswordLength = 6;

    /// <summary>값 "1"이면(실관리자가 있을 때) 로그인을 요구한다.</summary>
    public const string LoginRequiredKey = "login.required";

    /// <summary>앞에 붙으면 새 방식(PBKDF2-HMAC-SHA256), 없으면 기존 DB의 UPPER(HEX(SHA256("JalvaTec|"||PIN))).</summary>
    private const string Pbkdf2Prefix = "pbkdf2$";
    /// <summary>
    /// Written into every new hash. CheckHash reads the count back from the stored string, so
    /// changing this value affects only hashes created afterwards.
    /// </summary>
    private const int Pbkdf2Iterations = 100000;

    /// <summary>처음 비밀번호로 들어온 경우는 통과시키지 않는다.</summary>
    public static bool Verify(AppDb db, string username, string password, out string role)
        => Verify(db, username, password, out role, out var mustChange) && !mustChange;

    /// <summary>
    /// 아이디와 비밀번호를 확인한다. mustChange는 "처음 비밀번호로 들어왔다"는 사실을 알리는 값이다.
    /// 기존 방식으로 저장된 해시는 로그인에 성공하면 새 방식으로 옮긴다.
    /// </summary>
    public static bool Verify(AppDb db, string username, string password, out string role, out bool mustChange)
    {
        // Both out values are set before any return. An account with no saved role reports the
        // admin role.
        role = AdminRole;
        mustChange = false;
        // Only the username is trimmed. A password with surrounding spaces is compared as typed.
        username = username.Trim();
        if (username.Length == 0 || password.Length == 0) return false;
        // The default password is checked before any stored hash is read, so it can never match a
        // real account's hash. It works only for DefaultUser while still allowed, and it sets
        // mustChange, which the shorter overload turns into a rejection.
        if (password == DefaultPassword)
        {
            if (username != DefaultUser || !DefaultLoginAllowed(db)) return false;
            mustChange = true;
            return true;
        }
        var stored = db.GetSetting($"user.{username}.password_hash", "");
        // An unknown user has an empty stored value and is rejected here.
        if (stored.Length == 0 || !CheckHash(stored, password)) return false;
        // Only legacy-format hashes lack the prefix, so they are migrated once, on the first
        // successful login.
        if (!stored.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
        {
            db.SaveSetting($"user.{username}.password_hash", Hash(password));
            db.LogActivity("시스템", "비밀번호 저장 방식 변경",
                $"'{username}' 비밀번호를 안전한 저장 방식으로 옮김");
        }
        var savedRole = db.GetSetting($"user.{username}.role", "");
        if (savedRole.Length > 0) role = savedRole;
        return true;
    }

    /// <summary>
    /// 기본 비밀번호(admin/admin1234)로의 로그인을 살려 둘 것인지.
    /// 이미 막혔으면 그대로 막고, 실관리자 계정이 있으면 RetiredKey를 켜고 막는다.
    /// </summary>
    public static bool DefaultLoginAllowed(AppDb db)
    {
        if (db.GetSetting(RetiredKey, "") == "1") return false;
        // This is a side effect of a check. Once a real admin exists, the retired flag is stored,
        // so deleting that account later does not reopen default login.
        if (HasRealAdmin(db)) { db.SaveSetting(RetiredKey, "1"); return false; }
        return true;
    }

    /// <summary>
    /// 역할이 비어 있거나 관리자인 계정 가운데 기본 비밀번호가 아닌 비밀번호를 가진 계정이 있는가.
    /// </summary>
    public static bool HasRealAdmin(AppDb db)
    {
        foreach (var u in UserIds(db))
        {
            var r = db.GetSetting($"user.{u}.role", "");
            // A non-empty role other than admin is skipped, while an empty role counts as an admin
            // candidate.
            if (r.Length > 0 && r != AdminRole) continue;
            var h = db.GetSetting($"user.{u}.password_hash", "");
            // An account whose hash still matches the default password does not count. Each
            // candidate costs one PBKDF2 run for new-format hashes.
            if (h.Length > 0 && !CheckHash(h, DefaultPassword)) return true;
        }
        return false;
    }

    /// <summary>
    /// 로그인 요구 표시. 설정값이 "1"이고 실관리자 계정이 있을 때만 참이다.
    /// </summary>
    public static bool LoginRequired(AppDb db) => db.GetSetting(LoginRequiredKey, "") == "1" && HasRealAdmin(db);

    /// <summary>관리자 후보(역할이 비어 있거나 관리자인 계정).</summary>
    public static List<string> AdminIds(AppDb db)
        => UserIds(db).Where(u => { var r = db.GetSetting($"user.{u}.role", ""); return r.Length == 0 || r == AdminRole; }).ToList();

    /// <summary>
    /// 저장된 로그인 아이디가 관리자 후보면 그대로, 아니면 실비밀번호 계정 → admin → 첫 후보 순으로 고른다.
    /// </summary>
    public static string AdminAccount(AppDb db)
    {
        var ids = AdminIds(db);
        var saved = db.GetSetting("login.saved_username", "").Trim();
        if (saved.Length > 0 && ids.Contains(saved)) return saved;
        // Fallback order, for example: with no saved id and candidates [admin, kim], where only
        // kim has a real password, the result is kim. If neither has one, it is admin. With no
        // candidates at all, DefaultUser is still returned.
        return ids.FirstOrDefault(u => { var h = db.GetSetting($"user.{u}.password_hash", ""); return h.Length > 0 && !CheckHash(h, DefaultPassword); })
            ?? (ids.Contains(DefaultUser) ? DefaultUser : ids.FirstOrDefault() ?? DefaultUser);
    }

    /// <summary>password_hash가 저장된 계정 ID(목록).</summary>
    public static List<string> UserIds(AppDb db)
    {
        // The key "user.kim.password_hash" is sliced from index 5 up to the suffix, giving "kim".
        // The length check drops the key whose id would be empty, and ids containing dots stay
        // whole.
        return [.. db.GetSettingKeysWithPrefix("user.").Where(k => k.EndsWith(".password_hash", StringComparison.Ordinal) && k.Length > "user.".Length + ".password_hash".Length).Select(k => k[5..^".password_hash".Length])];
    }

    /// <summary>새 비밀번호를 검증한다(해시하지 않고 검증만). 공백 없이 6자 이상,
    /// 처음 비밀번호·아이디와 같은 것은 금지. (사유, null이면 통과) — 화면과 운영자 재설정이 같은 기준을 쓴다.</summary>
    public static string? ValidateNewPassword(string username, string password, string confirm)
    {
        if (password.Length == 0) return "새 비밀번호를 입력해 주세요.";
        // Whitespace anywhere in the password is rejected, not only at the ends.
        if (password != password.Trim() || password.Any(char.IsWhiteSpace))
            return "비밀번호에 공백은 쓸 수 없습니다.";
        if (password.Length < MinPasswordLength)
            return $"비밀번호는 {MinPasswordLength}자 이상(숫자·글자)으로 정해 주세요.";
        if (password == DefaultPassword) return "처음 비밀번호(admin1234)는 쓸 수 없습니다. 다른 것으로 정해 주세요.";
        // The comparison ignores case, so "ADMIN" is refused as the password for admin.
        if (string.Equals(password, username.Trim(), StringComparison.OrdinalIgnoreCase))
            return "아이디와 같은 비밀번호는 쓸 수 없습니다.";
        // The confirmation is compared last, so a rule failure is reported before a typing
        // mismatch.
        return password != confirm ? "두 번 입력한 비밀번호가 서로 다릅니다." : null;
    }

    /// <summary>새 비밀번호를 정한다. 검증을 통과해야 저장하며, 성공하면 null, 실패하면 사유.</summary>
    public static string? SetPassword(AppDb db, string username, string password, string confirm, string role = AdminRole)
    {
        username = username.Trim();
        if (username.Length == 0) return "아이디를 입력해 주세요.";
        var verdict = ValidateNewPassword(username, password, confirm);
        if (verdict != null) return verdict;
        // Each call produces a fresh salt, so setting the same password twice stores different
        // strings.
        db.SaveSetting($"user.{username}.password_hash", Hash(password));
        // 역할은 기록이 없을 때만 붙인다.
        if (db.GetSetting($"user.{username}.role", "").Length == 0) db.SaveSetting($"user.{username}.role", role);
        if (db.GetSetting($"user.{username}.display_name", "").Length == 0)
            db.SaveSetting($"user.{username}.display_name", username == DefaultUser ? AdminRole : username);
        // Setting a password for any admin-role account retires default login immediately.
        if (db.GetSetting($"user.{username}.role", "") == AdminRole) db.SaveSetting(RetiredKey, "1");
        // 같은 아이디로 저장된 로그인이 있으면 새 비밀번호로 들어오게 옮겨 준다.
        if (db.GetSetting("login.saved_password", "").Length > 0
            && string.Equals(db.GetSetting("login.saved_username", ""), username, StringComparison.Ordinal))
        {
            db.SaveSetting("login.saved_password",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));
        }
        // 저장된 비밀번호가 기본 비밀번호면 지운다.
        else if (DecodeSaved(db.GetSetting("login.saved_password", "")) == DefaultPassword)
        {
            db.SaveSetting("login.saved_password", "");
        }
        return null;
    }

    /// <summary>비밀번호를 분실해도 운영자 PC에서 다시 정할 수 있게 한다.</summary>
    public static string? ResetByOperator(AppDb db, string username, string password, string confirm)
    {
        if (!OperatorClient.Hint(db)) return "운영자 PC에서만 비밀번호를 다시 정할 수 있습니다.";
        // 기존 역할을 지키되 역할 기록이 없을 때만 관리자를 붙인다.
        var verdict = SetPassword(db, username, password, confirm, db.GetSetting($"user.{username.Trim()}.role", "") is { Length: > 0 } r ? r : AdminRole);
        if (verdict != null) return verdict;
        db.LogActivity("시스템", "비밀번호 재설정(운영자)", $"운영자가 '{username.Trim()}' 비밀번호를 다시 정함");
        return null;
    }

    /// <summary>표시 이름이 설정돼 있으면 그 이름, 없으면 아이디 그대로.</summary>
    public static string DisplayName(AppDb db, string username)
    {
        var name = db.GetSetting($"user.{username}.display_name", "");
        return string.IsNullOrEmpty(name) ? username : name;
    }

    internal static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
        // The stored format is pbkdf2$iterations$salt$key, four $-separated fields, which is
        // exactly what CheckHash splits and expects.
        return $"{Pbkdf2Prefix}{Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    /// <summary>기존 DB 값 형식의 해시.</summary>
    internal static string LegacyHash(string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"JalvaTec|{password}")));

    internal static bool CheckHash(string stored, string password)
    {
        if (stored.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
        {
            var p = stored.Split('$');
            // A malformed new-format value fails verification instead of throwing.
            if (p.Length != 4 || !int.TryParse(p[1], out var iterations) || iterations < 1) return false;
            try
            {
                var salt = Convert.FromBase64String(p[2]);
                var key = Convert.FromBase64String(p[3]);
                // The derived length equals the stored key length, so the two arrays can be
                // compared directly.
                var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, key.Length);
                // Constant-time comparison of the derived and stored keys.
                return CryptographicOperations.FixedTimeEquals(hash, key);
            }
            catch (FormatException) { return false; }
        }
        // The stored value is upper-cased first, so a legacy hash kept in lowercase hex still
        // matches ToHexString's uppercase output.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(LegacyHash(password)), Encoding.ASCII.GetBytes(stored.ToUpperInvariant()));
    }

    private static string DecodeSaved(string b64)
    {
        // Empty input or invalid Base64 both yield an empty string, so callers never see an
        // exception.
        try { return b64.Length == 0 ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch (FormatException) { return ""; }
    }
}
