/*
 * The desktop client's command line: --origin names the host computer's own local company
 * (http://127.0.0.1:<port>), --background starts hidden in the tray, and --isolated runs a test copy
 * with its own data folder that changes no LAN connection and sends no Windows notification.
 */
using System.IO;
using System.Text.RegularExpressions;
using GarriRex;

namespace SolviRel.Client {
sealed class Options {
    internal string Origin;
    internal bool Background, Isolated;

    internal static Options Parse(string[] args) {
        var values = Arguments.Parse(args, "--background", "--isolated");
        Arguments.Only(values, "--origin", "--background", "--isolated");
        string origin; values.TryGetValue("--origin", out origin);
        if (origin != null && (!Regex.IsMatch(origin, "\\Ahttp://127\\.0\\.0\\.1:[1-9][0-9]{0,4}\\z") || int.Parse(origin.Substring(17)) > 65535))
            throw new IOException("--origin 只接受本机地址 http://127.0.0.1:<端口>。");
        return new Options { Origin = origin, Background = values.ContainsKey("--background"), Isolated = values.ContainsKey("--isolated") };
    }
}
}
