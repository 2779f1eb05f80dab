/*
 * Keeps one running copy per user and root folder: the constructor tries the named mutex once, and
 * Owns tells the caller whether this process got it. A later copy calls Forward to send its notice
 * target as one JSON line to the pipe that the owner serves from Listen. Listen accepts one client
 * at a time and either hands the target to opened or answers an exit-for-update command before
 * calling exiting.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarriRex;

namespace SolviRel.Client {
sealed class SingleClient : IDisposable {
    readonly string pipeName;
    readonly Mutex mutex;
    readonly bool owns;
    NamedPipeServerStream waiting;
    bool disposed;

    internal SingleClient(string root) {
        // Lowercasing the full path makes differently cased spellings of one folder share a key,
        // and the SID keeps users apart.
        string key = Product.Hash(Product.Utf8.GetBytes(Path.GetFullPath(root).ToLowerInvariant() + ":" + Product.Sid));
        pipeName = "RentClient-" + key;
        bool created;
        mutex = new Mutex(false, "Local\\" + pipeName, out created);
        // WaitOne(0) returns at once, and a mutex abandoned by a dead copy still grants ownership.
        try { owns = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owns = true; }
    }

    internal bool Owns { get { return owns; } }

    internal void Forward(NoticeTarget target) {
        using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out)) {
            // Throws if no listener accepts within 5000 ms.
            client.Connect(5000);
            using (var writer = new StreamWriter(client, Product.Utf8)) { writer.WriteLine(Json.Encode(new { target }, 131072)); writer.Flush(); }
        }
    }

    internal void Listen(Action<NoticeTarget> opened, Action<Exception> failure, Action exiting) {
        Task.Run(() => { while (!disposed) { try {
            var security = new PipeSecurity();
            // Drops inherited rules, so only the current user's rule grants access.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security)) {
                waiting = pipe;
                pipe.WaitForConnection();
                if (disposed) break;
                var buffer = new byte[2049];
                int count = 0;
                // Reads until a newline, end of stream, or 2049 bytes; after 3 s the timer
                // disposes the pipe so a stalled sender makes Read throw.
                using (var timeout = new Timer(delegate { pipe.Dispose(); }, null, 3000, -1)) while (count < buffer.Length) { int read = pipe.Read(buffer, count, buffer.Length - count); if (read == 0) break; count += read; if (Array.IndexOf(buffer, (byte)10, 0, count) >= 0) break; }
                // Only a full buffer passes 2048, meaning no newline came in time.
                if (count > 2048) throw new IOException("窗口唤醒参数超过限制。");
                var request = Json.Object(Product.Utf8.GetString(buffer, 0, count), 65536);
                if (request.ContainsKey("command")) {
                    Json.Keys(request, "command"); if (Json.String(request, "command") != "exit-for-update") throw new IOException("窗口更新请求无效。");
                    using (var writer = new StreamWriter(pipe, Product.Utf8, 1024, true)) { var process = System.Diagnostics.Process.GetCurrentProcess(); writer.WriteLine(Json.Encode(new { pid = process.Id, startedAt = process.StartTime.ToUniversalTime().Ticks.ToString() }, 131072)); writer.Flush(); }
                    exiting(); continue;
                }
                // A null target still reaches opened; only non-null ones are validated.
                Json.Keys(request, "target"); var target = request["target"] == null ? null : Json.Decode<NoticeTarget>(Json.Encode(request["target"], 131072), 65536); if (target != null) target.Validate(); opened(target);
            }
        } catch (Exception error) { if (disposed) break; failure(error); Thread.Sleep(1000); } } });
    }

    /// <summary>
    /// Disposing the waiting pipe ends a blocked WaitForConnection, and the mutex is released only
    /// if it was acquired.
    /// </summary>
    public void Dispose() { disposed = true; if (waiting != null) waiting.Dispose(); if (owns) mutex.ReleaseMutex(); mutex.Dispose(); }
}}
