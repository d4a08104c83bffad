/*
 * Reads one game client's chat and keeps a parsed history and a capped event log for each process
 * ID. CaptureProcess attaches to the client, copies that process's log, prunes histories of
 * processes no longer listed, adds freshly read lines and returns a summary object.
 * AppendChatEntry writes to the same per-process lists under the same lock.
 */
using SroRemote.Assets;
using SroRemote.Companion;
using SroRemote.Memory;
using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>Uzak işlemci — oyun penceresini yerel ağ üzerinden izleyip denetler.</summary>
internal partial class Program
{
    /// <summary>Bir oyun penceresine bağlanıp sohbeti okuyarak geçmişi genişletir; pencere durumunu raporlar (tek ölçüm turu).</summary>
    static object CaptureProcess(int? pid)
    {
        try
        {
            using var g = GameClient.Attach(offsets, functions, null, pid);
            var log = chatLog.GetOrAdd(g.ProcessId, _ => new List<ChatEntry>());
            List<ChatEntry> logCopy;
            // The log is copied under its lock so that AppendChatEntry can't change the list while
            // the result is being built.
            lock (log)
            {
                logCopy = log.ToList();
            }
            // Removes the history of every process ID that no longer appears among the listed
            // clients.
            foreach (var k in chatHistory.Keys.Where(k => !GameClient.ListClients(offsets.Process)
                     .Any(c => c.Item1 == k)).ToList()) chatHistory.TryRemove(k, out _);
            var hist = chatHistory.GetOrAdd(g.ProcessId, _ => new ChatHistory());
            var lines = g.ReadChat(chatDef);
            // Null means the chat window wasn't found. The result then has ok false, but earlier
            // history is still returned.
            if (lines != null)
            {
                hist.Add(lines.Select(ChatParse.Parse));
            }
            return new
            {
                pid = g.ProcessId, ok = lines != null,
                error = lines == null ? "oyunun sohbet penceresi bulunamadı" : null,
                chat = hist.Snapshot().Select(x => new { t = x.Atick, km = x.Kind, ch = x.Channel, user = x.User, text = x.Text, server = x.Server }).ToList<object>(),
                log = logCopy,
            };
        }
        catch (Exception ex)
        {
            // A null pid is reported as 0.
            return new { pid = pid ?? 0, ok = false, error = ex.Message, chat = Array.Empty<object>(),
                log = new List<ChatEntry>() };
        }
    }

    /// <summary>Sürecin olay günlüğüne bir kayıt ekler; günlük en son 300 kayıtla sınırlı tutulur.</summary>
    static void AppendChatEntry(int pid, ChatEntry e)
    {
        var log = chatLog.GetOrAdd(pid, _ => new List<ChatEntry>());
        lock (log)
        {
            log.Add(e);
            // Keeps only the newest 300 entries. At 301 entries, the oldest one is removed.
            if (log.Count > 300)
                log.RemoveRange(0, log.Count - 300);
        }
    }
}
