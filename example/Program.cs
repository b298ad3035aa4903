using System;

/// <summary>
/// Does SQL Server's part: asks the DLL for its ODS version, as the host does on load, then runs
/// one procedure with the command line's parameters through the opends60 stand-in, which prints
/// each message sent to the client.
/// </summary>
static class Program
{
    static unsafe int Main(string[] args)
    {
        uint version = Module.__GetXpVersion();
        Console.WriteLine("ODS version {0}.{1}.{2}", version >> 24, (version >> 16) & 0xFF, version & 0xFFFF);
        bool split = args.Length > 0 && args[0] == "xp_regex_split";
        if (!split && (args.Length == 0 || args[0] != "xp_regex_format"))
        {
            Console.WriteLine("usage: example.exe xp_regex_split <input> <pattern> <index> | xp_regex_format <input> <pattern> <format>");
            return 1;
        }
        object[] values = new object[Math.Min(args.Length - 1, 3)];
        Array.Copy(args, 1, values, 0, values.Length);
        if (split && values.Length == 3)
        {
            values[2] = int.Parse(args[3]);
        }
        srv_proc* call = OdsHost.Open(values);
        int result = split ? Module.xp_regex_split(call) : Module.xp_regex_format(call);
        Console.WriteLine("@output = {0}", OdsHost.Output(call) ?? "NULL");
        Console.WriteLine("return value = {0}", result);
        OdsHost.Close(call);
        return result;
    }
}
