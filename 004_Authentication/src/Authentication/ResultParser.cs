/*
 * Reads the launch mode and the argument template from the game-info section. The template is the
 * launch setting with its leading part removed, filled in by Utils.sprintf with one or both
 * arguments depending on the mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace Authentication
{
    internal static class ResultParser
    {
        internal static bool TryGetLaunchMode(IniSectionReader gameInfo, out Mode mode)
        {
            mode = Mode.Value0;
            string text = gameInfo.ReadValue(Localization.StringTable.Bc());
            // Blank or unparseable text yields false with the mode left at Value0; Enum.TryParse
            // also accepts numeric text and is case-sensitive here.
            return !string.IsNullOrWhiteSpace(text) && Enum.TryParse<Mode>(text, out mode);
        }

        internal static Mode GetLaunchMode(IniSectionReader gameInfo)
        {
            Mode mode;
            if (!ResultParser.TryGetLaunchMode(gameInfo, out mode))
            {
                throw new ArgumentException(Localization.StringTable.BD());
            }
            return mode;
        }

        internal static string FormatTemplate(IniSectionReader gameInfo, Mode mode, string firstArgument, string secondArgument)
        {
            string text = gameInfo.ReadValue(Localization.StringTable.aq());
            // Drops everything up to four characters past the marker's start; with the marker at
            // index 10, the first 14 characters go. When the marker is absent, IndexOf gives -1
            // and only the first three characters are removed.
            text = text.Remove(0, text.IndexOf(Localization.StringTable.aX()) + 4);
            // Value9 fills only the first argument and Value8 only the second; every other mode
            // passes both, in order.
            if (Mode.Value9 == mode)
            {
                text = Utils.sprintf(text, new object[] { firstArgument });
            }
            else if (Mode.Value8 == mode)
            {
                text = Utils.sprintf(text, new object[] { secondArgument });
            }
            else
            {
                text = Utils.sprintf(text, new object[] { firstArgument, secondArgument });
            }
            return text;
        }
    }
}
