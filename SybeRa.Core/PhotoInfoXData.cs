/*
 * Converts PhotoInfo to a flat list of XData code and value pairs and back again. The layout is
 * the application name (1001), version 1 (1071), a UTC round-trip timestamp (1000), the chunk
 * count (1071), and then that many 1000 strings that join to form the imagery date. Decode checks
 * each of these parts and returns null on the first mismatch. A null or empty date is written as
 * zero chunks and is read back as null.
 */
using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 写真の情報をXDataの文字にするときの1つの組。
/// </summary>
/// <param name="Code">XDataの番号。0, 1, 1000, 1001, 1071 のどれか。</param>
/// <param name="Value">その番号に合う文字か数で、null ではない。</param>
public sealed record PhotoInfoXDataValue(int Code, object Value);

/// <summary>
/// 写真の情報をXDataの組にしたり、組から読み戻したりする。
/// </summary>
public static class PhotoInfoXData
{
    /// <summary>写真の情報を表すExtension Dictionaryの名前。</summary>
    public const string ApplicationName = "SYBERA_PHOTO_INFO";

    /// <summary>1つの組に入れる文字の最大の長さ。合わないデータは読まない。</summary>
    private const int ChunkLength = 60;

    /// <summary>
    /// 写真の情報をXDataの組にする。
    /// </summary>
    public static IReadOnlyList<PhotoInfoXDataValue> Encode(PhotoInfo info)
    {
        var date = info.ImageryDate ?? "";
        var chunks = new List<string>();
        // The date is cut into pieces of at most 60 characters.
        for (var index = 0; index < date.Length;)
        {
            var length = Math.Min(ChunkLength, date.Length - index);
            // A cut between a surrogate pair is moved back one character. With 61 characters whose
            // indexes 59 and 60 form a pair, the chunks are 59 and 2 characters.
            if (index + length < date.Length
                && char.IsHighSurrogate(date[index + length - 1])
                && char.IsLowSurrogate(date[index + length]))
            {
                length--;
            }
            chunks.Add(date.Substring(index, length));
            index += length;
        }

        return
        [
            new PhotoInfoXDataValue(1001, ApplicationName),
            new PhotoInfoXDataValue(1071, 1),
            new PhotoInfoXDataValue(1000, info.FetchedAt.ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture)),
            new PhotoInfoXDataValue(1071, chunks.Count),
            .. chunks.Select(chunk => new PhotoInfoXDataValue(1000, chunk)),
        ];
    }

    /// <summary>
    /// XDataの組から写真の情報を作る。合わない場合は null を返す。
    /// </summary>
    public static PhotoInfo? Decode(IReadOnlyList<PhotoInfoXDataValue>? values)
    {
        // The timestamp must have a zero offset, as Encode writes it. The count must equal the
        // number of remaining entries, and each chunk must be 1 to 60 characters long.
        if (values is not { Count: >= 4 }
            || values[0] is not { Code: 1001, Value: string applicationName }
            || applicationName != ApplicationName
            || values[1] is not { Code: 1071, Value: int version }
            || version != 1
            || values[2] is not { Code: 1000, Value: string fetchedAt }
            || !DateTimeOffset.TryParseExact(
                fetchedAt,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var fetchedAtValue)
            || fetchedAtValue.Offset != TimeSpan.Zero
            || values[3] is not { Code: 1071, Value: int chunkCount }
            || chunkCount != values.Count - 4
            || values.Skip(4).Any(value => value.Code != 1000
                || value.Value is not string chunk
                || chunk.Length is < 1 or > ChunkLength))
        {
            return null;
        }

        // With zero chunks the joined text is empty, so ImageryDate becomes null.
        var date = string.Concat(values.Skip(4).Select(value => (string)value.Value));
        return new PhotoInfo(
            fetchedAtValue,
            date.Length == 0 ? null : date);
    }
}
