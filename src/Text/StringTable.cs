/*
 * Supplies fixed strings stored as XOR-masked UTF-8 bytes and decoded on first use. The static
 * constructor allocates a 56-slot cache and unmasks EncodedBytes in place, so getters only ever
 * see plain UTF-8. Each GetTextN returns its cache slot when filled, or calls Decode with a fixed
 * offset and byte count, which stores the string in slot N before returning it. Slices are laid
 * end to end, each offset equal to the previous offset plus its count.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace Text {
[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
internal class StringTable {
/// <summary>
/// Masked in the initializer, then rewritten in place by the static constructor; after that it
/// holds plain UTF-8, and unmasking it a second time would corrupt it.
/// </summary>
internal static byte[] EncodedBytes;
/// <summary>
/// Slot N belongs to GetTextN; a null entry means that text has not been decoded yet.
/// </summary>
internal static string[] DecodedCache;
/// <summary>
/// Index, offset and count travel together from each getter; a wrong offset or count would cache
/// the wrong text under that index for the rest of the process.
/// </summary>
static string Decode(int index, int offset, int count) {
string text = Encoding.UTF8.GetString(EncodedBytes, offset, count);
DecodedCache[index] = text;
return text;
}
public static string GetText0() {
// ?? decodes only while the slot is null, so the first call reads bytes 0 to 6 and later calls
// return the cached string.
return DecodedCache[0]??Decode(0, 0, 7);
}
public static string GetText1() {
// Starts at 7, where GetText0's 7 bytes end, and reads 13 bytes up to byte 19.
return DecodedCache[1]??Decode(1, 7, 13);
}
public static string GetText2() {
// Offset 20 is 7 plus 13, and the 19 bytes run through byte 38.
return DecodedCache[2]??Decode(2, 20, 19);
}
public static string GetText3() {
// Offset 39 is 20 plus 19; these 5 bytes span 39 to 43.
return DecodedCache[3]??Decode(3, 39, 5);
}
public static string GetText4() {
return DecodedCache[4]??Decode(4, 44, 10);
}
public static string GetText5() {
return DecodedCache[5]??Decode(5, 54, 7);
}
public static string GetText6() {
// 20 bytes from 61 end at 80, so GetText7 begins at 81.
return DecodedCache[6]??Decode(6, 61, 20);
}
public static string GetText7() {
return DecodedCache[7]??Decode(7, 81, 4);
}
public static string GetText8() {
return DecodedCache[8]??Decode(8, 85, 5);
}
public static string GetText9() {
// 18 bytes from 90 end at 107, and GetText10 begins at 108.
return DecodedCache[9]??Decode(9, 90, 18);
}
public static string GetText10() {
return DecodedCache[10]??Decode(10, 108, 7);
}
public static string GetText11() {
return DecodedCache[11]??Decode(11, 115, 20);
}
public static string GetText12() {
return DecodedCache[12]??Decode(12, 135, 3);
}
public static string GetText13() {
return DecodedCache[13]??Decode(13, 138, 16);
}
public static string GetText14() {
return DecodedCache[14]??Decode(14, 154, 14);
}
public static string GetText15() {
return DecodedCache[15]??Decode(15, 168, 10);
}
public static string GetText16() {
return DecodedCache[16]??Decode(16, 178, 3);
}
public static string GetText17() {
return DecodedCache[17]??Decode(17, 181, 4);
}
public static string GetText18() {
return DecodedCache[18]??Decode(18, 185, 5);
}
public static string GetText19() {
return DecodedCache[19]??Decode(19, 190, 8);
}
public static string GetText20() {
return DecodedCache[20]??Decode(20, 198, 9);
}
public static string GetText21() {
return DecodedCache[21]??Decode(21, 207, 11);
}
public static string GetText22() {
// The longest slice: 256 bytes from 218 through 473, so GetText23 begins at 474.
return DecodedCache[22]??Decode(22, 218, 256);
}
public static string GetText23() {
return DecodedCache[23]??Decode(23, 474, 1);
}
public static string GetText24() {
return DecodedCache[24]??Decode(24, 475, 24);
}
public static string GetText25() {
return DecodedCache[25]??Decode(25, 499, 25);
}
public static string GetText26() {
return DecodedCache[26]??Decode(26, 524, 8);
}
public static string GetText27() {
return DecodedCache[27]??Decode(27, 532, 5);
}
public static string GetText28() {
return DecodedCache[28]??Decode(28, 537, 5);
}
public static string GetText29() {
return DecodedCache[29]??Decode(29, 542, 6);
}
public static string GetText30() {
return DecodedCache[30]??Decode(30, 548, 3);
}
public static string GetText31() {
return DecodedCache[31]??Decode(31, 551, 4);
}
public static string GetText32() {
return DecodedCache[32]??Decode(32, 555, 12);
}
public static string GetText33() {
return DecodedCache[33]??Decode(33, 567, 4);
}
public static string GetText34() {
return DecodedCache[34]??Decode(34, 571, 7);
}
public static string GetText35() {
return DecodedCache[35]??Decode(35, 578, 11);
}
public static string GetText36() {
return DecodedCache[36]??Decode(36, 589, 10);
}
public static string GetText37() {
return DecodedCache[37]??Decode(37, 599, 10);
}
public static string GetText38() {
return DecodedCache[38]??Decode(38, 609, 18);
}
public static string GetText39() {
return DecodedCache[39]??Decode(39, 627, 20);
}
public static string GetText40() {
return DecodedCache[40]??Decode(40, 647, 6);
}
public static string GetText41() {
return DecodedCache[41]??Decode(41, 653, 10);
}
public static string GetText42() {
return DecodedCache[42]??Decode(42, 663, 9);
}
public static string GetText43() {
// A count of zero consumes no bytes, so GetText44 starts at the same offset, 672.
return DecodedCache[43]??Decode(43, 672, 0);
}
public static string GetText44() {
return DecodedCache[44]??Decode(44, 672, 6);
}
public static string GetText45() {
return DecodedCache[45]??Decode(45, 678, 11);
}
public static string GetText46() {
return DecodedCache[46]??Decode(46, 689, 23);
}
public static string GetText47() {
return DecodedCache[47]??Decode(47, 712, 7);
}
public static string GetText48() {
return DecodedCache[48]??Decode(48, 719, 3);
}
public static string GetText49() {
return DecodedCache[49]??Decode(49, 722, 3);
}
public static string GetText50() {
return DecodedCache[50]??Decode(50, 725, 2);
}
public static string GetText51() {
// 38 bytes from 727 end at 764; the four slices after it are 40 bytes each, at 765, 805, 845 and
// 885.
return DecodedCache[51]??Decode(51, 727, 38);
}
public static string GetText52() {
return DecodedCache[52]??Decode(52, 765, 40);
}
public static string GetText53() {
return DecodedCache[53]??Decode(53, 805, 40);
}
public static string GetText54() {
return DecodedCache[54]??Decode(54, 845, 40);
}
public static string GetText55() {
// The last slice covers bytes 885 through 924, so the table must hold at least 925 bytes.
return DecodedCache[55]??Decode(55, 885, 40);
}
static StringTable() {
// One slot for each of GetText0 through GetText55, all null so that every getter decodes on its
// first call.
DecodedCache = new string[56]{null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null};
EncodedBytes = new byte[]{223, 216, 205, 219, 234, 198, 222, 193, 203, 192, 197, 207, 197, 194, 138, 213, 214, 210, 203, 205, 253, 208, 201, 209, 214, 147, 222, 222, 194, 151, 219, 197, 239, 229, 168, 239, 231, 227, 233, 203, 235, 239, 229, 161, 166, 233, 235, 241, 186, 253, 247, 236, 240, 251, 243, 237, 247, 225, 241, 246, 238, 248, 228, 240, 152, 138, 143, 145, 192, 141, 153, 132, 142, 135, 191, 140, 137, 131, 145, 137, 159, 143, 157, 138, 138, 179, 149, 147, 135, 139, 188, 152, 152, 130, 140, 219, 168, 190, 161, 165, 170, 144, 161, 162, 166, 182, 172, 164, 145, 174, 170, 161, 181, 172, 171, 142, 183, 177, 184, 178, 165, 160, 254, 179, 163, 190, 184, 177, 117, 70, 71, 77, 91, 67, 73, 96, 67, 64, 109, 64, 69, 9, 70, 80, 83, 87, 92, 102, 83, 80, 88, 72, 94, 86, 117, 73, 85, 82, 68, 65, 99, 100, 102, 51, 46, 116, 60, 112, 114, 111, 105, 114, 114, 40, 96, 108, 121, 111, 115, 124, 103, 123, 117, 126, 102, 114, 98, 99, 119, 110, 40, 58, 11, 25, 26, 8, 23, 81, 63, 4, 5, 13, 1, 21, 19, 21, 1, 54, 50, 58, 73, 14, 23, 11, 20, 47, 33, 50, 52, 53, 53, 54, 64, 70, 11, 124, 13, 124, 125, 126, 117, 126, 4, 0, 119, 0, 3, 114, 113, 114, 99, 25, 106, 111, 102, 29, 101, 30, 19, 22, 100, 21, 103, 110, 18, 97, 147, 155, 238, 236, 154, 235, 152, 236, 228, 151, 229, 231, 147, 158, 229, 145, 251, 250, 140, 141, 248, 141, 142, 133, 240, 240, 128, 242, 131, 246, 133, 129, 185, 187, 184, 184, 190, 205, 206, 184, 176, 186, 178, 197, 182, 191, 193, 196, 217, 221, 175, 221, 171, 171, 165, 216, 161, 167, 212, 163, 215, 161, 165, 161, 210, 222, 218, 170, 219, 216, 170, 168, 160, 212, 164, 162, 209, 211, 160, 163, 207, 195, 203, 204, 206, 188, 196, 188, 182, 176, 195, 194, 183, 193, 181, 197, 140, 142, 253, 240, 250, 248, 245, 140, 246, 129, 240, 132, 128, 241, 242, 240, 238, 153, 154, 152, 238, 235, 232, 155, 225, 234, 232, 228, 229, 231, 224, 229, 18, 104, 107, 27, 22, 29, 24, 111, 17, 20, 24, 23, 103, 99, 29, 102, 10, 8, 126, 11, 13, 122, 5, 10, 11, 7, 5, 7, 112, 2, 117, 4, 57, 50, 73, 75, 74, 63, 52, 58, 65, 71, 52, 53, 71, 52, 55, 61, 45, 42, 91, 41, 92, 39, 44, 37, 32, 34, 32, 38, 36, 86, 35, 33, 44, 93, 90, 81, 91, 42, 41, 84, 32, 34, 36, 87, 39, 83, 81, 85, 74, 78, 61, 73, 73, 71, 76, 72, 69, 49, 67, 36, 5, 18, 6, 57, 37, 44, 33, 39, 17, 3, 37, 46, 39, 45, 35, 36, 15, 41, 50, 36, 54, 50, 60, 12, 45, 58, 46, 17, 61, 52, 57, 63, 9, 4, 61, 50, 196, 202, 220, 220, 220, 202, 232, 200, 214, 194, 201, 205, 224, 194, 197, 209, 207, 201, 221, 202, 216, 217, 227, 216, 237, 213, 214, 238, 210, 232, 222, 212, 249, 251, 237, 251, 254, 252, 185, 224, 235, 239, 239, 249, 228, 232, 252, 246, 255, 233, 241, 252, 237, 231, 239, 238, 226, 230, 244, 226, 225, 254, 224, 246, 130, 217, 164, 128, 141, 138, 130, 142, 135, 183, 153, 145, 131, 162, 138, 145, 159, 137, 136, 139, 151, 140, 153, 152, 156, 135, 149, 131, 134, 133, 157, 134, 175, 135, 161, 170, 171, 161, 191, 168, 226, 170, 179, 225, 175, 169, 178, 164, 182, 178, 188, 138, 183, 184, 178, 188, 166, 166, 162, 180, 246, 190, 167, 245, 67, 69, 94, 72, 66, 70, 72, 108, 70, 71, 79, 79, 85, 68, 75, 72, 74, 84, 86, 92, 80, 75, 79, 89, 87, 69, 89, 82, 83, 104, 93, 81, 107, 101, 123, 126, 107, 125, 67, 120, 118, 35, 111, 103, 38, 67, 101, 113, 127, 69, 67, 120, 51, 101, 93, 48, 72, 35, 61, 40, 74, 60, 59, 72, 64, 86, 19, 89, 66, 92, 17, 73, 38, 44, 35, 53, 63, 55, 33, 33, 46, 63, 3, 73, 3, 48, 65, 6, 66, 67, 49, 48, 53, 66, 66, 55, 103, 8, 12, 125, 122, 98, 125, 124, 38, 115, 109, 121, 5, 4, 118, 104, 106, 107, 27, 105, 106, 25, 31, 111, 107, 102, 21, 20, 43, 96, 23, 16, 152, 146, 152, 232, 236, 236, 148, 239, 154, 225, 152, 145, 148, 145, 145, 157, 138, 131, 249, 139, 138, 249, 248, 137, 134, 241, 245, 134, 240, 142, 132, 140, 204, 191, 185, 203, 207, 183, 207, 206, 183, 182, 193, 184, 199, 177, 197, 193, 223, 222, 221, 172, 167, 166, 222, 170, 211, 208, 211, 210, 161, 164, 214, 212, 211, 175, 223, 171, 175, 222, 213, 223, 166, 213, 161, 208, 209, 165, 213, 160, 184, 189, 206, 193, 187, 185, 184, 188, 176, 192, 193, 199, 192, 207, 195, 199, 137, 243, 255, 241, 252, 140, 244, 254, 246, 129, 134, 240, 255, 243, 247, 129, 234, 234, 155, 232, 233, 154, 159, 232, 150, 224, 229, 225, 230, 230, 144, 228, 24, 109, 25, 24, 111, 107, 111, 107, 20, 20, 97, 23, 16, 19, 16, 16, 13, 8, 12, 15, 8, 122, 15, 8, 7, 4, 118, 114, 119};
// Each byte is XORed with its own index and 170, and the byte cast keeps only the low 8 bits, so
// positions 256 apart share a mask; at index 1 the mask is 1 ^ 170 = 171.
for (int index = 0; index < EncodedBytes.Length; index++)
{
EncodedBytes[index] = ((byte)(EncodedBytes[index]^index^170));
}
}
}
}
