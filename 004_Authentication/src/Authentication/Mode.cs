namespace Authentication
{
    /// <summary>
    /// Launch mode read from the game info (by name or number): Value0 starts the installed game as
    /// it is; the others fill the launch template (see ResultParser.FormatTemplate).
    /// </summary>
    internal enum Mode
    {
        Value0 = 0,
        Value1 = 1,
        Value8 = 8,
        Value9 = 9
    }
}
