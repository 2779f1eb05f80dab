/*
 * JSON through the framework's JavaScriptSerializer, with a size limit on every call. Reads of a
 * required value take it only in the expected type, and every failure is an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace GarriRex {
internal static class Json {
    internal static string Encode(object value) { return Encode(value, 131072); }
    internal static string Encode(object value, int maximum) {
        try { return new JavaScriptSerializer { MaxJsonLength = maximum }.Serialize(value); }
        catch (InvalidOperationException error) { throw new IOException("数据超过允许大小。", error); }
    }
    internal static T Decode<T>(string text, int maximum) {
        if (text == null || text.Length > maximum) throw new IOException("JSON 缺失或超过允许大小。");
        try { return new JavaScriptSerializer { MaxJsonLength = maximum }.Deserialize<T>(text); }
        catch (ArgumentException error) { throw new IOException("JSON 格式无效。", error); }
        catch (InvalidOperationException error) { throw new IOException("JSON 内容无效。", error); }
    }
    internal static Dictionary<string, object> Object(string text, int maximum) {
        var value = Decode<object>(text, maximum) as Dictionary<string, object>;
        if (value == null) throw new IOException("JSON 必须是一个对象。");
        return value;
    }
    static T Required<T>(Dictionary<string, object> value, string name) {
        object found;
        if (value == null || !value.TryGetValue(name, out found) || !(found is T)) throw new IOException("JSON 字段缺失或类型错误：" + name);
        return (T)found;
    }
    internal static string String(Dictionary<string, object> value, string name) { return Required<string>(value, name); }
    internal static int Integer(Dictionary<string, object> value, string name) { return Required<int>(value, name); }
    internal static bool Boolean(Dictionary<string, object> value, string name) { return Required<bool>(value, name); }
    internal static void Keys(Dictionary<string, object> value, params string[] names) {
        if (value.Count != names.Length || !names.All(value.ContainsKey)) throw new IOException("JSON 字段与约定不符。");
    }
}
}
