// Stand-in for the hidden-string class of the remover's files (part 003, and its shortcut files
// compiled into DORROLIX.Shared). The maker's texts are not part of this project: every accessor
// returns its own name, except where the code's own use admits nothing else; those carry a
// comment naming that use.
namespace Strings;

internal static class StringPool
{
    internal static string GetString0() => "GetString0";
    // date format of each log line
    internal static string GetString1() => "O";
    internal static string GetString2() => "GetString2";
    internal static string GetString3() => "GetString3";
    internal static string GetString4() => "GetString4";
    internal static string GetString5() => "GetString5";
    // date format of the per-day log file name
    internal static string GetString6() => "yyyyMMdd";
    internal static string GetString7() => "GetString7";
    internal static string GetString8() => "GetString8";
    internal static string GetString9() => "GetString9";
    internal static string GetString10() => "GetString10";
    internal static string GetString11() => "GetString11";
    internal static string GetString12() => "GetString12";
    internal static string GetString13() => "GetString13";
    internal static string GetString14() => "GetString14";
    internal static string GetString15() => "GetString15";
    internal static string GetString16() => "GetString16";
    internal static string GetString17() => "GetString17";
    internal static string GetString18() => "GetString18";
    internal static string GetString26() => "GetString26";
    // empty string: field defaults and the argument of non-quiet child runs
    internal static string GetString28() => "";
    internal static string GetString33() => "GetString33";
    internal static string GetString108() => "GetString108";
    internal static string GetString109() => "GetString109";
    internal static string GetString110() => "GetString110";
    internal static string GetString111() => "GetString111";
    internal static string GetString112() => "GetString112";
    internal static string GetString113() => "GetString113";
    internal static string GetString114() => "GetString114";
    internal static string GetString115() => "GetString115";
    internal static string GetString116() => "GetString116";
    // four characters: the URL line is read back with Substring(4)
    internal static string GetString117() => "G117";
    internal static string GetString118() => "GetString118";
    internal static string GetString119() => "GetString119";
    internal static string GetString120() => "GetString120";
    internal static string GetString121() => "GetString121";
    internal static string GetString122() => "GetString122";
    internal static string GetString123() => "GetString123";
    internal static string GetString124() => "GetString124";
    internal static string GetString125() => "GetString125";
    internal static string GetString126() => "GetString126";
    internal static string GetString127() => "GetString127";
    internal static string GetString128() => "GetString128";
    internal static string GetString129() => "GetString129";
    internal static string GetString130() => "GetString130";
    internal static string GetString131() => "GetString131";
    internal static string GetString132() => "GetString132";
    internal static string GetString133() => "GetString133";
    internal static string GetString159() => "GetString159";
    internal static string GetString160() => "GetString160";
    internal static string GetString161() => "GetString161";
    internal static string GetString162() => "GetString162";
}
