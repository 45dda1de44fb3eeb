// Stand-in for the hidden-string class of Authentication (part 004). The maker's texts are not part
// of this project: every accessor returns its own name, except where the code's own use admits
// nothing else; those carry a comment naming that use.
using System;

namespace Localization;

internal static class StringTable
{
    internal static string a() => "a";
    internal static string A() => "A";
    internal static string aa() => "aa";
    internal static string aA() => "aA";
    internal static string ab() => "ab";
    internal static string aB() => "aB";
    internal static string ac() => "ac";
    internal static string aC() => "aC";
    internal static string ad() => "ad";
    internal static string aD() => "aD";
    internal static string ae() => "ae";
    internal static string aE() => "aE";
    internal static string af() => "af";
    internal static string aF() => "aF";
    internal static string ag() => "ag";
    internal static string aG() => "aG";
    internal static string ah() => "ah";
    internal static string aH() => "aH";
    internal static string ai() => "ai";
    internal static string aI() => "aI";
    // per-byte format giving two hex characters (AppInfo hash)
    internal static string aj() => "x2";
    internal static string aJ() => "aJ";
    internal static string ak() => "ak";
    internal static string aK() => "aK";
    internal static string al() => "al";
    internal static string aL() => "aL";
    internal static string am() => "am";
    internal static string aM() => "aM";
    internal static string an() => "an";
    internal static string aN() => "aN";
    internal static string ao() => "ao";
    internal static string aO() => "aO";
    internal static string ap() => "ap";
    internal static string aP() => "aP";
    internal static string aq() => "aq";
    // date format of the InstallLocator log line
    internal static string aQ() => "O";
    internal static string ar() => "ar";
    internal static string aR() => "aR";
    internal static string @as() => "as";
    internal static string aS() => "aS";
    internal static string at() => "at";
    internal static string aT() => "aT";
    internal static string au() => "au";
    internal static string aU() => "aU";
    internal static string av() => "av";
    internal static string aV() => "aV";
    internal static string aw() => "aw";
    internal static string aW() => "aW";
    internal static string ax() => "ax";
    // a four-character marker: the + 4 in InstallLocator and ResultParser
    internal static string aX() => "_aX_";
    // directory separator: InstallLocator appends it before Path.GetDirectoryName
    internal static string ay() => System.IO.Path.DirectorySeparatorChar.ToString();
    internal static string aY() => "aY";
    internal static string az() => "az";
    internal static string aZ() => "aZ";
    internal static string b() => "b";
    // the empty string: start value, default, Replace target, version and hash fallback
    internal static string B() => "";
    internal static string ba() => "ba";
    internal static string bA() => "bA";
    internal static string Ba() => "Ba";
    internal static string BA() => "BA";
    internal static string bb() => "bb";
    internal static string bB() => "bB";
    internal static string Bb() => "Bb";
    internal static string BB() => "BB";
    internal static string bc() => "bc";
    internal static string bC() => "bC";
    internal static string Bc() => "Bc";
    internal static string BC() => "BC";
    internal static string bd() => "bd";
    internal static string bD() => "bD";
    internal static string Bd() => "Bd";
    internal static string BD() => "BD";
    internal static string be() => "be";
    internal static string bE() => "bE";
    internal static string Be() => "Be";
    internal static string BE() => "BE";
    internal static string bf() => "bf";
    internal static string bF() => "bF";
    internal static string Bf() => "Bf";
    internal static string BF() => "BF";
    internal static string bg() => "bg";
    internal static string bG() => "bG";
    // media type of the JSON body that HttpHelper.PostString sends (StringContent throws on an invalid one)
    internal static string BG() => "application/json";
    internal static string bh() => "bh";
    internal static string bH() => "bH";
    internal static string bi() => "bi";
    internal static string bI() => "bI";
    internal static string bj() => "bj";
    internal static string bJ() => "bJ";
    internal static string bk() => "bk";
    internal static string bK() => "bK";
    internal static string bl() => "bl";
    internal static string bL() => "bL";
    internal static string bm() => "bm";
    internal static string bM() => "bM";
    internal static string bn() => "bn";
    internal static string bN() => "bN";
    internal static string bo() => "bo";
    internal static string bO() => "bO";
    internal static string bp() => "bp";
    internal static string bP() => "bP";
    internal static string Bp() => "Bp";
    internal static string BP() => "BP";
    internal static string Bq() => "Bq";
    internal static string BQ() => "BQ";
    internal static string Br() => "Br";
    internal static string BR() => "BR";
    internal static string Bs() => "Bs";
    internal static string BS() => "BS";
    internal static string Bt() => "Bt";
    internal static string BT() => "BT";
    internal static string Bu() => "Bu";
    // separator of the downloader argument: WebStartLaunchParameter.Parse and MainWindow split on '|'
    internal static string BU() => "|";
    internal static string Bv() => "Bv";
    internal static string BV() => "BV";
    internal static string Bw() => "Bw";
    internal static string BW() => "BW";
    internal static string Bx() => "Bx";
    internal static string BX() => "BX";
    internal static string By() => "By";
    internal static string BY() => "BY";
    internal static string Bz() => "Bz";
    internal static string BZ() => "BZ";
    internal static string c() => "c";
    internal static string C() => "C";
    internal static string d() => "d";
    internal static string D() => "D";
    internal static string e() => "e";
    // type name for Type.GetType (Command.Create): the fallback for an unknown command
    internal static string E() => "AlriTec.EmptyCommand";
    internal static string f() => "f";
    internal static string F() => "F";
    internal static string g() => "g";
    internal static string G() => "G";
    // type name for Type.GetType (Command.Create); its Execute compares with I
    internal static string h() => "AlriTec.SelectGamePathCommand";
    internal static string H() => "H";
    internal static string i() => "i";
    internal static string I() => "I";
    internal static string j() => "j";
    // type name for Type.GetType (Command.Create); its Execute compares with j
    internal static string J() => "AlriTec.StartGameCommand";
    // type name for Type.GetType (Command.Create), mapped from f (see K)
    internal static string k() => "AlriTec.StartGameCommand06009";
    // type name for Type.GetType (Command.Create), mapped from the direct-launch value F; the code does not
    // say which of K and k is 06007 and which 06009: K is taken as the downloader, k as the 06009 start
    internal static string K() => "AlriTec.LaunchDownloaderCommand06007";
    // alphabet of PayloadCodec (one of the four that keyOffset % 4 reaches): sixteen distinct characters,
    // one per hex digit
    internal static string l() => "0123456789abcdef";
    internal static string L() => "L";
    // alphabet of PayloadCodec (one of the four that keyOffset % 4 reaches): sixteen distinct characters,
    // one per hex digit
    internal static string m() => "0123456789abcdef";
    // alphabet of PayloadCodec (one of the four that keyOffset % 4 reaches): sixteen distinct characters,
    // one per hex digit
    internal static string M() => "0123456789abcdef";
    internal static string n() => "n";
    // alphabet of PayloadCodec (one of the four that keyOffset % 4 reaches): sixteen distinct characters,
    // one per hex digit
    internal static string N() => "0123456789abcdef";
    internal static string o() => "o";
    internal static string O() => "O";
    internal static string p() => "p";
    internal static string P() => "P";
    internal static string q() => "q";
    internal static string Q() => "Q";
    internal static string r() => "r";
    internal static string R() => "R";
    internal static string s() => "s";
    internal static string S() => "S";
    internal static string t() => "t";
    internal static string T() => "T";
    internal static string u() => "u";
    internal static string U() => "U";
    // update-check address (Program.Main): the service at DORROLIX_SERVICE_URL where set, on the path
    // of UpdateService.CheckVersionApi
    internal static string v() => Environment.GetEnvironmentVariable("DORROLIX_SERVICE_URL") is { Length: > 0 } url
        ? url.TrimEnd('/') + new Uri(DORROLIX.Shared.Update.UpdateService.CheckVersionApi).AbsolutePath
        : "v";
    internal static string V() => "V";
    internal static string w() => "w";
    internal static string W() => "W";
    internal static string x() => "x";
    internal static string X() => "X";
    internal static string y() => "y";
    internal static string Y() => "Y";
    // argument separator of the patcher command line (the arguments are quoted by Program.QuoteArgument)
    internal static string z() => " ";
    internal static string Z() => "Z";
}
