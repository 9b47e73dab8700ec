using System.Globalization;
using System.Text;

namespace DalviZo.Core.IO.IFC;

/// <summary>
/// IFC 엔티티 행을 순차적으로 출력하는 라이터.
/// - 들여쓰기/양식은 #ID = IfcXxx(attrs); 형식 권장(표준 뷰어 호환).
/// - ID는 자동 증가.
/// </summary>
internal class IfcWriter
{
    private readonly StringBuilder _sb = new(50 * 1024 * 1024);
    private int _id = 0;

    /// <summary>
    /// IDs start at 1. CurrentId is the last one issued, or 0 before any.
    /// </summary>
    public int NextId() => ++_id;
    public int CurrentId => _id;

    public void AppendLine(string line) => _sb.AppendLine(line);
    public string Build() => _sb.ToString();

    // --- IFC 문자열(따옴표/이스케이프) ---
    public static string IfcText(string s)
    {
        // IFC STRING은 ' ' 사이, ' 포함 시 '' 로 이스케이프
        if (s == null) return "$";
        // A quote is doubled, so O'Neil becomes 'O''Neil'.
        return "'" + EscapeStep(s) + "'";
    }

    // \ 는 \\ 로, 비ASCII 문자는 \X2\hhhh\X0\ 로 인코딩
    private static string EscapeStep(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '\'') { sb.Append("''"); i++; }
            else if (c == '\\') { sb.Append("\\\\"); i++; }
            else if (c < 0x80) { sb.Append(c); i++; }
            else
            {
                sb.Append("\\X2\\");
                while (i < s.Length && s[i] >= 0x80) { sb.Append(((int)s[i]).ToString("X4", CultureInfo.InvariantCulture)); i++; }
                sb.Append("\\X0\\");
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Empty or whitespace-only text is written as the unset marker $.
    /// </summary>
    public static string IfcOptText(string s) => string.IsNullOrWhiteSpace(s) ? "$" : IfcText(s);

    /// <summary>
    /// Uses the invariant culture so the decimal mark is always a period. It keeps at least one and
    /// at most five decimals: 2 gives "2.0" and 1.234567 gives "1.23457".
    /// </summary>
    public static string R(double v) => v.ToString("0.0####", CultureInfo.InvariantCulture);
    public static string Pt3(double x, double y, double z) => $"({R(x)},{R(y)},{R(z)})";
    public static string Pt2(double x, double y) => $"({R(x)},{R(y)})";
    public static string Dir3(double x, double y, double z) => $"({R(x)},{R(y)},{R(z)})";
}

/// <summary>IFC GlobalId(22자) 생성기 — IFC Base64 문자 집합 사용.</summary>
internal static class IfcGuid
{
    private static readonly char[] Chars =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$".ToCharArray();

    public static string New() => ToIfcGuid(System.Guid.NewGuid());

    // GUID 바이트를 묶음별로 64진수 문자로 변환
    public static string ToIfcGuid(System.Guid guid)
    {
        // 앞 8바이트는 리틀엔디안으로
        var b = guid.ToByteArray();
        uint n0 = (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        ushort n1 = (ushort)(b[4] | (b[5] << 8));
        ushort n2 = (ushort)(b[6] | (b[7] << 8));
        // n0 상위 1바이트 2자 + 나머지 15바이트를 3바이트씩 4자 × 5
        // total = 2+4*5 = 22
        uint a0 = (uint)(n1 << 8 | n2 >> 8);
        uint a1 = (uint)((n2 & 0xFF) << 16 | b[8] << 8 | b[9]);
        uint a2 = (uint)(b[10] << 16 | b[11] << 8 | b[12]);
        uint a3 = (uint)(b[13] << 16 | b[14] << 8 | b[15]);

        // Character counts 2+4+4+4+4+4 give the fixed 22-character length and hold all 128 bits
        // (each 4-character chunk holds 24); each chunk is left-padded, so the total never varies.
        return Encode(n0 >> 24, 2) + Encode(n0 & 0xFFFFFF, 4) + Encode(a0, 4) + Encode(a1, 4) + Encode(a2, 4) + Encode(a3, 4); // 22자
    }

    private static string Encode(uint num, int len)
    {
        var arr = new char[len];
        for (int i = len - 1; i >= 0; i--)
        {
            // Digits are filled from the right, so leftover positions stay as Chars[0] ('0'). For
            // example, num 65 with len 3 gives "011".
            arr[i] = Chars[(int)(num % 64)];
            num /= 64;
        }
        return new string(arr);
    }
}
