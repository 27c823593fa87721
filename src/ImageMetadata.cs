using System.Drawing;
using System.Drawing.Imaging;

namespace JalvaTec;

// 보조 이미지: 형식 판별, 원본 바이트 보존, 방향·개인정보 처리.
// 방식과 거부한 방식, 한계는 doc/imaging-metadata.md 참조.
internal static class ImageMetadata
{
    internal enum Format { Unknown, Jpeg, Png, Webp, Gif, Bmp, Tiff }

    internal static Format Detect(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return Format.Jpeg;
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return Format.Png;
        if (b.Length >= 12 && Ascii(b, 0, 4) == "RIFF" && Ascii(b, 8, 4) == "WEBP") return Format.Webp;
        if (b.Length >= 6 && Ascii(b, 0, 3) == "GIF") return Format.Gif;
        if (b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D) return Format.Bmp;
        if (b.Length >= 4 && ((b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00)
            || (b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A))) return Format.Tiff;
        return Format.Unknown;
    }

    internal static string MimeOf(Format f) => f switch
    {
        Format.Png => "image/png",
        Format.Webp => "image/webp",
        Format.Gif => "image/gif",
        Format.Bmp => "image/bmp",
        Format.Tiff => "image/tiff",
        _ => "image/jpeg"
    };

    // ---- orientation ---------------------------------------------------
    // 방식·한계는 doc/imaging-metadata.md, "방향 정규화" 절.
    const int OrientationTag = 0x0112;   // 274

    // EXIF 방향값 1-8이 각각 되돌려야 하는 뒤집기.
    internal static RotateFlipType? FlipFor(int orientation) => orientation switch
    {
        2 => RotateFlipType.RotateNoneFlipX,
        3 => RotateFlipType.Rotate180FlipNone,
        4 => RotateFlipType.Rotate180FlipX,
        5 => RotateFlipType.Rotate90FlipX,
        6 => RotateFlipType.Rotate90FlipNone,
        7 => RotateFlipType.Rotate270FlipX,
        8 => RotateFlipType.Rotate270FlipNone,
        _ => null
    };

    internal static int OrientationOf(Image img)
    {
        try
        {
            return img.PropertyIdList.Contains(OrientationTag)
                && img.GetPropertyItem(OrientationTag) is { Value: { Length: > 0 } v }
                ? v[0] : 1;
        }
        catch (ArgumentException) { return 1; }
    }

    // 프레임을 바로 세우고, 읽은 방향값을 돌려준다.
    internal static int ApplyOrientation(Image img)
    {
        var o = OrientationOf(img);
        if (FlipFor(o) is { } f) img.RotateFlip(f);
        return o;
    }

    // ---- 원본 보존 -----------------------------------------------------
    // 이미 손실 압축된 파일을 다시 인코딩하는 것은 화질이 아니라 파일의 실체를 잃는 일이다.
    internal static byte[]? StripLossless(byte[] bytes) => Detect(bytes) switch
    {
        Format.Jpeg => StripJpeg(bytes),
        Format.Png => StripPng(bytes),
        Format.Webp => StripWebp(bytes),
        Format.Bmp => bytes,
        _ => null
    };

    // JPEG 세그먼트 제거. 거부 시 null.
    //  - 무손실 변환: 화소는 한 바이트도 안 건드림. 스캔 데이터를 엔드투엔드로 복사.
    internal static byte[]? StripJpeg(byte[] src)
    {
        if (Detect(src) != Format.Jpeg) return null;
        using var o = new MemoryStream(src.Length);
        o.WriteByte(0xFF); o.WriteByte(0xD8);
        var i = 2;
        while (i < src.Length)
        {
            if (src[i] != 0xFF) return null;                 // 표식이 어긋난 스트림
            while (i < src.Length && src[i] == 0xFF) i++;    // 채움 바이트
            if (i >= src.Length) return null;
            var m = src[i++];
            if (m == 0xD9) { o.WriteByte(0xFF); o.WriteByte(0xD9); return o.ToArray(); }
            if (m is (>= 0xD0 and <= 0xD7) or 0xD8 or 0x01) { o.WriteByte(0xFF); o.WriteByte(m); continue; }
            if (i + 2 > src.Length) return null;
            var len = (src[i] << 8) | src[i + 1];
            if (len < 2 || i + len > src.Length) return null;
            if (KeepJpegSegment(m, src, i + 2, len - 2))
            {
                o.WriteByte(0xFF); o.WriteByte(m);
                o.Write(src, i, len);
            }
            i += len;
            if (m == 0xDA)                                   // SOS: 엔트로피 스캔, 마커까지 뒤져 복사
            {
                var s = i;
                while (true)
                {
                    if (i + 1 >= src.Length) return null;
                    if (src[i] == 0xFF && src[i + 1] != 0x00 && !(src[i + 1] is >= 0xD0 and <= 0xD7 or 0xFF)) break;
                    i++;
                }
                o.Write(src, s, i - s);
            }
        }
        return null;
    }

    // 그림을 그리는 데 필요한 세그먼트만 남긴다.
    // APPn(앱 전용, 대부분 여기 EXIF·XMP·ICC)은 사진 소프트웨어의 꾸러미라 통째로 뺀다.
    // 색감이 달라질까 하는 걱정은 doc/imaging-metadata.md, "보조 이미지" 절에 정리해 뒀다.
    static bool KeepJpegSegment(byte marker, byte[] src, int offset, int length) => marker switch
    {
        0xE0 => StartsWith(src, offset, length, "JFIF\0"),
        0xE2 => StartsWith(src, offset, length, "ICC_PROFILE\0"),
        0xEE => StartsWith(src, offset, length, "Adobe"),  // CMYK 반전 표식. 빠지면 색이 뒤집힌다
        >= 0xE1 and <= 0xEF or 0xFE => false,              // 그 밖의 APPn(EXIF·XMP 등)과 주석(COM)
        _ => true
    };

