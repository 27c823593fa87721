/*
 * Converters that read JSON leniently, accepting numbers written either as JSON numbers or as
 * strings in the invariant culture. Input they cannot use becomes a safe default (an empty array,
 * 0, an empty string or null) instead of throwing. Each Read that meets a nested object or array
 * skips it whole, so the reader stays in step with the rest of the document. Writing always emits
 * the plain typed form, so a round trip normalizes string-typed numbers.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec
{
    // 옛 장부·손으로 고친 JSON·파서마다 숫자 표기가 달라 저장된 수량이 문자열로 들어오는 경우가 있다.
    // 역직렬화 단계에서 한 번 더 막아, 화면·장부·동기화가 데이터 차이에 흔들리지 않도록 한다.

    internal sealed class LenientIntArrayConverter : JsonConverter<int[]>
    {
        /// <summary>
        /// Because this is true, Read is also called for a JSON null, which then goes down the
        /// non-array branch and yields an empty array.
        /// </summary>
        public override bool HandleNull => true;

        public override int[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // For any non-array token, including null, the whole value is skipped and becomes an
            // empty array. Skip on a primitive token leaves the reader where it is.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                reader.Skip();
                return Array.Empty<int>();
            }

            var values = new List<int>();
            var malformed = false;
            // The loop keeps reading to the matching EndArray even after a bad element, so the
            // reader ends on the array's close whatever happens.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.Number:
                        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
                        // becomes 4.
                        if (reader.TryGetDouble(out var number)) values.Add((int)Math.Round(number));
                        else malformed = true;
                        break;
                    case JsonTokenType.String:
                        if (double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) values.Add((int)Math.Round(number));
                        else malformed = true;
                        break;
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        reader.Skip();
                        malformed = true;
                        break;
                    default:
                        malformed = true;
                        break;
                }
            }
            // One bad element drops the whole array rather than keeping a partial list. For
            // example, [1, "2.6", 3] gives [1, 3, 3], but [1, true, 3] gives [].
            return malformed ? Array.Empty<int>() : values.ToArray();
        }

        public override void Write(Utf8JsonWriter writer, int[] value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            // A null array is written as [] rather than as a JSON null.
            foreach (var item in value ?? Array.Empty<int>()) writer.WriteNumberValue(item);
            writer.WriteEndArray();
        }
    }

    // 숫자 또는 숫자로만 구성된 문자열을 정수로 받고 나머지는 기본값으로 되돌린다.
    internal sealed class LenientIntConverter : JsonConverter<int>
    {
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Any token not handled below, such as a bool, or a number or string that fails to
            // parse, falls through to 0.
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    if (reader.TryGetDouble(out var number)) return (int)Math.Round(number);
                    break;
                case JsonTokenType.String:
                    if (double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return (int)Math.Round(number);
                    break;
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    reader.Skip();
                    break;
            }
            return default;
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
    }

    // 문자열과 숫자는 문자열로 받고 나머지는 빈 문자열로 되돌린다. null도 빈 문자열이 된다.
    internal sealed class LenientStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// With this set to true, a JSON null reaches Read and comes back as "" through the default
        /// branch.
        /// </summary>
        public override bool HandleNull => true;

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString() ?? "";
                case JsonTokenType.Number:
                    // The number's raw bytes are copied as written, so 1.50 stays "1.50" and 1e3
                    // stays "1e3". ValueSequence is used when the token spans several buffer
                    // segments.
                    return Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan.ToArray());
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    reader.Skip();
                    return "";
                default:
                    // bool·null 등은 문자열로 받지 않는다.
                    return "";
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value ?? "");
    }

    // 0 이상인 숫자(또는 숫자 문자열)만 받고 음수·읽을 수 없는 값·객체는 null로 되돌린다.
    internal sealed class LenientNullableNonNegativeDecimalConverter : JsonConverter<decimal?>
    {
        public override bool HandleNull => true;

        public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            decimal? value = null;
            switch (reader.TokenType)
            {
                case JsonTokenType.Number: if (reader.TryGetDecimal(out var number)) value = number; break;
                // NumberStyles.Number accepts sign, thousands separators and a decimal point but
                // not exponents, so "1,234.5" reads as 1234.5 while "1e3" stays null.
                case JsonTokenType.String: if (decimal.TryParse(reader.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number)) value = number; break;
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray: reader.Skip(); break;
            }
            // The pattern fails for null as well as for negatives, so "-3" comes back null, while
            // 0 is kept.
            return value is >= 0 ? value : null;
        }

        public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
        {
            if (value is null) writer.WriteNullValue();
            else writer.WriteNumberValue(value.Value);
        }
    }

    // 양수 가격·수량만 받고 0·음수·읽을 수 없는 값은 null로 되돌린다.
    internal sealed class LenientNullableDecimalConverter : JsonConverter<decimal?>
    {
        public override bool HandleNull => true;

        public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            decimal? value = null;
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    if (reader.TryGetDecimal(out var number)) value = number;
                    break;
                case JsonTokenType.String:
                    if (decimal.TryParse(reader.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number)) value = number;
                    break;
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    reader.Skip();
                    break;
            }
            // The lifted comparison is false for null, so both null and 0 come back null; only
            // strictly positive values survive.
            return value > 0 ? value : null;
        }

        public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
        {
            if (value is { } number) writer.WriteNumberValue(number);
            else writer.WriteNullValue();
        }
    }
}
