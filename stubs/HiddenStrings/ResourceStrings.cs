// Stand-in for the hidden-string class of DORROLIX.Shared (part 002). The maker's texts are not
// part of this project: every accessor returns its own name, except where the code's own use
// admits nothing else; those carry a comment naming that use.
namespace DORROLIX.Shared;

internal static class ResourceStrings
{
    internal static string am() => "am";
    // empty default and start value (ShortcutIniReader)
    internal static string b() => "";
    internal static string bA() => "bA";
    internal static string ba() => "ba";
    internal static string bB() => "bB";
    internal static string bb() => "bb";
    internal static string bC() => "bC";
    internal static string bc() => "bc";
    internal static string bD() => "bD";
    internal static string bd() => "bd";
    internal static string Be() => "Be";
    internal static string bE() => "bE";
    internal static string be() => "be";
    internal static string Bf() => "Bf";
    internal static string bF() => "bF";
    internal static string bf() => "bf";
    internal static string BG() => "BG";
    internal static string bG() => "bG";
    internal static string bg() => "bg";
    internal static string bH() => "bH";
    internal static string bh() => "bh";
    internal static string bI() => "bI";
    internal static string bi() => "bi";
    internal static string bJ() => "bJ";
    internal static string bj() => "bj";
    internal static string bK() => "bK";
    internal static string bk() => "bk";
    // Guid format (AppLogger.InitializeSession)
    internal static string bL() => "N";
    internal static string bl() => "bl";
    internal static string bM() => "bM";
    internal static string bm() => "bm";
    internal static string bN() => "bN";
    internal static string bn() => "bn";
    internal static string bO() => "bO";
    internal static string bo() => "bo";
    internal static string bP() => "bP";
    internal static string bp() => "bp";
    internal static string bQ() => "bQ";
    internal static string bq() => "bq";
    internal static string bR() => "bR";
    internal static string br() => "br";
    internal static string Bs() => "Bs";
    internal static string bS() => "bS";
    internal static string bs() => "bs";
    internal static string BT() => "BT";
    internal static string Bt() => "Bt";
    // date format of each log line
    internal static string bT() => "O";
    internal static string bt() => "bt";
    internal static string BU() => "BU";
    // INI key, looked up ignoring case: must differ from BU beyond case
    internal static string Bu() => "Bu_";
    internal static string bU() => "bU";
    internal static string bu() => "bu";
    internal static string BV() => "BV";
    // INI key, looked up ignoring case: must differ from BV beyond case
    internal static string Bv() => "Bv_";
    internal static string bV() => "bV";
    internal static string bv() => "bv";
    internal static string BW() => "BW";
    // INI key, looked up ignoring case: must differ from BW beyond case
    internal static string Bw() => "Bw_";
    // number format of the rollover suffix
    internal static string bW() => "D";
    // Directory.GetFiles pattern that finds the files Write makes (stem + bv)
    internal static string bw() => "*" + bv();
    internal static string BX() => "BX";
    internal static string Bx() => "Bx";
    internal static string bX() => "bX";
    internal static string bx() => "bx";
    internal static string BY() => "BY";
    internal static string By() => "By";
    internal static string BZ() => "BZ";
    internal static string Bz() => "Bz";
    internal static string e() => "e";
    internal static string I() => "I";
    internal static string K() => "K";
    // date format of the log file stem; retention reads its first eight digits
    internal static string r() => "yyyyMMdd";
}
