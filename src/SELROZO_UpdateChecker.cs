/*
 * Downloads a list of files over HTTP into ".part" files, checks each against its expected size
 * and MD5, then moves it over the local copy. The caller's thread runs the loop in
 * PatchEngine.Run, which alone owns the job list and the chunk, hash, install and retry queues.
 * Worker threads each run one Job and report back only through Job.Result/Done, the Chunk.D
 * counters and the session byte counter, all read with volatile or Interlocked access. A per-file
 * ".part.seg" journal of chunk progress lets a later Run resume a partial download. UpdateResult
 * carries the outcome of the whole update to the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;

namespace CyveRen
{
    // ---------- data ----------
    class Chunk { public long S, E; public long D; public long Len { get { return E - S + 1; } } }

    /// <summary>
    /// One file to fetch; State holds one of the PatchEngine.S_* values and moves verify -&gt;
    /// download -&gt; hash -&gt; install -&gt; done, with wait and failed on the side.
    /// </summary>
    class PatchItem
    {
        /// <summary>
        /// Run derives Part, Seg and Url from Local and Rel and uppercases Md5, so these need only
        /// Rel, Local, Md5 and Size set beforehand.
        /// </summary>
        public string Rel, Local, Part, Seg, Url, Md5;
        public long Size;
        public bool Verify;                   // phase 1: check existing file
        /// <summary>
        /// Prepared means the .part has been sized and journalled; Fresh means Prep must truncate
        /// instead of keeping bytes; Seq means the file is fetched as one unranged stream.
        /// </summary>
        public bool Prepared, Fresh, Seq;
        public bool SeqQueued, Installed;   // streamed fallback bookkeeping
        /// <summary>
        /// State is only written from Run's loop (Plan, Complete, HandleFail, MarkDone); worker
        /// threads only read it.
        /// </summary>
        public int State;                     // 0 verify,1 download,2 hash,3 install,4 done,5 waiting(retry),6 failed
        /// <summary>
        /// Replaced as a whole by Plan and by the one-stream fallback; workers change a chunk's D
        /// only through Interlocked.
        /// </summary>
        public List<Chunk> Chunks = new List<Chunk>();
        /// <summary>
        /// Raised in StartJob and lowered in Complete on Run's thread; a file's failure or
        /// completion is only settled once this is back to zero.
        /// </summary>
        public int Running;                   // active downloads for this file
        /// <summary>
        /// Counts failures across the whole Run and is not reset by Plan, so it drives both the
        /// retry delay and the MaxAttempts limit.
        /// </summary>
        public int Attempts;
        /// <summary>
        /// UTC time after which the loop in Run plans the file again.
        /// </summary>
        public DateTime RetryAt;
        /// <summary>
        /// First failure seen while chunks were still in flight, held until the last chunk answers,
        /// then handed to HandleFail and cleared.
        /// </summary>
        public string FailCat, FailDetail;
    }

    /// <summary>
    /// One final failure; Rel is empty when the engine loop itself threw.
    /// </summary>
    class PatchFailure
    {
        public string Rel, Cat, Detail;
    }

    /// <summary>
    /// One unit of work run on its own background thread.
    /// </summary>
    class Job
    {
        /// <summary>
        /// Values match PatchEngine.K_DL, K_HASH and K_INSTALL.
        /// </summary>
        public int Kind;                      // 1 download,2 hash,3 install
        public PatchItem Item;
        /// <summary>
        /// Null for hash and install jobs.
        /// </summary>
        public Chunk Chunk;
        public volatile bool Done;
        public string Result;                 // Written once, Done goes true after.
        public volatile HttpWebRequest Req;   // so the cancel path can abort a read that is stuck
    }

    // ---------- engine: chunked, multi-connection, hash off the critical path ----------
    class PatchEngine
    {
        /// <summary>
        /// BaseUrl is joined to the escaped Rel with no separator added; GameDir is searched for
        /// running processes when an install hits a lock.
        /// </summary>
        public string BaseUrl, GameDir;
        /// <summary>
        /// 16 MiB per ranged request; the last chunk of a file is shorter.
        /// </summary>
        public long ChunkSize = 16L * 1024 * 1024;
        /// <summary>
        /// Clamped to 1..12 at the start of Run.
        /// </summary>
        public int Parallel = 6;              // concurrent chunk downloads
        public IUpdateHost Host;              // progress / cancel; may be null
        /// <summary>
        /// Called on Run's thread from MarkDone, also for files whose existing copy already matched
        /// in the verify phase.
        /// </summary>
        public Action<PatchItem> OnFile;      // called for each finished file
        /// <summary>
        /// Workers poll this between reads and sleeps; Run also sets it in its finally block to
        /// stop every worker.
        /// </summary>
        public volatile bool Cancel;
        public bool UserCancelled;            // Cancel came from the user, not a failure
        /// <summary>
        /// Any entry here makes Run return false.
        /// </summary>
        public readonly List<PatchFailure> Failures = new List<PatchFailure>();
        public int FallbackCount;             // files the server made us fetch as one stream

        /// <summary>
        /// Touched only by Run's thread; workers never see this list.
        /// </summary>
        readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// A linked list so RemoveQueued can drop one file's chunks from anywhere and the
        /// one-stream fallback can jump to the front.
        /// </summary>
        readonly LinkedList<KeyValuePair<PatchItem, Chunk>> queue = new LinkedList<KeyValuePair<PatchItem, Chunk>>();
        /// <summary>
        /// Holds both verify items (hash the installed file) and finished downloads (hash the
        /// .part); State tells Complete which one it is.
        /// </summary>
        readonly Queue<PatchItem> hashQ = new Queue<PatchItem>();
        readonly Queue<PatchItem> installQ = new Queue<PatchItem>();
        /// <summary>
        /// Items in S_WAIT until their RetryAt passes.
        /// </summary>
        readonly List<PatchItem> waitList = new List<PatchItem>();
        /// <summary>
        /// Bytes received this Run across all threads, added with Interlocked.Add and passed to
        /// Host.Progress.
        /// </summary>
        long session;
        /// <summary>
        /// Install jobs are started without a limit and may run at once, so the one shared answer
        /// is guarded by this lock.
        /// </summary>
        readonly object askLock = new object();
        /// <summary>
        /// -1 not asked yet, 0 keep the game running, 1 close it; once set, every later install
        /// reuses it.
        /// </summary>
        int gameAnswer = -1;                  // one question about a running game per update

        const int K_DL = 1, K_HASH = 2, K_INSTALL = 3;
        public const int S_VERIFY = 0, S_DL = 1, S_HASH = 2, S_INSTALL = 3, S_DONE = 4, S_WAIT = 5, S_FAILED = 6;
        public const int MaxAttempts = 5;

        // Escapes each path segment, keeping '/'.
        public static string EscapeRel(string rel)
        {
            // Example: "my dir/a#b.txt" becomes "my%20dir/a%23b.txt".
            string[] parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Blocks until every item is done or failed, or until cancel; returns true only with no
        /// failures and no user cancel.
        /// </summary>
        public bool Run(List<PatchItem> items)
        {
            // Example: 0 becomes 1 and 20 becomes 12.
            Parallel = Math.Max(1, Math.Min(12, Parallel));
            // A ConnectionLimit below the thread count would run downloads one after another.
            // Raise it before anything uses a connection.
            try { ServicePointManager.FindServicePoint(new Uri(BaseUrl)).ConnectionLimit = Math.Max(32, 2 * Parallel); } catch { }
            var saveClock = Stopwatch.StartNew();   // journal save every 2 s
            var reportClock = Stopwatch.StartNew(); // progress report every 100 ms
            try
            {
                foreach (var it in items)
                {
                    // Complete and the journal header compare this string by exact equality, so
                    // its case is fixed here once.
                    it.Md5 = it.Md5.ToUpperInvariant();
                    it.Part = it.Local + ".part";
                    it.Seg = it.Local + ".part.seg";
                    it.Url = BaseUrl + EscapeRel(it.Rel);
                    // Verify items first hash the existing local file; only a mismatch or error
                    // sends them to Plan.
                    if (it.Verify) { it.State = S_VERIFY; hashQ.Enqueue(it); }
                    else Plan(it);
                }

                // Each pass reaps finished jobs, checks cancel, releases due retries, starts new
                // jobs, tests for the end, saves journals and reports progress, then sleeps 25 ms.
                while (true)
                {
                    // collect finished jobs
                    for (int i = jobs.Count - 1; i >= 0; i--)
                        if (jobs[i].Done) { var done = jobs[i]; jobs.RemoveAt(i); Complete(done); }

                    // UserCancelled makes Run return false without adding a Failures entry.
                    if (Host != null && Host.Cancelled) { UserCancelled = true; Cancel = true; }
                    if (Cancel) break;

                    // waiting retries whose timer expired
                    DateTime now = DateTime.UtcNow;
                    // Walks backwards because due items are removed while iterating.
                    for (int i = waitList.Count - 1; i >= 0; i--)
                        if (now >= waitList[i].RetryAt)
                        {
                            var it = waitList[i]; waitList.RemoveAt(i);
                            // Attempts + 1 is the attempt about to start, since Attempts counts
                            // failures so far.
                            Log.W("retry " + it.Rel + " (attempt " + (it.Attempts + 1) + "/" + MaxAttempts + ")");
                            Plan(it);
                        }

                    // top up downloads; at most two hashing at a time keeps the IO pattern sane
                    int dl = 0, hs = 0;
                    // Install jobs are counted in neither limit and start as soon as they are
                    // queued.
                    foreach (var j in jobs) { if (j.Kind == K_DL) dl++; else if (j.Kind == K_HASH) hs++; }
                    while (dl < Parallel && queue.Count > 0)
                    {
                        // A false from StartDl drops the chunk, which happens when its file has
                        // left the download state or has a pending failure.
                        var pair = queue.First.Value; queue.RemoveFirst();
                        if (StartDl(pair.Key, pair.Value)) dl++;
                    }
                    while (hs < 2 && hashQ.Count > 0) { StartJob(K_HASH, hashQ.Dequeue(), null); hs++; }
                    while (installQ.Count > 0) StartJob(K_INSTALL, installQ.Dequeue(), null);

                    // Items in S_DONE or S_FAILED sit in none of these collections, so the loop
                    // ends once nothing is running or waiting.
                    if (jobs.Count == 0 && queue.Count == 0 && hashQ.Count == 0 && installQ.Count == 0 && waitList.Count == 0) break;

                    if (saveClock.ElapsedMilliseconds >= 2000)
                    {
                        saveClock.Restart();
                        // SaveSeg itself skips items that are not prepared or not downloading.
                        foreach (var it in items) if (it.Running > 0) SaveSeg(it);
                    }
                    if (Host != null && reportClock.ElapsedMilliseconds >= 100) { reportClock.Restart(); Report(items); }
                    Thread.Sleep(25);
                }
            }
            catch (Exception e)
            {
                Log.W("patch engine: " + e);
                // Rel is empty because the exception belongs to the engine, not to one file.
                Failures.Add(new PatchFailure { Rel = "", Cat = Err.Classify(e), Detail = Err.Inner(e) });
            }
            finally
            {
                // Setting Cancel makes workers return "CANCEL" at their next check; aborting the
                // request unblocks a read that would otherwise hang.
                Cancel = true;
                foreach (var j in jobs)
                    try { var r = j.Req; if (r != null) r.Abort(); } catch { }
                // Waits at most 5 s; background threads still running after that are left behind.
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 5000)
                {
                    bool any = false;
                    foreach (var j in jobs) if (!j.Done) any = true;
                    if (!any) break;
                    Thread.Sleep(50);
                }
                // Final journal write so a later Run can resume from the last chunk positions.
                foreach (var it in items) try { SaveSeg(it); } catch { }
            }

            if (Host != null) Report(items);
            return Failures.Count == 0 && !UserCancelled;
        }

        /// <summary>
        /// Example: a 40 MiB file with chunk D values 16, 4 and 0 MiB adds 20 MiB to cur;
        /// verify-state items add nothing because their chunks are not in use yet.
        /// </summary>
        void Report(List<PatchItem> items)
        {
            long cur = 0, total = 0; int active = 0; string file = "";
            foreach (var it in items)
            {
                total += it.Size;
                if (it.State == S_DONE) cur += it.Size;
                else if (it.State != S_VERIFY)
                    foreach (var c in it.Chunks) cur += Math.Min(Interlocked.Read(ref c.D), c.Len);
            }
            foreach (var j in jobs)
                if (j.Kind == K_DL) active++;
                else if (j.Kind == K_HASH) file = j.Item.Rel;
            Host.Progress(cur, total, Interlocked.Read(ref session), active, file);
        }

        // ---------- per-file planning ----------
        void Plan(PatchItem it)
        {
            // Resets the per-attempt flags; Attempts is kept.
            it.State = S_DL;
            it.Seq = it.SeqQueued = false;
            it.Fresh = true; it.Prepared = false; it.FailCat = null;

            List<Chunk> kept = null;
            long rest = 0;
            long have = -1;
            FileInfo pinfo;
            // have stays -1 when there is no .part or it cannot be read.
            try { pinfo = new FileInfo(it.Part); if (pinfo.Exists) have = pinfo.Length; }
            catch { }
            bool hasSeg = File.Exists(it.Seg);

            // .part already the exact size and a journal: resume from the journal.
            if (have == it.Size && hasSeg)
            {
                // A journal with the wrong header or broken ranges returns null, so Fresh stays
                // true and Prep truncates the .part.
                kept = ReadSeg(it);
                if (kept != null) it.Fresh = false;
            }
            // contiguous prefix on disk without a journal: resume after it
            else if (have >= 0 && have <= it.Size && !hasSeg)
            {
                // A .part shorter than Size with a journal, or longer than Size, matches neither
                // branch and is downloaded again from scratch.
                rest = have;
                it.Fresh = false;
            }

            if (kept == null)
            {
                kept = new List<Chunk>();
                // Example: Size 40 MiB with rest 20 MiB gives chunks of 16, 16 and 8 MiB with D =
                // 16, 4 and 0 MiB; a Size of 0 gives no chunks at all.
                for (long s = 0; s < it.Size; s += ChunkSize)
                {
                    var c = new Chunk();
                    c.S = s;
                    c.E = Math.Min(it.Size, s + ChunkSize) - 1;
                    c.D = Math.Max(0, Math.Min(rest - s, c.Len));
                    kept.Add(c);
                }
            }
            it.Chunks = kept;

            int todo = 0; long done = 0;
            foreach (var c in kept)
            {
                done += c.D;
                // Only chunks with bytes missing are queued; DlWork resumes each at S + D.
                if (c.D < c.Len) { queue.AddLast(new KeyValuePair<PatchItem, Chunk>(it, c)); todo++; }
            }
            if (done > 0) Log.W("resume " + it.Rel + ": " + done + " of " + it.Size + " bytes already here");

            if (todo == 0)
            {   // nothing left to fetch (fully resumed, or an empty file): prepare + check what is there
                // An empty file or a fully journalled .part skips downloading: Prep sizes it and
                // the hash decides.
                try { Prep(it); }
                catch (Exception e) { HandleFail(it, Err.Classify(e), "prepare .part: " + Err.Inner(e)); return; }
                it.State = S_HASH;
                hashQ.Enqueue(it);
            }
        }

        /// <summary>
        /// Expects a header "IFZSEG1|size|md5" and then "S|E|D" lines that must tile 0..Size-1 with
        /// no gap or overlap; any mismatch or parse error yields null.
        /// </summary>
        List<Chunk> ReadSeg(PatchItem it)
        {
            try
            {
                string[] lines = File.ReadAllLines(it.Seg);
                if (lines.Length < 2 || lines[0] != "IFZSEG1|" + it.Size + "|" + it.Md5) return null;
                var list = new List<Chunk>();
                long expect = 0;
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('|');
                    if (f.Length != 3) return null;
                    var c = new Chunk();
                    c.S = long.Parse(f[0]); c.E = long.Parse(f[1]);
                    long d = long.Parse(f[2]);
                    if (c.S != expect || c.E < c.S || d < 0) return null;
                    // D is clamped so a journal cannot claim more than the chunk holds.
                    c.D = Math.Min(d, c.Len);
                    list.Add(c); expect = c.E + 1;
                }
                return expect == it.Size ? list : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes to a ".tmp" file and then swaps it in, so the .seg is replaced as a whole;
        /// failures are only logged.
        /// </summary>
        void SaveSeg(PatchItem it)
        {
            if (!it.Prepared || it.State != S_DL) return;
            var sb = new System.Text.StringBuilder();
            sb.Append("IFZSEG1|" + it.Size + "|" + it.Md5 + "\r\n");
            foreach (var c in it.Chunks)
                sb.Append(c.S + "|" + c.E + "|" + Math.Min(Interlocked.Read(ref c.D), c.Len) + "\r\n");
            string tmp = it.Seg + ".tmp";
            try
            {
                File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(false));
                if (File.Exists(it.Seg))
                {
                    // If File.Replace throws, the .tmp is copied over the journal and then
                    // deleted.
                    try { File.Replace(tmp, it.Seg, null); }
                    catch { File.Copy(tmp, it.Seg, true); File.Delete(tmp); }
                }
                else File.Move(tmp, it.Seg);
            }
            catch (Exception e) { Log.W("save .seg " + it.Rel + ": " + Err.Inner(e)); }
        }

        // Create/size the .part ONLY once the first chunk is about to be fetched: a dead server
        // or a cancel must not leave empty .part files behind.
        void Prep(PatchItem it)
        {
            // Idempotent: called for every chunk start, but it acts only once per planning.
            if (it.Prepared) return;
            Directory.CreateDirectory(Path.GetDirectoryName(it.Part));
            if (File.Exists(it.Part)) MakeWritable(it.Part);
            // Fresh truncates; otherwise OpenOrCreate keeps the resumed prefix. SetLength gives
            // the file its final size so chunk threads can each seek to their own offset.
            using (var fs = new FileStream(it.Part, it.Fresh ? FileMode.Create : FileMode.OpenOrCreate,
                FileAccess.Write, FileShare.ReadWrite)) fs.SetLength(it.Size);
            it.Fresh = false; it.Prepared = true;
            // Writes the journal at once, so a full-size .part always has a .seg next to it, the
            // case Plan resumes from.
            SaveSeg(it);
        }

        static void MakeWritable(string path)
        {
            var a = File.GetAttributes(path);
            if ((a & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
                Log.W("cleared read-only flag: " + path);
            }
        }

        // ---------- jobs ----------
        bool StartDl(PatchItem it, Chunk ch)
        {
            if (it.State != S_DL || it.FailCat != null) return false;
            try { Prep(it); }
            catch (Exception e) { ItemError(it, Err.Classify(e), "prepare .part: " + Err.Inner(e)); return false; }
            StartJob(K_DL, it, ch);
            return true;
        }

        /// <summary>
        /// Running is raised here on Run's thread before the thread starts, so Complete's decrement
        /// always has a matching increment.
        /// </summary>
        void StartJob(int kind, PatchItem it, Chunk ch)
        {
            var j = new Job { Kind = kind, Item = it, Chunk = ch };
            if (kind == K_DL) it.Running++;
            var th = new Thread(() =>
            {
                string result;
                // Every exception becomes an "ERR|cat|detail" result, so each job ends with Done
                // set and is reaped by Run.
                try { result = kind == K_DL ? DlWork(j) : kind == K_HASH ? HashWork(j) : InstallWork(j); }
                catch (Exception e) { result = "ERR|" + Err.Classify(e) + "|" + Err.Inner(e); }
                j.Result = result;
                j.Done = true;
            });
            // Background threads do not keep the process alive after Run gives up waiting.
            th.IsBackground = true;
            jobs.Add(j);
            th.Start();
        }

        void RemoveQueued(PatchItem it)
        {
            LinkedListNode<KeyValuePair<PatchItem, Chunk>> n, next;
            for (n = queue.First; n != null; n = next)
            {
                // Next is saved before removal because a removed node no longer links to the rest
                // of the list.
                next = n.Next;
                if (ReferenceEquals(n.Value.Key, it)) queue.Remove(n);
            }
        }

        // A file has failed (or was abandoned): stop queueing more of it, finish once the in-flight
        // chunks have answered, but never leave a Job running with no consumer.
        void ItemError(PatchItem it, string cat, string detail)
        {
            // Only the first cause is kept; later ones are ignored.
            if (it.FailCat == null) { it.FailCat = cat; it.FailDetail = detail; }
            RemoveQueued(it);
            if (it.Running == 0)
            {
                // The stored cause is taken into locals and cleared before HandleFail chooses
                // between retry and final failure.
                string c = it.FailCat, d = it.FailDetail; it.FailCat = null;
                SaveSeg(it);
                HandleFail(it, c, d);
            }
        }

        static string[] Split3(string r)
        {
            // Details may contain '|', so only the first two separators split: "ERR|NET|a|b" gives
            // "ERR", "NET", "a|b"; any other string becomes category OTHER with the whole string
            // as detail.
            string[] p = r.Split(new[] { '|' }, 3);
            return p.Length == 3 ? p : new[] { "ERR", "OTHER", r };
        }

        /// <summary>
        /// Runs on Run's thread and moves the item to its next queue, a retry or a failure
        /// according to the job's kind and result.
        /// </summary>
        void Complete(Job j)
        {
            var it = j.Item;
            // A null result is treated as an OTHER error.
            string r = j.Result ?? "ERR|OTHER|no result";

            if (j.Kind == K_DL)
            {
                it.Running--;
                if (r == "OK")
                {
                    // Marks the chunk fully downloaded even if the last D update from the worker
                    // lagged behind.
                    Interlocked.Exchange(ref j.Chunk.D, j.Chunk.Len);
                }
                else if (r == "NO206")
                {
                    // Server ignores Range and sends the whole file: fetch it as one stream, once.
                    if (!it.Seq)
                    {
                        it.Seq = true;
                        FallbackCount++;
                        Log.W("server ignored Range for " + it.Rel + ": falling back to one plain download");
                        RemoveQueued(it);
                    }
                    // this chunk restarts once the other in-flight requests have gone away
                }
                else if (r != "CANCEL")
                {
                    string[] err = Split3(r);
                    if (it.FailCat == null) { it.FailCat = err[1]; it.FailDetail = err[2]; }
                    RemoveQueued(it);
                }

                // The whole-file chunk is queued only once no other ranged requests for the file
                // are still writing to the .part.
                if (it.Running == 0 && it.FailCat == null)
                {
                    if (it.Seq && !it.SeqQueued)
                    {   // last in-flight chunk answered: now redo the file as one connection
                        it.SeqQueued = true;
                        // Its D starts at zero; DlWork resets it again before each try.
                        var one = new Chunk { S = 0, E = it.Size - 1 };
                        it.Chunks = new List<Chunk> { one };
                        queue.AddFirst(new KeyValuePair<PatchItem, Chunk>(it, one));
                    }
                }

                // Journals after every chunk result, so a crash loses at most the chunks still in
                // flight.
                SaveSeg(it);
                if (it.Running == 0)
                {
                    if (it.FailCat != null)
                    {
                        string c = it.FailCat, d = it.FailDetail; it.FailCat = null;
                        HandleFail(it, c, d);
                    }
                    else if (it.State == S_DL && AllDone(it))
                    {
                        it.State = S_HASH;
                        hashQ.Enqueue(it);
                    }
                }
                return;
            }

            if (j.Kind == K_HASH)
            {
                if (it.State == S_VERIFY)
                {
                    // An installed file that already matches is finished without any download.
                    if (r == it.Md5) { MarkDone(it); return; }
                    Log.W("verify " + it.Rel + ": " + (r.StartsWith("ERR|") ? r : "md5 differs") + " -> download");
                    Plan(it);
                    return;
                }
                if (r.StartsWith("ERR|"))
                {
                    string[] err = Split3(r);
                    HandleFail(it, err[1], "md5 check: " + err[2]);
                    return;
                }
                // Verify against the REAL size too: finished-file + stale journal must never ship.
                long now = -1;
                try { var fi = new FileInfo(it.Part); if (fi.Exists) now = fi.Length; } catch { }
                // Example: the MD5 matches but the .part is one byte longer than Size; both files
                // are deleted and the retry starts from scratch under category MD5.
                if (now != it.Size || r != it.Md5)
                {
                    TryDelete(it.Part); TryDelete(it.Seg);
                    if (now < 0) HandleFail(it, "AV", ".part disappeared after download");
                    else HandleFail(it, "MD5", "md5 " + r + " != " + it.Md5 + " (size " + now + ")");
                    return;
                }
                it.State = S_INSTALL;
                installQ.Enqueue(it);
                return;
            }

            // install
            if (r == "OK") { it.Installed = true; MarkDone(it); }
            else if (r != "CANCEL")
            {
                string[] err = Split3(r);
                HandleFail(it, err[1], err[2]);
            }
        }

        static bool AllDone(PatchItem it)
        {
            foreach (var c in it.Chunks) if (Interlocked.Read(ref c.D) < c.Len) return false;
            return true;
        }

        void MarkDone(PatchItem it)
        {
            it.State = S_DONE;
            if (OnFile != null) OnFile(it);
        }

        /// <summary>
        /// GAME and DISK fail at once; other causes wait 1, 2, 4 and 8 s after failures 1 to 4, and
        /// the fifth failure is final since MaxAttempts is 5.
        /// </summary>
        void HandleFail(PatchItem it, string cat, string detail)
        {
            // Requests aborted by cancel come back as errors, so no attempt is counted and nothing
            // is queued once Cancel is set.
            if (Cancel) return;   // aborted requests also show up here
            it.Attempts++;
            Log.W("FAIL " + it.Rel + " attempt " + it.Attempts + "/" + MaxAttempts + " [" + cat + "] " + detail);
            if (cat == "GAME" || cat == "DISK" || it.Attempts >= MaxAttempts)
            {
                it.State = S_FAILED;
                Failures.Add(new PatchFailure { Rel = it.Rel, Cat = cat, Detail = detail });
            }
            else
            {
                it.State = S_WAIT;
                it.RetryAt = DateTime.UtcNow.AddSeconds(Math.Min(16, 1 << (it.Attempts - 1)));
                waitList.Add(it);
            }
        }

        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Sleeps in 100 ms steps so cancel is seen quickly: 1500 ms is 15 steps. Returns false
        /// when cancelled.
        /// </summary>
        bool SleepCancel(int ms)
        {
            for (int i = 0; i < ms && !Cancel; i += 100) Thread.Sleep(100);
            return !Cancel;
        }

        /// <summary>
        /// Up to three tries per call, each resuming at S + D; several threads write to disjoint
        /// ranges of the same .part, which is opened with FileShare.ReadWrite.
        /// </summary>
        string DlWork(Job j)
        {
            var it = j.Item; var ch = j.Chunk;
            bool seq = it.Seq;
            byte[] pool = new byte[256 * 1024];
            string lastNet = "";
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                if (Cancel) return "CANCEL";
                if (seq) Interlocked.Exchange(ref ch.D, 0);   // whole stream again: never extend it
                long start = ch.S + Interlocked.Read(ref ch.D);
                long pos = start;
                HttpWebRequest req = null; HttpWebResponse resp = null;
                bool completed = false, writing = false;
                try
                {
                    req = Net.Create(it.Url, 30000);
                    // Without a Range header the server sends the whole file, which covers the
                    // one-chunk fallback from 0 to Size-1.
                    if (!seq) req.AddRange(start, ch.E);
                    j.Req = req;
                    if (Cancel) return "CANCEL";
                    resp = (HttpWebResponse)req.GetResponse();
                    // A plain 200 reply is accepted for a chunk starting at 0 because its body
                    // starts at the same byte; reading stops at E.
                    if (!seq && resp.StatusCode != HttpStatusCode.PartialContent && start != 0)
                        return "NO206";
                    using (Stream stream = resp.GetResponseStream())
                    {
                        // The writing flag marks file operations, so their exceptions become
                        // immediate errors instead of network retries.
                        writing = true;
                        using (var fs = new FileStream(it.Part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            fs.Seek(start, SeekOrigin.Begin);
                            writing = false;
                            while (pos <= ch.E)
                            {
                                if (Cancel) return "CANCEL";
                                // Never reads past the chunk end, even when the server sends more.
                                int n = stream.Read(pool, 0, (int)Math.Min(pool.Length, ch.E - pos + 1));
                                if (n <= 0) break;            // early close: retry from the position reached
                                writing = true;
                                fs.Write(pool, 0, n);
                                writing = false;
                                pos += n;
                                Interlocked.Add(ref session, n);
                                // D advances only after the bytes were written, so Report and
                                // SaveSeg never count bytes not yet handed to the file.
                                Interlocked.Exchange(ref ch.D, pos - ch.S);
                            }
                            writing = true;
                            fs.Flush();                       // data before the next save lands in the journal
                            writing = false;
                        }
                    }
                    // completed is true only if the body length equals the bytes read; otherwise,
                    // as with a whole file sent for a first chunk, the finally aborts the request
                    // instead of only closing it.
                    if (pos > ch.E) { completed = resp.ContentLength == pos - start; return "OK"; }
                    lastNet = "connection closed early";
                }
                catch (Exception e)
                {
                    if (Cancel) return "CANCEL";                            // aborted by the cancel path
                    if (writing) return "ERR|" + Err.Classify(e) + "|write " + Path.GetFileName(it.Part) + ": " + Err.Inner(e);
                    lastNet = Err.Inner(e);
                    var we = e as WebException;
                    if (we != null && we.Response is HttpWebResponse)
                    {
                        int code = (int)((HttpWebResponse)we.Response).StatusCode;
                        lastNet = "HTTP " + code + " " + lastNet;
                        // Other HTTP codes fall through to the retry below.
                        if (code == 404) return "ERR|NET|" + lastNet;       // retrying a missing file is pointless
                    }
                }
                finally
                {
                    if (!completed && req != null) { try { req.Abort(); } catch { } }
                    if (resp != null) { try { resp.Close(); } catch { } }
                    j.Req = null;
                }
                // A ranged request made progress: start the attempt count over.
                if (!seq && pos > start) attempt = 0;
                // After progress, attempt is 0: wait 500 ms, then the loop makes it 1 and three
                // fresh tries follow. Without progress the waits are 1 s and 2 s, and the third
                // failed try ends the loop.
                int wait = (attempt == 0) ? 500 : 1000 * attempt;
                if (attempt < 3 && !SleepCancel(wait)) return "CANCEL";
            }
            return "ERR|NET|" + lastNet;
        }

        /// <summary>
        /// Verify jobs hash the installed file, others the .part; a missing file is OTHER for
        /// verify, which leads Complete to Plan, and AV otherwise.
        /// </summary>
        string HashWork(Job j)
        {
            var it = j.Item;
            bool current = it.State == S_VERIFY;
            string path = current ? it.Local : it.Part;
            if (!File.Exists(path))
                return "ERR|" + (current ? "OTHER" : "AV") + "|file missing: " + Path.GetFileName(path);
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try { return Md5.File(path); }
                catch (Exception e)
                {
                    // Hashing gets three tries with 1 s and 2 s pauses before its error is
                    // returned.
                    if (attempt >= 3 || Cancel) return "ERR|" + Err.Classify(e) + "|" + Err.Inner(e);
                    Thread.Sleep(1000 * attempt);
                }
            }
            return "";
        }

        /// <summary>
        /// Deletes the old file and moves the .part into its place, with up to five tries and
        /// pauses of 500, 1000, 2000 and 4000 ms.
        /// </summary>
        string InstallWork(Job j)
        {
            var it = j.Item;
            string last = "OTHER", lastMsg = "";
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                if (Cancel) return "CANCEL";
                try
                {
                    // A read-only installed file is made writable first so the delete can succeed.
                    if (File.Exists(it.Local)) { MakeWritable(it.Local); File.Delete(it.Local); }
                    File.Move(it.Part, it.Local);
                    TryDelete(it.Seg);
                    var fi = new FileInfo(it.Local);
                    // Checks the moved file still exists at the expected size before reporting
                    // success.
                    if (!fi.Exists || fi.Length != it.Size) return "ERR|AV|" + it.Rel + " vanished right after it was put in place";
                    return "OK";
                }
                catch (Exception e)
                {
                    last = Err.Classify(e); lastMsg = Err.Inner(e);
                    // Without the .part there is nothing left to move, so retrying cannot help.
                    if (!File.Exists(it.Part)) return "ERR|AV|.part vanished before install: " + lastMsg;
                    if (last == "DISK") return "ERR|DISK|" + lastMsg;
                    if (last == "LOCK" || last == "PERM")
                    {   // A running process is what locks game files: ask what to do about it.
                        var again = GameProc.FindInFolder(GameDir);
                        if (again.Count > 0)
                        {
                            string what = GameProc.Describe(again);
                            Log.W("install " + it.Rel + ": [" + last + "] " + lastMsg + " - running from the game folder: " + what);
                            bool close;
                            lock (askLock)
                            {
                                // The first install to reach here asks the host; with no host the
                                // answer is no, and concurrent installs wait on the lock and reuse
                                // it.
                                if (gameAnswer < 0) gameAnswer = (Host != null && Host.AskCloseGame(what)) ? 1 : 0;
                                close = gameAnswer == 1;
                            }
                            if (close) GameProc.CloseAll(again, 8000);
                            foreach (Process p in again) p.Dispose();
                            if (!close) return "ERR|GAME|" + what + " is running (" + lastMsg + ")";
                            // The loop still advances attempt, so closing the game uses up one of
                            // the five tries but skips the pause.
                            continue;     // locks released: retry straight away
                        }
                        foreach (Process p in again) p.Dispose();
                    }
                    Log.W("install " + it.Rel + " try " + attempt + "/5: [" + last + "] " + lastMsg);
                }
                if (attempt < 5 && !SleepCancel(500 << (attempt - 1))) return "CANCEL";
            }
            return "ERR|" + last + "|" + lastMsg;
        }
    }

    // ---------- manifest check ----------
    class UpdateResult
    {
        public bool Ok;
        public bool Cancelled;
        public bool NotWritable;
        /// <summary>
        /// Default to empty strings instead of null.
        /// </summary>
        public string Cat = "", Rel = "", Detail = "";   // set when not Ok
        public int Updated;
        /// <summary>
        /// Copied from the engine count of files whose server ignored Range requests.
        /// </summary>
        public int FallbackCount;   // files fetched without range support
        public long Bytes;
        public List<string[]> Entries;
        public string Message = "";
        public string GameVersion = "";
    }
}
