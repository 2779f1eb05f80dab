/*
 * Where a notification leads inside the company's web system. It travels as JSON from the host's
 * notification answer through the window, a second client copy's pipe message and the page.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SolviRel.Client {
sealed class NoticeTarget {
    public string kind;
    internal void Validate() {
        if (kind == null || !Regex.IsMatch(kind, "\\A[a-z][a-z0-9-]{0,63}\\z")) throw new IOException("通知目标无效。");
    }
}
}
