/*
 * Reads the host's /api/desktop/notifications answer:
 *   {"serverId":"<uuid>","userId":"<uuid>","items":[{"id":"<text>","target":{"kind":"..."}}, ...]}
 * The answer must be for this company and this account. Items already in binding.seen are left out.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarriRex;

namespace SolviRel.Client {
static class NoticePoll {
    internal static List<Dictionary<string, object>> Validate(string text, SavedCompany company, NoticeBinding binding) {
        binding.Validate(company);
        var answer = Json.Object(text, 2 * 1024 * 1024);
        Json.Keys(answer, "serverId", "userId", "items");
        if (Json.String(answer, "serverId") != company.serverId || Json.String(answer, "userId") != binding.userId)
            throw new IOException("提醒不属于当前公司或当前账号。");
        var items = answer["items"] as System.Collections.IList;
        if (items == null || items.Count > 500) throw new IOException("提醒列表格式无效。");
        var ids = new HashSet<string>();
        var fresh = new List<Dictionary<string, object>>();
        foreach (object value in items) {
            var item = value as Dictionary<string, object>;
            if (item == null) throw new IOException("提醒格式无效。");
            Json.Keys(item, "id", "target");
            string id = Json.String(item, "id");
            if (id.Length == 0 || id.Length > 180 || id.Any(char.IsControl) || !ids.Add(id)) throw new IOException("提醒标识无效。");
            if (!(item["target"] is Dictionary<string, object>)) throw new IOException("通知目标无效。");
            Json.Decode<NoticeTarget>(Json.Encode(item["target"], 65536), 65536).Validate();
            if (!binding.seen.Contains(id)) fresh.Add(item);
        }
        return fresh;
    }
}
}