    // PNG 청크 제거. eXIf 청크만이 아니라 문자열 청크로도 들어가는 일이 있다
    // (ImageMagick는 raw profile을 tEXt로 넣는다).
    internal static byte[]? StripPng(byte[] src)
    {
        if (Detect(src) != Format.Png) return null;
        using var o = new MemoryStream(src.Length);
        o.Write(src, 0, 8);
        var i = 8;
        while (i + 12 <= src.Length)
        {
            var len = (src[i] << 24) | (src[i + 1] << 16) | (src[i + 2] << 8) | src[i + 3];
            if (len < 0 || (long)i + 12 + len > src.Length) return null;
            var type = Ascii(src, i + 4, 4);
            var drop = type is "eXIf" or "tEXt" or "zTXt" or "iTXt" or "tIME";
            if (!drop) o.Write(src, i, 12 + len);
            i += 12 + len;
            if (type == "IEND") return o.ToArray();
        }
        return null;
    }

    // WebP(RIFF) 청크 제거. EXIF는 들어 있어도 화면에 쓰이지 않는다.
    internal static byte[]? StripWebp(byte[] src)
    {
        if (Detect(src) != Format.Webp) return null;
        using var o = new MemoryStream(src.Length);
        var i = 12;
        while (i + 8 <= src.Length)
        {
            var type = Ascii(src, i, 4);
            // 홀수 크기는 word에 맞춰 패딩 바이트가 하나 붙는다(RIFF).
            var size = BitConverter.ToUInt32(src, i + 4);
            // 청크 크기가 남은 바이트 수를 넘으면 손상된 RIFF로 보고 거부한다.
            var remaining = (long)src.Length - (i + 8);
            if (size > remaining) return null;
            var body = size + (size & 1);
            var chunk = checked((int)(8 + body));
            if (type is "EXIF" or "XMP ") { i += chunk; continue; }
            var buf = new byte[chunk];
            var copy = (int)Math.Min(8 + body, src.Length - i);
            Buffer.BlockCopy(src, i, buf, 0, copy);
            // VP8X 플래그의 EXIF·XMP 비트도 내린다. 안 내리면 손상된 파일로 디코딩된다.
            if (type == "VP8X" && buf.Length > 8) buf[8] &= unchecked((byte)~0x0C);
            o.Write(buf, 0, buf.Length);
            i += chunk;
        }
        using var head = new MemoryStream((int)o.Length + 12);
        head.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        head.Write(BitConverter.GetBytes((int)o.Length + 4));
        head.Write(System.Text.Encoding.ASCII.GetBytes("WEBP"));
        o.Position = 0; o.CopyTo(head);
        return head.ToArray();
    }

    // 경고의 근거. 손대지 않은 파일을 디코딩해서 실제로 들어 있는 식별자만 센다 —
    // 플래그(예: VP8X)가 아니라 청크 존재가 근거여야 문구가 거짓말을 하지 않는다.
    // ICC 등 그림을 그리는 데 쓰는 메타데이터는 세지 않는다.
    internal static IReadOnlyList<int> PersonalTags(byte[] bytes)
    {
        var tags = new List<int>();
        try
        {
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            tags.AddRange(img.PropertyIdList.Where(IsPersonalTag));
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException) { }
        // 디코더가 방향·프로퍼티 아이템으로 올리지 않는 개인정보도 있어, 바이트 레벨로 한 번 더 본다.
        if (IndexOf(bytes, "Exif\0\0"u8) >= 0) tags.Add(EXIF_APP1);
        if (IndexOf(bytes, "http://ns.adobe.com/xap/"u8) >= 0) tags.Add(XMP_PACKET);
        return tags;
    }

    internal static bool IsPersonalTag(int id) =>
        id is >= 0 and <= 31          // GPS 테이블. ICC(34675)와 그 밖의 식별자는 제외
            or 270                    // ImageDescription
            or 271 or 272             // Make · Model
            or 274                    // Orientation
            or 305                    // Software
            or 306                    // DateTime
            or 315                    // Artist
            or 20499 or 20507         // 썸네일 장비 모델 · 썸네일 데이터
            or 33432                  // Copyright
            or 34665                  // Exif IFD 포인터
            or 34853                  // GPS IFD 포인터
            or 36867 or 36868         // Exif 촬영일
            or 37510                  // Exif 사용자 주석
            or 42016                  // Exif 이미지 유일 식별자
            or 42032 or 42033 or 42034 or 42035 or 42036;   // Exif 소유자·본체 일련번호·렌즈 정보

    const int EXIF_APP1 = -1, XMP_PACKET = -2;

    static bool StartsWith(byte[] src, int offset, int length, string prefix) =>
        length >= prefix.Length && Ascii(src, offset, prefix.Length) == prefix;

    static string Ascii(byte[] b, int offset, int count) =>
        offset + count > b.Length ? "" : System.Text.Encoding.Latin1.GetString(b, offset, count);

    static int IndexOf(byte[] haystack, ReadOnlySpan<byte> needle) => haystack.AsSpan().IndexOf(needle);
}
