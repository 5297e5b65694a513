/*
 * Provides UTF-8 text slices used by CatalogService for error messages, log warnings and temporary
 * file-name parts. The static constructor transforms the whole byte array in place once, before
 * any getter can run. Each getter then decodes its fixed slice on first call and keeps the result
 * in CachedStrings, so later calls return the stored string.
 */
using System.Text;

namespace Messages;

internal class MessageTable
{
    internal static byte[] EncryptedBytes;
    internal static string[] CachedStrings;

    /// <summary>
    /// Decodes count bytes starting at offset and stores the text in slot index, which is the slot
    /// the calling getter checks first.
    /// </summary>
    private static string Decode(int index, int offset, int count)
    {
        var text = Encoding.UTF8.GetString(EncryptedBytes, offset, count);
        CachedStrings[index] = text;
        return text;
    }

    /// <summary>
    /// The slices are contiguous: index 0 reads bytes 0 to 6, index 1 starts at 7 for 11 bytes, and
    /// so on up to index 11, which reads 60 bytes starting at 190.
    /// </summary>
    public static string GetVerifyContext() => CachedStrings[0] ?? Decode(0, 0, 7);
    public static string GetErrorCode() => CachedStrings[1] ?? Decode(1, 7, 11);
    public static string GetSignatureErrorPrefix() => CachedStrings[2] ?? Decode(2, 18, 33);
    public static string GetInvalidCatalogMessage() => CachedStrings[3] ?? Decode(3, 51, 24);
    public static string GetDuplicateFeatureMessage() => CachedStrings[4] ?? Decode(4, 75, 30);
    public static string GetInvalidFeatureMessage() => CachedStrings[5] ?? Decode(5, 105, 27);
    public static string GetCacheReadWarning() => CachedStrings[6] ?? Decode(6, 132, 24);
    public static string GetTempSeparator() => CachedStrings[7] ?? Decode(7, 156, 1);
    public static string GetGuidFormat() => CachedStrings[8] ?? Decode(8, 157, 1);
    public static string GetTempExtension() => CachedStrings[9] ?? Decode(9, 158, 4);
    public static string GetCacheWriteWarning() => CachedStrings[10] ?? Decode(10, 162, 28);
    public static string GetOfflineNotice() => CachedStrings[11] ?? Decode(11, 190, 60);

    static MessageTable()
    {
        // There are twelve slots, one for each getter index from 0 to 11.
        CachedStrings = new string[12];
        EncryptedBytes = new byte[] { 207, 196, 195, 204, 215, 130, 157, 239, 227, 231, 255, 226, 231, 243, 229, 233, 245, 252, 93, 51, 33, 87, 63, 0, 84, 11, 53, 84, 59, 34, 83, 24, 52, 110, 24, 4, 104, 47, 45, 100, 40, 15, 101, 37, 55, 111, 48, 32, 117, 39, 2, 124, 20, 0, 116, 30, 47, 117, 40, 20, 115, 26, 1, 114, 81, 120, 14, 119, 106, 9, 123, 77, 4, 118, 104, 4, 108, 120, 12, 102, 71, 29, 64, 124, 27, 114, 105, 24, 126, 118, 21, 97, 93, 30, 115, 120, 47, 111, 69, 233, 135, 139, 35, 113, 88, 38, 74, 94, 46, 68, 121, 35, 98, 94, 61, 84, 75, 57, 65, 124, 53, 72, 126, 55, 65, 119, 50, 64, 162, 196, 148, 179, 77, 78, 88, 76, 78, 76, 71, 1, 69, 70, 71, 77, 95, 27, 74, 92, 84, 90, 95, 73, 87, 87, 10, 17, 24, 121, 26, 65, 103, 123, 107, 104, 122, 110, 96, 98, 101, 35, 99, 96, 101, 111, 97, 37, 109, 105, 113, 109, 123, 63, 122, 124, 123, 127, 117, 117, 44, 55, 243, 179, 209, 140, 210, 214, 136, 199, 205, 136, 222, 236, 143, 221, 234, 131, 217, 218, 157, 239, 208, 158, 194, 236, 153, 208, 234, 150, 250, 238, 158, 244, 201, 147, 242, 206, 173, 196, 219, 160, 240, 197, 165, 238, 254, 164, 214, 202, 161, 242, 232, 189, 248, 248, 183, 245, 208, 178, 238, 218 };
        // Each byte is XORed with its own position and with 170, so the result depends on where
        // the byte sits in the array.
        for (int i = 0; i < EncryptedBytes.Length; i++)
            EncryptedBytes[i] = (byte)(EncryptedBytes[i] ^ i ^ 170);
    }
}
