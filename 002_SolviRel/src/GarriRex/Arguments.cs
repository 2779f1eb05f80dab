/*
 * The command line of the GarriRex tools: "--name value" pairs and value-less switches, checked
 * against what each mode allows, and one argument quoted for a Windows command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GarriRex {
internal static class Arguments {
    /// <summary>
    /// Standard output and error are written as UTF-8 without a byte order mark, so scripts read
    /// the JSON and Chinese messages the same way whatever the console code page.
    /// </summary>
    internal static void Streams() {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Product.Utf8) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), Product.Utf8) { AutoFlush = true });
    }
    internal static Dictionary<string, string> Parse(string[] args, params string[] switches) {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i++) {
            string name = args[i];
            if (!Regex.IsMatch(name, "\\A--[a-z][a-z0-9-]*\\z")) throw new IOException("无法识别的参数：" + name);
            if (values.ContainsKey(name)) throw new IOException("参数重复：" + name);
            if (switches.Contains(name)) { values.Add(name, null); continue; }
            if (i + 1 >= args.Length) throw new IOException("参数缺少值：" + name);
            values.Add(name, args[++i]);
        }
        return values;
    }
    internal static void Only(Dictionary<string, string> values, params string[] allowed) {
        foreach (string name in values.Keys) if (!allowed.Contains(name)) throw new IOException("此模式不接受参数：" + name);
    }
    internal static string Need(Dictionary<string, string> values, string name) {
        string value;
        if (!values.TryGetValue(name, out value) || string.IsNullOrEmpty(value)) throw new IOException("缺少参数：" + name);
        return value;
    }
    internal static int Number(Dictionary<string, string> values, string name) {
        string text = Need(values, name); int value;
        if (!Regex.IsMatch(text, "\\A(0|[1-9][0-9]{0,8})\\z") || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
            throw new IOException("参数必须是整数：" + name);
        return value;
    }
    /// <summary>
    /// Quotes by the rules Windows programs use to split their command line: backslashes are
    /// doubled only before a quote or the closing quote, and each quote is escaped.
    /// </summary>
    internal static string Quote(string text) {
        if (text == null || text.IndexOf('\0') >= 0) throw new IOException("命令参数无效。");
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in text) {
            if (c == '\\') { backslashes++; continue; }
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
}
