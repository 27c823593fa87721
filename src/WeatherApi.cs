/*
 * Builds a table of provinces and metropolitan cities with representative city and county
 * coordinates, then maps free-form Korean addresses onto entries of that table. GuessFromAddress
 * cleans the address and walks each Hangul word start. At each start it settles the two meanings
 * of "광주" first, then tries province aliases longest first and narrows to a city or county with
 * MatchPlace. When no province is named it falls back to MatchAnywhere. ToGrid projects latitude
 * and longitude onto the forecast grid, and ShortLabel shortens a region name, keeping the
 * province when the short name occurs more than once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec
{
    // ------------------------------------------------------------------
    // 날씨 지역 표: 전국 시도·시군 ⇄ 대표 좌표
    //
    // - 시도마다 별칭(정식 이름·약칭)과 시·군 대표 좌표 목록을 가진다.
    // - 그 좌표를 Lambert 등각투영(KMA LCC)으로 변환하면 단기예보 격자 nx, ny 가 나온다.
    //   (RE=6371.00877, slat1=30, slat2=60, olon=126, olat=38, xo=43, yo=136)
    // - 특별시·광역시·특별자치시는 시도 이름과 같은 이름의 장소가 중심점이다.
    // ------------------------------------------------------------------
    internal static class WeatherRegions
    {
        public const int GridMaxX = 149;
        public const int GridMaxY = 253;

        private static List<WeatherSido> Build()
        {
            var result = new List<WeatherSido>();
            // Each Raw row becomes one WeatherSido; its Places string is split on '|' into
            // "name:lat,lon" entries, and empty pieces are ignored.
            foreach (var (name, shortName, aliases, metro, places) in Raw)
            {
                var list = new List<WeatherPlace>();
                foreach (string entry in places.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    // An entry is cut at the first ':' and the first ',' after it, e.g.
                    // "수원시:37.2636,127.0286" gives name "수원시", lat 37.2636 and lon 127.0286;
                    // invariant culture keeps '.' as the decimal point whatever the machine
                    // locale.
                    int colon = entry.IndexOf(':');
                    int comma = entry.IndexOf(',', colon);
                    string placeName = entry.Substring(0, colon);
                    double lat = double.Parse(entry.Substring(colon + 1, comma - (colon + 1)), CultureInfo.InvariantCulture);
                    double lon = double.Parse(entry.Substring(comma + 1), CultureInfo.InvariantCulture);
                    // The last argument marks the center: it is true only in a metro row, for the
                    // entry named like the short name, e.g. "부산" in 부산광역시 but not 기장군. Entries
                    // keep string order, so each metro row's center, listed first, becomes
                    // Places[0], which later code relies on.
                    list.Add(new WeatherPlace(name, shortName, placeName, lat, lon, metro && placeName == shortName));
                }
                result.Add(new WeatherSido(name, shortName, aliases, metro, list));
            }
            return result;
        }

        /// <summary>위/경도 → 기상청 단기예보 격자 nx, ny. 투영 후 +0.5 하고 소수점 절사.</summary>
        public static (int nx, int ny) ToGrid(double lat, double lon)
        {
            // Dividing the earth radius by GRID expresses projected distances in grid cells.
            const double RE = 6371.00877, GRID = 5.0, SLAT1 = 30.0, SLAT2 = 60.0, OLON = 126.0, OLAT = 38.0, XO = 43.0, YO = 136.0, DEG2RAD = Math.PI / 180.0;
            double Rad(double d) => d * DEG2RAD;
            double re = RE / GRID, slat1 = Rad(SLAT1), slat2 = Rad(SLAT2), olon = Rad(OLON), olat = Rad(OLAT);
            // sn is the cone constant from the two standard parallels, sf the scale factor, ro the
            // projected distance of the origin latitude and ra that of the input latitude.
            double sn = Math.Log(Math.Cos(slat1) / Math.Cos(slat2)) / Math.Log(Math.Tan(Math.PI * 0.25 + slat2 * 0.5) / Math.Tan(Math.PI * 0.25 + slat1 * 0.5));
            double sf = Math.Pow(Math.Tan(Math.PI * 0.25 + slat1 * 0.5), sn) * Math.Cos(slat1) / sn;
            double ro = re * sf / Math.Pow(Math.Tan(Math.PI * 0.25 + olat * 0.5), sn);
            double ra = re * sf / Math.Pow(Math.Tan(Math.PI * 0.25 + lat * DEG2RAD * 0.5), sn);
            // The longitude offset from the origin meridian is folded into [-π, π] before it is
            // scaled by sn.
            double theta = lon * DEG2RAD - olon;
            if (theta > Math.PI) theta -= 2.0 * Math.PI;
            if (theta < -Math.PI) theta += 2.0 * Math.PI;
            theta *= sn;
            // Worked case: lat 38, lon 126 gives theta 0 and ra equal to ro, so x = floor(43.5) =
            // 43 and y = floor(136.5) = 136, the grid origin.
            return ((int)Math.Floor(ra * Math.Sin(theta) + XO + 0.5), (int)Math.Floor(ro - ra * Math.Cos(theta) + YO + 0.5));
        }

        /// <summary>시도 이름(short/full 모두) 으로 찾기. (예: "서울" 또는 "서울특별시")</summary>
        public static WeatherSido? FindSido(string shortOrName) => All.FirstOrDefault(s => s.Short == shortOrName || s.Name == shortOrName);

        /// <summary>지역 이름(RegionName)으로 정확히 찾기.</summary>
        public static WeatherPlace? FindPlace(string? regionName) =>
            All.SelectMany(s => s.Places).FirstOrDefault(p => p.RegionName == (regionName ?? "").Trim());

        /// <summary>3글자 이상인 이름의 끝 '시'/'군' 을 뗀다.</summary>
        private static string TrimSuffix(string name)
        {
            // Two-character names such as "서울" or "광주" stay whole; "수원시" becomes "수원" and "고성군"
            // becomes "고성".
            if (name.Length < 3 || (!name.EndsWith('시') && !name.EndsWith('군'))) return name;
            return name.Substring(0, name.Length - 1);
        }

        /// <summary>지역 이름의 짧은 표시. 같은 짧은 이름이 여러 곳이면 앞 단어(시도)를 붙인다.</summary>
        public static string ShortLabel(string? regionName)
        {
            // Null becomes an empty string, words are split on single spaces with empties dropped,
            // and only the last word is shortened.
            string[] words = (regionName ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string last = TrimSuffix(words.LastOrDefault() ?? "");
            // A single word, or a short name that belongs to one place only, is returned bare;
            // "고성" is shared by 강원 and 경남, so a two-word name ending in "고성군" keeps its first word
            // as a prefix.
            if (words.Length < 2 || !SharedShortNames.Contains(last)) return last;
            return words[0] + " " + last;
        }

        /// <summary>주소 문자열에서 시도·시군을 찾아 날씨 지역을 고른다. 긴 별칭부터 단어 시작 위치마다 확인.</summary>
        public static WeatherRegion? GuessFromAddress(string? address)
        {
            // An empty or null address gives null before any matching.
            string text = Clean(address);
            if (text.Length == 0) return null;
            List<int> starts = WordStarts(text);
            // Every alias of every province is sorted by length descending, so at one position
            // "서울특별시" is tried before "서울시" and "서울"; LINQ ordering is stable, so equal lengths
            // keep table order.
            var aliases = All.SelectMany(s => s.Aliases.Select(a => (Alias: a, Sido: s)))
                             .OrderByDescending(x => x.Alias.Length)
                             .ToList();
            foreach (int start in starts)
            {
                // The 광주 check runs first at each position because "광주" is both a metropolitan
                // alias and the start of 경기 광주시; a handled result, even null, ends the search.
                var (handled, gwangju) = GuessGwangju(text, start);
                if (handled) return gwangju;
                foreach (var (alias, sido) in aliases)
                {
                    if (string.CompareOrdinal(text, start, alias, 0, alias.Length) != 0) continue;
                    string rest = text.Substring(start + alias.Length);
                    bool oldJeonnamGwangju = IsOldJeonnamGwangju(sido, rest.TrimStart(' ', ',', '·'));
                    // An alias is accepted only when followed by the end, a non-Hangul character,
                    // a city or county of that province, or the old 전남 광주 form; in "부산진구", "부산" is
                    // followed by Hangul "진" that starts no 부산 entry, so it is skipped.
                    if (!(rest.Length == 0 || !IsHangul(rest[0]) || MatchPlace(sido, rest) != null || oldJeonnamGwangju)) continue;
                    if (oldJeonnamGwangju) return FindSido("광주")!.Places[0].ToRegion();
                    rest = rest.TrimStart(' ', ',', '·');
                    // After separators are trimmed, the province's own places are tried first,
                    // then any place nationwide.
                    WeatherPlace? place = MatchPlace(sido, rest) ?? MatchAnywhere(rest);
                    if (place != null) return place.ToRegion();
                    // Once an alias is accepted the search ends here: a metro province falls back
                    // to its center and any other province without a matched place yields null,
                    // even if later words might match.
                    return sido.Metro ? sido.Places[0].ToRegion() : null;
                }
            }
            // This second pass runs only when no alias matched at any position; each word start is
            // tried as a bare city or county name.
            foreach (int start in starts)
            {
                WeatherPlace? place = MatchAnywhere(text.Substring(start));
                if (place != null) return place.ToRegion();
            }
            return null;
        }

        /// <summary>'광주' 로 시작하는 주소가 광주광역시인지 경기 광주시인지 가린다. Handled=false 면 일반 규칙으로 넘긴다.</summary>
        internal static (bool Handled, WeatherRegion? Region) GuessGwangju(string text, int i)
        {
            bool withSi;
            string after;
            // "광주시" is taken as written; bare "광주" counts only at the end of the text or before a
            // non-Hangul character, so "광주광역시" is left to the alias rules.
            if (string.CompareOrdinal(text, i, "광주시", 0, "광주시".Length) == 0)
            {
                withSi = true;
                after = text.Substring(i + "광주시".Length);
            }
            else if (string.CompareOrdinal(text, i, "광주", 0, "광주".Length) == 0
                     && (i + "광주".Length == text.Length || !IsHangul(text[i + "광주".Length])))
            {
                withSi = false;
                after = text.Substring(i + "광주".Length);
            }
            else
            {
                return (false, null);
            }

            // word is the first token after separators, ending at a space, comma, middle dot or
            // opening parenthesis.
            string rest = after.TrimStart(' ', ',', '·');
            int cut = rest.IndexOfAny(new[] { ' ', ',', '·', '(' });
            string word = cut < 0 ? rest : rest.Substring(0, cut);
            // Both candidates rely on the table holding 광주 and 경기 광주시; the metro one is the center
            // at Places[0].
            WeatherRegion metro = FindSido("광주")!.Places[0].ToRegion();
            WeatherRegion gyeonggi = FindSido("경기")!.Places.First(p => p.Name == "광주시").ToRegion();
            // With "광주시", a following metro district name means the metropolitan city; otherwise a
            // word of two or more characters ending in 읍 or 면 means 경기 광주시, with or without 시.
            if (withSi && GwangjuMetroGu.Any(gu => rest.StartsWith(gu, StringComparison.Ordinal))) return (true, metro);
            if (word.Length >= 2 && word[word.Length - 1] is '읍' or '면') return (true, gyeonggi);
            // Bare "광주" without 읍 or 면 is left to the general rules, where the 광주광역시 alias "광주"
            // matches at this position.
            if (!withSi) return (false, null);
            // With "광주시", a word ending in 길, 동, 로 or 리 points to 경기 광주시; anything else is treated
            // as undecidable and returns handled with null, so GuessFromAddress gives null.
            if (word.Length >= 2 && word[word.Length - 1] is '길' or '동' or '로' or '리') return (true, gyeonggi);
            return (true, null);
        }

        /// <summary>예전 주소 표기 "전남 광주…" 는 광주광역시로 본다.</summary>
        private static bool IsOldJeonnamGwangju(WeatherSido sido, string rest) =>
            sido.Short == "전남" && rest.StartsWith("광주", StringComparison.Ordinal);

        /// <summary>공백 정리 + 우편번호 표기 제거.</summary>
        private static string Clean(string? address)
        {
            // Non-breaking spaces, tabs and line breaks become plain spaces, so the regexes and
            // word splitting see one kind of whitespace.
            string s = (address ?? "").Replace('\u00A0', ' ').Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            // This removes a bracketed postal code of 5 or 6 digits, optionally after "우" or "우)"
            // and with an optional hyphen after the first three digits, e.g. "(12345)" or
            // "[123-456]".
            s = Regex.Replace(s, "[\\(\\[]\\s*(우\\)?\\s*)?\\d{3}-?\\d{2,3}\\s*[\\)\\]]", " ");
            // This removes a leading five-digit code, optionally after "우편번호" or "우)"; \b keeps it
            // from cutting the start of a longer number.
            s = Regex.Replace(s, "^\\s*(우편번호|우\\))?\\s*\\d{5}\\b", " ");
            // Whitespace runs collapse to one space, so word starts and separator trimming work on
            // single spaces.
            return Regex.Replace(s, "\\s+", " ").Trim();
        }

        /// <summary>한글 단어가 시작되는 위치들.</summary>
        private static List<int> WordStarts(string text)
        {
            var result = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                // A start is a Hangul syllable at position 0 or after a non-Hangul character; e.g.
                // "서울 중구" gives 0 and 3.
                if (IsHangul(text[i]) && (i == 0 || !IsHangul(text[i - 1]))) result.Add(i);
            }
            return result;
        }

        /// <summary>
        /// Only precomposed Hangul syllables count; digits, Latin letters, punctuation and separate
        /// jamo do not.
        /// </summary>
        private static bool IsHangul(char c) => c >= '\uAC00' && c <= '\uD7A3';

        /// <summary>시도 안에서 rest 로 시작하는 시·군을 찾는다('시'/'군' 없는 표기와 옛 이름 포함).</summary>
        private static WeatherPlace? MatchPlace(WeatherSido sido, string rest)
        {
            // Centers are skipped and longer names are tried first, so the longest name that
            // prefixes rest wins.
            foreach (WeatherPlace place in sido.Places.Where(p => !p.IsCenter).OrderByDescending(p => p.Name.Length))
            {
                if (rest.StartsWith(place.Name, StringComparison.Ordinal)) return place;
                // The stem drops the final 시 or 군 and must be at least two characters and end a
                // word, so "수원 팔달구" matches 수원시 while "구리동" does not match 구리시.
                string stem = place.Name.Substring(0, place.Name.Length - 1);
                if (stem.Length >= 2 && rest.StartsWith(stem, StringComparison.Ordinal)
                    && (rest.Length == stem.Length || !IsHangul(rest[stem.Length])))
                    return place;
            }
            // Old names are checked only within the same province and only in full form; e.g.
            // "마산시" under 경남 resolves to 창원시.
            foreach (var (oldName, sidoShort, placeName) in OldNames)
            {
                if (sidoShort == sido.Short && rest.StartsWith(oldName, StringComparison.Ordinal))
                    return sido.Places.FirstOrDefault(p => p.Name == placeName);
            }
            return null;
        }

        /// <summary>시도 없이 시·군 이름만으로 찾는다. 가장 긴 일치가 여러 곳이면 판단하지 않는다.</summary>
        private static WeatherPlace? MatchAnywhere(string rest)
        {
            // This gathers non-center places from all provinces whose full name prefixes rest,
            // grouped by name length, and keeps only the longest group; stems are not accepted
            // here.
            List<WeatherPlace> longest = All.SelectMany(s => s.Places)
                .Where(p => !p.IsCenter && rest.StartsWith(p.Name, StringComparison.Ordinal))
                .GroupBy(p => p.Name.Length)
                .OrderByDescending(g => g.Key)
                .FirstOrDefault()?.ToList() ?? new List<WeatherPlace>();
            if (longest.Count == 1) return longest[0];
            // Several equally long matches are ambiguous and give null without trying old names;
            // e.g. "고성군" exists under both 강원 and 경남.
            if (longest.Count > 1) return null;
            // Old names are tried only when nothing matched, and unlike the first step this can
            // return a center, as "연기군" maps to the 세종 entry.
            foreach (var (oldName, sidoShort, placeName) in OldNames)
            {
                if (rest.StartsWith(oldName, StringComparison.Ordinal))
                {
                    WeatherSido? sido = FindSido(sidoShort);
                    if (sido == null) return null;
                    return sido.Places.FirstOrDefault(p => p.Name == placeName);
                }
            }
            return null;
        }

        // 시도 정식 이름, 약칭, 별칭, 특별시·광역시 여부, "이름:위도,경도|…"
        private static readonly (string Name, string Short, string[] Aliases, bool Metro, string Places)[] Raw =
        {
            ("서울특별시", "서울", new[] { "서울특별시", "서울시", "서울" }, true, "서울:37.5665,126.9780"),
            ("부산광역시", "부산", new[] { "부산광역시", "부산시", "부산" }, true, "부산:35.1798,129.0750|기장군:35.2445,129.2222"),
            ("대구광역시", "대구", new[] { "대구광역시", "대구시", "대구" }, true, "대구:35.8714,128.6014|달성군:35.7746,128.4314|군위군:36.2428,128.5728"),
            ("인천광역시", "인천", new[] { "인천광역시", "인천시", "인천" }, true, "인천:37.4563,126.7052|강화군:37.7467,126.4880|옹진군:37.4466,126.6367"),
            ("광주광역시", "광주", new[] { "광주광역시", "광주" }, true, "광주:35.1601,126.8514"),
            ("대전광역시", "대전", new[] { "대전광역시", "대전시", "대전" }, true, "대전:36.3504,127.3845"),
            ("울산광역시", "울산", new[] { "울산광역시", "울산시", "울산" }, true, "울산:35.5396,129.3115|울주군:35.5226,129.2425"),
            ("세종특별자치시", "세종", new[] { "세종특별자치시", "세종시", "세종" }, true, "세종:36.4801,127.2890"),
            ("경기도", "경기", new[] { "경기도", "경기" }, false, "수원시:37.2636,127.0286|성남시:37.4200,127.1267|고양시:37.6584,126.8320|용인시:37.2411,127.1776|부천시:37.5035,126.7660|안산시:37.3219,126.8309|안양시:37.3943,126.9568|남양주시:37.6360,127.2165|화성시:37.1995,126.8315|평택시:36.9921,127.1128|의정부시:37.7381,127.0337|시흥시:37.3800,126.8029|파주시:37.7600,126.7800|김포시:37.6153,126.7157|광명시:37.4786,126.8646|광주시:37.4292,127.2551|군포시:37.3617,126.9352|하남시:37.5393,127.2149|오산시:37.1499,127.0774|이천시:37.2720,127.4350|안성시:37.0080,127.2797|의왕시:37.3447,126.9683|양주시:37.7853,127.0458|포천시:37.8949,127.2003|여주시:37.2983,127.6370|동두천시:37.9036,127.0606|과천시:37.4292,126.9876|구리시:37.5943,127.1296|가평군:37.8315,127.5105|양평군:37.4917,127.4875|연천군:38.0966,127.0747"),
            ("강원특별자치도", "강원", new[] { "강원특별자치도", "강원도", "강원" }, false, "춘천시:37.8813,127.7298|원주시:37.3422,127.9202|강릉시:37.7519,128.8761|동해시:37.5247,129.1143|태백시:37.1641,128.9856|속초시:38.2070,128.5918|삼척시:37.4500,129.1652|홍천군:37.6970,127.8887|횡성군:37.4918,127.9850|영월군:37.1836,128.4617|평창군:37.3707,128.3903|정선군:37.3807,128.6608|철원군:38.1467,127.3133|화천군:38.1062,127.7082|양구군:38.1099,127.9899|인제군:38.0697,128.1707|고성군:38.3806,128.4679|양양군:38.0754,128.6190"),
            ("충청북도", "충북", new[] { "충청북도", "충북" }, false, "청주시:36.6424,127.4890|충주시:36.9910,127.9259|제천시:37.1326,128.1910|보은군:36.4894,127.7295|옥천군:36.3064,127.5713|영동군:36.1750,127.7834|증평군:36.7853,127.5815|진천군:36.8554,127.4356|괴산군:36.8154,127.7866|음성군:36.9403,127.6906|단양군:36.9846,128.3655"),
            ("충청남도", "충남", new[] { "충청남도", "충남" }, false, "천안시:36.8151,127.1139|공주시:36.4465,127.1190|보령시:36.3334,126.6127|아산시:36.7898,127.0018|서산시:36.7848,126.4503|논산시:36.1872,127.0987|계룡시:36.2745,127.2489|당진시:36.8898,126.6459|금산군:36.1088,127.4880|부여군:36.2757,126.9098|서천군:36.0803,126.6919|청양군:36.4591,126.8022|홍성군:36.6012,126.6608|예산군:36.6827,126.8450|태안군:36.7456,126.2980"),
            ("전북특별자치도", "전북", new[] { "전북특별자치도", "전라북도", "전북" }, false, "전주시:35.8242,127.1480|군산시:35.9676,126.7366|익산시:35.9483,126.9577|정읍시:35.5699,126.8559|남원시:35.4164,127.3904|김제시:35.8036,126.8809|완주군:35.9046,127.1621|진안군:35.7917,127.4248|무주군:36.0068,127.6608|장수군:35.6474,127.5212|임실군:35.6178,127.2890|순창군:35.3744,127.1374|고창군:35.4358,126.7020|부안군:35.7318,126.7334"),
            ("전라남도", "전남", new[] { "전라남도", "전남" }, false, "목포시:34.8118,126.3922|여수시:34.7604,127.6622|순천시:34.9507,127.4872|나주시:35.0160,126.7108|광양시:34.9407,127.6959|담양군:35.3211,126.9882|곡성군:35.2820,127.2920|구례군:35.2026,127.4629|고흥군:34.6112,127.2851|보성군:34.7715,127.0800|화순군:35.0645,126.9865|장흥군:34.6817,126.9070|강진군:34.6420,126.7672|해남군:34.5733,126.5991|영암군:34.8002,126.6968|무안군:34.9904,126.4817|함평군:35.0659,126.5165|영광군:35.2772,126.5120|장성군:35.3018,126.7848|완도군:34.3110,126.7550|진도군:34.4868,126.2635|신안군:34.8335,126.3514"),
            ("경상북도", "경북", new[] { "경상북도", "경북" }, false, "포항시:36.0190,129.3435|경주시:35.8562,129.2247|김천시:36.1398,128.1136|안동시:36.5684,128.7294|구미시:36.1195,128.3446|영주시:36.8057,128.6240|영천시:35.9733,128.9386|상주시:36.4109,128.1590|문경시:36.5865,128.1867|경산시:35.8251,128.7414|의성군:36.3527,128.6970|청송군:36.4359,129.0572|영양군:36.6667,129.1124|영덕군:36.4150,129.3653|청도군:35.6474,128.7340|고령군:35.7261,128.2629|성주군:35.9192,128.2829|칠곡군:35.9955,128.4017|예천군:36.6577,128.4528|봉화군:36.8931,128.7325|울진군:36.9930,129.4004|울릉군:37.4844,130.9058"),
            ("경상남도", "경남", new[] { "경상남도", "경남" }, false, "창원시:35.2279,128.6811|진주시:35.1800,128.1076|통영시:34.8544,128.4331|사천시:35.0036,128.0642|김해시:35.2285,128.8894|밀양시:35.5038,128.7466|거제시:34.8806,128.6211|양산시:35.3350,129.0372|의령군:35.3222,128.2617|함안군:35.2725,128.4065|창녕군:35.5444,128.4925|고성군:34.9730,128.3222|남해군:34.8377,127.8924|하동군:35.0674,127.7513|산청군:35.4155,127.8734|함양군:35.5205,127.7251|거창군:35.6866,127.9095|합천군:35.5666,128.1658"),
            ("제주특별자치도", "제주", new[] { "제주특별자치도", "제주도", "제주" }, false, "제주시:33.4996,126.5312|서귀포시:33.2541,126.5601"),
        };

        // 옛 시·군 이름 → (시도 약칭, 지금 이름)
        private static readonly (string OldName, string SidoShort, string PlaceName)[] OldNames =
        {
            ("마산시", "경남", "창원시"),
            ("진해시", "경남", "창원시"),
            ("청원군", "충북", "청주시"),
            ("연기군", "세종", "세종"),
            ("여주군", "경기", "여주시"),
            ("당진군", "충남", "당진시"),
            ("화성군", "경기", "화성시"),
            ("포천군", "경기", "포천시"),
        };

        /// <summary>
        /// Static initializers run in textual order, so Raw and OldNames, declared above, are
        /// already set when Build runs; the table is built once, when the class is first
        /// initialized.
        /// </summary>
        public static readonly IReadOnlyList<WeatherSido> All = Build();

        /// <summary>
        /// This holds the short names left by TrimSuffix that occur more than once across all
        /// places, centers included, e.g. "고성" from two 고성군 entries and "광주" from the 광주 center and
        /// 경기 광주시. It must follow All, which it reads.
        /// </summary>
        private static readonly HashSet<string> SharedShortNames = All.SelectMany(s => s.Places)
            .GroupBy(p => TrimSuffix(p.Name))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();

        /// <summary>
        /// These are the district names whose presence right after "광주시" selects the metropolitan
        /// city in GuessGwangju.
        /// </summary>
        private static readonly string[] GwangjuMetroGu = { "동구", "서구", "남구", "북구", "광산구" };
    }

    /// <summary>초단기실황 한 건: 시각, 기온, 강수형태, 1시간 강수량, 습도, 풍속.</summary>
    internal sealed record WeatherNow(string At, double? Temp, int Pty, string Rn1, int? Reh, double? Wsd);
}
