/*
 * Brings model weights into a local cache on helper rigs ahead of a distributed run, and keeps
 * helpers informed of the master's state. PrimeLocal runs on a helper. It selects the tensors that
 * belong to the requested layers and, for each one above HashThreshold, either reuses a file
 * listed in an on-disk index or makes a new one through HashCopy. PrimeHelpers runs on the master.
 * It builds one request per rig from Plan, sends the requests in parallel and polls progress every
 * 3 seconds, then stores PrimeKey in primedKey so that NeedPrime stays false until the layer
 * placement changes. SyncTick pushes SyncPayload to pool rigs and reads back each rig's model copy
 * state into ModelCopy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;

partial class MainForm : Form
{
	/// <summary>
	/// Returns five values: the number of selected tensors, how many were newly made, how many were
	/// reused, the total size in GiB rounded to 2 places, and the part names that could not be
	/// found, joined by a separator.
	/// </summary>
	Dictionary<string, object> PrimeLocal(Dictionary<string, object> a)
	{
		// Part file names arrive joined by '|'. Empty entries are dropped, so an empty parameter
		// gives no files and an empty result.
		List<string> tensors = PoolNet.S(a, ll.S("dIzU7i0=")).Split(new[] { '|' }).Where(x => x != string.Empty).ToList();
		// Layer numbers are comma separated, and duplicates collapse in the set. A non-numeric
		// entry makes int.Parse throw, which aborts the whole call.
		HashSet<int> layers = new HashSet<int>(PoolNet.S(a, ll.S("foTB7ixC")).Split(new[] { ',' }).Where(x => x != string.Empty).Select(int.Parse));
		bool localEmb = PoolNet.S(a, ll.S("fZDM+ytF")).ToLower() == ll.S("");
		// The cache folder must exist before the free-space check and the index path below use it.
		string dir = RpcCacheDir(); Directory.CreateDirectory(dir);
		List<string> missing = new List<string>(); List<TensorInfo> todo = new List<TensorInfo>();
		Regex rx = new Regex(ll.S(""));
		foreach (string f in tensors)
		{
			string g = FindLibFile(f);
			// A part that FindLibFile cannot locate is only recorded, so the parts that are
			// present are still processed.
			if (g == null) { missing.Add(f); continue; }
			ModelInfo part = new ModelInfo { Path = g };
			Gguf.ReadPart(g, part, false);
			foreach (TensorInfo t in part.Tensors)
			{
				Match m = rx.Match(t.Name);
				// When the pattern matches a tensor name, group 1 is read as a layer number, and
				// the tensor is wanted only if that layer was requested. A name that does not
				// match is wanted only when localEmb is set and the name has the fixed prefix.
				bool own = m.Success ? layers.Contains(int.Parse(m.Groups[1].Value)) : localEmb && t.Name.StartsWith(ll.S("fZDM+ytFKg=="));
				// Tensors at or below HashThreshold are not queued and count toward neither the
				// total nor the result.
				if (own && t.NBytes > HashThreshold) todo.Add(t);
			}
		}
		long total = todo.Sum(t => t.NBytes);
		long done = 0; int made = 0, had = 0;
		// 2^30 bytes, so every "GB" figure here is really GiB.
		double GB = 1073741824.0;
		if (todo.Count > 0)
		{
			try
			{
				// Free space must exceed the total plus 2 GiB (2L << 30). For example, 10 GiB of
				// tensors needs more than 12 GiB free.
				long avail = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace;
				// The message starts with rigNameCache so the catch below can tell this refusal
				// from a failure of DriveInfo itself.
				if (avail < total + (2L << 30)) throw new Exception(rigNameCache + ll.S("Mo3Z+H4=") + (avail / GB).ToString(ll.S("Ig==")) + ll.S("") + (total / GB).ToString(ll.S("Ig==")) + ll.S(""));
			}
			catch (Exception e) { if (e.Message.StartsWith(rigNameCache)) throw; }
			string indexFile = Path.Combine(dir, ll.S(""));
			try
			{
				string legacy = Path.Combine(dir, ll.S(""));
				// A file under the other name is moved into place only when the index itself is
				// absent. Failures are ignored.
				if (!File.Exists(indexFile) && File.Exists(legacy)) File.Move(legacy, indexFile);
			}
			catch { }
			Dictionary<string, string> idx = new Dictionary<string, string>();
			// Each line is split at its last '=', so a key may itself contain '='. Lines with no
			// '=' or a leading '=' are skipped, a later duplicate key wins, and an unreadable or
			// missing file leaves the index empty.
			try { foreach (string ln in File.ReadAllLines(indexFile)) { int c = ln.LastIndexOf('='); if (c > 0) idx[ln.Substring(0, c)] = ln.Substring(c + 1); } } catch { }
			PoolLog(ll.S("QIDZ7zdfY/c=") + (total / GB).ToString(ll.S("IsuI")) + ll.S("") + todo.Count + ll.S(""));
			try
			{
				// Uses half the processor count, capped at 4 and at least 1. For example, 16 cores
				// gives 4 workers, 4 cores gives 2, and 1 core gives 1.
				Parallel.ForEach(todo, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2)) }, t =>
				{
					FileInfo fi = new FileInfo(t.File);
					// The key holds the part's name, length and last write time plus the tensor
					// name. Replacing or touching the part file therefore misses the index, and
					// the tensor is made again.
					string key = fi.Name + ll.S("bg==") + fi.Length + ll.S("bg==") + fi.LastWriteTimeUtc.Ticks + ll.S("bg==") + t.Name;
					// The workers share idx, so every read and write takes its lock.
					string file; lock (idx) idx.TryGetValue(key, out file);
					// A cached file is reused only if it still exists and its length equals
					// t.NBytes. Otherwise HashCopy makes one and its returned name replaces the
					// index entry.
					if (file != null && File.Exists(Path.Combine(dir, file)) && new FileInfo(Path.Combine(dir, file)).Length == t.NBytes) Interlocked.Increment(ref had);
					else { file = HashCopy(t, dir); lock (idx) idx[key] = file; Interlocked.Increment(ref made); }
					// Interlocked.Add returns the sum including this tensor, so the progress text
					// stays consistent even when workers finish out of order.
					long cur = Interlocked.Add(ref done, t.NBytes);
					primeProgress = (cur / GB).ToString(ll.S("IsuI")) + ll.S("Moreqw==") + (total / GB).ToString(ll.S("IsuI")) + ll.S("MqL6");
				});
			}
			finally
			{
				// This runs in finally, so entries made before a worker threw are still saved. A
				// failed write is ignored.
				try { lock (idx) File.WriteAllLines(indexFile, idx.Select(kv => kv.Key + ll.S("Lw==") + kv.Value).ToArray()); } catch { }
				primeProgress = string.Empty;
			}
			PoolLog(ll.S("") + (total / GB).ToString(ll.S("IsuI")) + ll.S("") + made + ll.S("") + had + ll.S(""));
		}
		return new Dictionary<string, object> { { ll.S("ZoDW+DFDdw=="), todo.Count }, { ll.S(""), made }, { ll.S("eoTc"), had }, { ll.S("dYc="), Math.Round(total / GB, 2) }, { ll.S(""), string.Join(ll.S("bg=="), missing.ToArray()) } };
	}
	/// <summary>
	/// Two plans that put the same layers, and the output, on the same RPC rigs give the same key,
	/// so NeedPrime can skip work. Because &amp;&amp; binds tighter than ||, a layer counts for a
	/// rig when its core is there, or when it has experts and they are there.
	/// </summary>
	string PrimeKey()
	{
		List<Gpu> u = Used(); int outAt = OutputLoc();
		return model.Path + ll.S("MQ==") + string.Join(ll.S("KQ=="), rigs.Where(r => r.Rpc != string.Empty)
			.Select(r => r.Name + ll.S("KA==") + string.Join(ll.S("Pg=="), Plan.Where(x => x.CoreAt >= 0 && u[x.CoreAt].Remote && u[x.CoreAt].Host == r.Rpc || x.Experts > 0 && x.ExpAt >= 0 && u[x.ExpAt].Remote && u[x.ExpAt].Host == r.Rpc).Select(x => x.Layer.ToString()))
				+ (outAt >= 0 && u[outAt].Remote && u[outAt].Host == r.Rpc ? ll.S("PorN/w==") : string.Empty)).ToArray());
	}
	bool NeedPrime()
	{
		// Every condition must hold. Once PrimeHelpers has stored the current PrimeKey, this stays
		// false until the placement or the model path changes.
		return kNetOpt != null && kNetOpt.Checked && kRpcCache != null && kRpcCache.Checked && IsMaster && HelpersInPlan() && primedKey != PrimeKey();
	}
	/// <summary>
	/// `then` runs on the UI thread after all rigs have answered, or at once when no rig has
	/// anything to cache.
	/// </summary>
	void PrimeHelpers(Action then)
	{
		List<Gpu> u = Used();
		int outAt = OutputLoc();
		string key = tPoolKey.Text;
		string pk = PrimeKey();
		// Only bare file names are sent, because each helper looks the parts up in its own
		// library. The keys used here are the same ones PrimeLocal reads.
		string spec = string.Join(ll.S("bg=="), Gguf.Parts(model.Path).Select(Path.GetFileName).ToArray());
		List<Tuple<PoolRig, Dictionary<string, object>>> jobs = new List<Tuple<PoolRig, Dictionary<string, object>>>();
		foreach (PoolRig r in rigs.Where(x => x.Rpc != string.Empty))
		{
			// Indexes into Used() of the remote devices whose Host is this rig's Rpc endpoint.
			List<int> mine = Enumerable.Range(0, u.Count).Where(i => u[i].Remote && u[i].Host == r.Rpc).ToList();
			List<int> layers = Plan.Where(x => mine.Contains(x.CoreAt)
				|| x.Experts > 0 && mine.Contains(x.ExpAt)).Select(x => x.Layer).Distinct().ToList();
			bool emb = mine.Contains(outAt);
			// Rigs that hold no layers and not the output are not contacted.
			if (layers.Count == 0 && !emb) continue;
			Dictionary<string, object> p = Who();
			p[ll.S("dIzU7i0=")] = spec;
			p[ll.S("foTB7ixC")] = string.Join(ll.S("Pg=="), layers.Select(x => x.ToString()).ToArray());
			p[ll.S("fZDM+ytF")] = emb;
			jobs.Add(Tuple.Create(r, p));
		}
		// Storing pk here means NeedPrime will not ask again for this placement.
		if (jobs.Count == 0) { primedKey = pk; then(); return; }
		List<Tier> tiers = Tiers();
		Dictionary<PoolRig, double> partGB = new Dictionary<PoolRig, double>();
		Dictionary<PoolRig, double> minutes = new Dictionary<PoolRig, double>();
		foreach (Tuple<PoolRig, Dictionary<string, object>> j in jobs)
		{
			// Sums the planned use of this rig's devices. Tiers() is indexed like Used(), so i
			// selects the matching tier.
			double g = Enumerable.Range(0, u.Count).Where(i => u[i].Remote && u[i].Host == j.Item1.Rpc).Sum(i => tiers[i].UsedGB);
			partGB[j.Item1] = g;
			Gpu l = u.FirstOrDefault(x => x.Remote && x.Host == j.Item1.Rpc);
			// Estimated transfer minutes. For example, 12 GB at 100 MB/s gives 12 * 1024 / 100 /
			// 60 ≈ 2.05 minutes.
			minutes[j.Item1] = g * 1024 / LinkMBs(l) / 60;
		}
		// Set from worker tasks and read only in the final continuation, after Task.WaitAll.
		bool anyMissing = false;
		Progress(ll.S(""), -1);
		PoolLog(ll.S("") + jobs.Count + ll.S(""));
		System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 3000 };
		bool busy = false;
		// Runs on the UI thread every 3 seconds while the priming calls are in progress.
		poll.Tick += delegate
		{
			// Rigs are queried one after another with a 5-second timeout each. `busy` stops a slow
			// round from overlapping the next tick.
			if (busy) return;
			busy = true;
			// Each rig's progress field becomes "name: value". Failed or empty answers are
			// dropped, and nothing is shown when no rig reports.
			Task.Factory.StartNew(() => jobs.Select(j => { try { Dictionary<string, object> m = PoolNet.Parse(CallRig(j.Item1, key, ll.S("YZHZ/ytC"), null, 5000)); string done = PoolNet.S(m, ll.S("YpfR5js=")); return done == string.Empty ? string.Empty : j.Item1.Name + ll.S("Mg==") + done; } catch { return string.Empty; } }).Where(x => x != string.Empty).ToArray())
			.ContinueWith(t => BeginInvoke(new Action(delegate { busy = false; if (t.Exception == null && t.Result.Length > 0) Progress(ll.S("WoDU+ztDd/fYGDFH1r30CitnyMvvE0AnvN/vPgaNpPobNziEyf9EVGWtybl2") + string.Join(ll.S("PsU="), t.Result), -1); })));
		};
		poll.Start();
		// Each rig gets its own LongRunning task, because a call may wait up to 14400000 ms (4
		// hours) while the helper copies data.
		Task.Factory.StartNew(() =>
		{
			Task<string>[] runs = jobs.Select(j => Task.Factory.StartNew(() =>
			{
				try
				{
					Dictionary<string, object> m = PoolNet.Parse(CallRig(j.Item1, key, ll.S("YpfR5js="), j.Item2, 14400000));
					string miss = PoolNet.S(m, ll.S(""));
					// The rig could not find some parts. The line names the first one, adds a
					// marker when more follow, and gives the planned GB and an estimate of at
					// least 1 minute.
					if (miss != string.Empty)
					{
						anyMissing = true;
						return j.Item1.Name + ll.S("") + miss.Split(new[] { '|' })[0] + (miss.Contains(ll.S("bg==")) ? ll.S("") : string.Empty) + ll.S("") + partGB[j.Item1].ToString(ll.S("IsuI")) + ll.S("") + Math.Max(1d, minutes[j.Item1]).ToString(ll.S("Ig==")) + ll.S("");
					}
					return j.Item1.Name + ll.S("") + PoolNet.S(m, ll.S("dYc=")) + ll.S("");
				}
				catch (Exception e)
				{
					if (e.Message.Contains(ll.S("")) || e.Message.Contains(ll.S(""))) return j.Item1.Name + ll.S("");
					return j.Item1.Name + ll.S("") + e.Message + ll.S("");
				}
			}, TaskCreationOptions.LongRunning)).ToArray();
			// Every inner task catches its own exceptions and returns a text, so the results come
			// back as log lines instead of a faulted wait.
			Task.WaitAll(runs);
			return runs.Select(x => x.Result).ToArray();
		}).ContinueWith(t => BeginInvoke(new Action(delegate
		{
			// The poll timer belongs to the UI thread, so it is stopped and disposed here, inside
			// BeginInvoke.
			poll.Stop();
			poll.Dispose();
			if (t.Exception == null) foreach (var line in t.Result) PoolLog(ll.S("") + line);
			// primedKey is stored even when files were missing, so the start goes on and priming
			// is not repeated for the same plan.
			primedKey = pk; ProgressDone(anyMissing ? ll.S("") : ll.S(""), anyMissing ? Th.Warn : Th.Good, false); then();
			if (anyMissing) Status(ll.S(""), Th.Warn);
		})));
	}
	/// <summary>
	/// Forces the next SyncTick to send, even when the state text is unchanged and less than 30
	/// seconds have passed.
	/// </summary>
	void MarkSync() { syncDirty = true; }
	string MasterStateText()
	{
		// No server process, or one that has exited, gives the stopped text.
		if (proc == null || proc.HasExited) return ll.S("YZHX+y5UYA==");
		// While loading, the text carries lastLoadPct. Once running, it adds the last measured
		// tokens per second when known.
		if (modelLoading) return ll.S("") + lastLoadPct.ToString(ll.S("Ig==")) + ll.S("Nw==");
		return ll.S("YJDW5TdfYw==") + (lastRealTps != string.Empty ? ll.S("PsU=") + lastRealTps + ll.S("") : string.Empty);
	}
	/// <summary>
	/// An empty set gives an empty string, and Ranges is called only with at least one layer.
	/// </summary>
	static string Spans(IEnumerable<int> layers) { List<int> l = layers.ToList(); return l.Count == 0 ? string.Empty : Ranges(l); }
	/// <summary>
	/// Describes, for one rig, the open model, every part file with its byte length, and which
	/// layers each of that rig's devices holds, along with the master's state and settings.
	/// </summary>
	Dictionary<string, object> SyncPayload(PoolRig r)
	{
		List<Gpu> u = Used();
		Dictionary<string, object> d = Who();
		d[ll.S("")] = model == null ? string.Empty : Path.GetFileName(model.Path);
		d[ll.S("")] = model == null ? 0d : Math.Round(model.GiB, 1);
		d[ll.S("dIzU7i0=")] = model == null ? string.Empty : string.Join(ll.S("bg=="), Gguf.Parts(model.Path).Select(f => Path.GetFileName(f) + ll.S("KA==") + new FileInfo(f).Length).ToArray());
		List<string> parts = new List<string>();
		for (int i = 0; i < u.Count; i++)
		{
			if (!u[i].Remote || u[i].Host != r.Rpc) continue;
			// Sub indexes the rig's Lent list. An index out of range leaves l null, and the device
			// then shows by its Gpu Id.
			LentDev l = u[i].Sub < r.Lent.Count ? r.Lent[u[i].Sub] : null;
			string dev = l == null ? u[i].Id : l.Kind == ll.S("UbXt") ? ll.S("QKT1") : l.Id + ll.S("Mg==") + l.Name;
			IEnumerable<int> core = Plan.Where(x => x.CoreAt == i).Select(x => x.Layer);
			// Experts are listed separately only when they sit on a different device from the
			// layer's core, so a layer held whole on device i appears once.
			IEnumerable<int> exp = Plan.Where(x => x.Experts > 0 && x.ExpAt == i && x.CoreAt != i).Select(x => x.Layer);
			string seg = (core.Any() ? ll.S("foTB7ixCJA==") + Spans(core) : string.Empty)
				+ (exp.Any() ? (core.Any() ? ll.S("Ms6Y") : string.Empty) + ll.S("") + Spans(exp) : string.Empty);
			// Devices holding no layers are left out. With none left, a fixed text is sent
			// instead.
			if (seg != string.Empty) parts.Add(dev + ll.S("KMU=") + seg);
		}
		d[ll.S("YoTK/w==")] = parts.Count == 0 ? ll.S("") : string.Join(ll.S("MsWY934RJA=="), parts.ToArray());
		d[ll.S("YZHZ/zs=")] = MasterStateText();
		d[ll.S("YYDM/zdfY6Q=")] = ll.S("") + CtxText() + ll.S("PsU=")
			+ (model != null && model.IsMoE ? ExpertsEff + ll.S("Moreqw==") + ExpertsFull + ll.S("") : string.Empty) + ll.S("YonZ6DtcYbneXQ==") + (rPoolSpread.Checked ? ll.S("QZXK7j9V") : rPoolFill.Checked ? ll.S("VIzU5w==") : ll.S(""))
			+ (HelperSplitOn ? ll.S("") : string.Empty) + (kNetOpt != null && kNetOpt.Checked ? ll.S("") : string.Empty);
		return d;
	}
	void SyncTick()
	{
		// Only the master syncs, one round at a time, and only once agent exists.
		if (!IsMaster || syncBusy || agent == null) return;
		// Only trusted, online rigs in role 1 are sent the payload.
		List<PoolRig> pool = rigs.Where(r => r.Trusted && r.Role == 1 && r.Online).ToList();
		if (pool.Count == 0) return;
		string state = MasterStateText();
		// Sends when marked dirty, when the state text changed, or at least every 30 seconds.
		if (!syncDirty && state == lastSyncState && (DateTime.Now - lastSyncAt).TotalSeconds < 30) return;
		// These are updated before the send, so a failed round is not retried until the next
		// trigger.
		syncDirty = false; lastSyncState = state; lastSyncAt = DateTime.Now;
		syncBusy = true;
		string key = tPoolKey.Text;
		// Payloads are built here on the UI thread because SyncPayload reads controls and Plan.
		// The task only does the network calls.
		List<Tuple<PoolRig, Dictionary<string, object>>> jobs = pool.Select(h => Tuple.Create(h, SyncPayload(h))).ToList();
		Task.Factory.StartNew(delegate
		{
			bool changed = false;
			// Rigs are called one by one with an 8-second timeout, so a round can take 8 seconds
			// for each rig that does not answer.
			foreach (Tuple<PoolRig, Dictionary<string, object>> j in jobs)
				try
				{
					Dictionary<string, object> m = PoolNet.Parse(CallRig(j.Item1, key, ll.S("YonZ5Q=="), j.Item2, 8000));
					string have = PoolNet.S(m, ll.S("cYrI8g=="));
					// Known answers map to a ModelCopy text, and any other answer gives an empty
					// text.
					string copy = have == ll.S("a4DL") ? ll.S("") : have == ll.S("YoTK/zdQaA==") ? ll.S("") + PoolNet.S(m, ll.S("")) : have == ll.S("fIo=") ? ll.S("") : string.Empty;
					if (copy != j.Item1.ModelCopy) { j.Item1.ModelCopy = copy; changed = true; }
				}
				catch (Exception e) { if (e.Message.Contains(ll.S("")) || e.Message.Contains(ll.S(""))) { if (j.Item1.ModelCopy != ll.S("")) { j.Item1.ModelCopy = ll.S(""); changed = true; } } }
			return changed;
		}).ContinueWith(t => BeginInvoke(new Action(delegate { syncBusy = false; if (t.Exception == null && t.Result && gRigs != null) FillRigs(); })));
	}
}
