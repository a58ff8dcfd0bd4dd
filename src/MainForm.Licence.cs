/*
 * Keeps licence state on the main form: a stored key, a server-issued token that Lic.Read parses
 * into licTok, and the messages from the last server answer. LicApply stores each answer, saves
 * the config and calls LicEvaluate. LicEvaluate re-reads the token, sets tier to 2 when licensed
 * or 1 otherwise, and turns master mode off when a licence is lost. LicStart checks at once and
 * then runs a ten-minute timer that re-evaluates and calls the server again on a schedule. The
 * same class part also declares most of the form's shared fields, the constructor with its startup
 * and shutdown handlers, and the simple/advanced view switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;

internal partial class MainForm : Form
{
	/// <summary>
	/// An empty string means "absent" here: LicHasKey and the other checks compare against
	/// string.Empty, so these fields are kept non-null.
	/// </summary>
	private string licKey = string.Empty, licToken = string.Empty, licWhy = string.Empty, licNotice = string.Empty, licBuy = string.Empty, licLastMsg = string.Empty, licWarn = string.Empty;
	internal string LicKey { get { return licKey; } }
	internal bool LicHasKey { get { return licKey != string.Empty; } }
	/// <summary>
	/// Owner mode grants everything regardless of the token. Otherwise a token must be present and
	/// marked Pro.
	/// </summary>
	internal bool LicActive { get { return licOwner || (licTok != null && licTok.Pro); } }
	internal bool LicHasTool(string code) { return licOwner || (licTok != null && licTok.HasTool(code)); }
	internal bool LicTokenOk { get { return licOwner || licTok != null; } }
	internal string LicKeyShown() { return licKey; }
	/// <summary>
	/// Uses the server-sent buy link once one has arrived; otherwise it builds a path under
	/// Lic.Server with trailing slashes trimmed.
	/// </summary>
	internal string LicBuyUrl() { return licBuy != string.Empty ? licBuy : Lic.Server.TrimEnd('/') + ll.S("KSrX515GSKPQXyBa1+LRMQR153Q="); }
	/// <summary>
	/// Expires minus Checked, in seconds, divided by 86400 gives whole days with a minimum of 1: 10
	/// days and 3 hours gives 10. Without a token the text says 30.
	/// </summary>
	internal string LicDaysText() { return (licTok != null ? Math.Max(1L, (licTok.Expires - licTok.Checked) / 86400L) : 30L) + ll.S("MoHZ8i0="); }
	/// <summary>
	/// Picks one status text by priority: owner mode, a non-Pro token with its tool list, a token
	/// with plan, seats and dates, a key without a usable token, and finally no key.
	/// </summary>
	internal string LicStateText()
	{
		if (licOwner) return ll.S("Wozb7k9/qoQ=");
		if (licTok != null && !licTok.Pro)
		{
			List<string> have = new List<string>();
			// Only tools that HasTool currently accepts are listed. Known codes get display names,
			// and unknown codes appear as-is.
			foreach (KeyValuePair<string, long> kv in licTok.Tools)
				if (licTok.HasTool(kv.Key)) have.Add(kv.Key == Lic.T_Launchpad ? ll.S("WoDU+ztDJKPFEjxQ") : kv.Key == ll.S("YIra4TFDag==") ? ll.S("eYKP5TZR7bvlHXpU") : kv.Key == ll.S("YZHK6ipQ") ? ll.S("d4Hy5CpGkNbVGkhZk6/L") : kv.Key == ll.S("YorP7ixFZbXGGA==") ? ll.S("QorP7ixlZbXGGHB3mabw") : kv.Key);
			return ll.S("VYzb7iZCfrfcV28K5qLgiUjsjLr4keKysQ==") + licTok.Last4 + ll.S("KMU=") + (have.Count > 0 ? string.Join(ll.S("PsU="), have.ToArray()) : ll.S("eoqO5iZCd5+DbQ==")) + ll.S("dInA7gc=");
		}
		if (licTok != null)
		{
			string plan = (licTok.Perpetual ? ll.S("V4vmqy1FSJA+SA==") : (licTok.Plan == Lic.P_Pro ? ll.S("pI3s5jVF2L8sPQ==") : ll.S("Xozb7jBCYbM=")))
				+ ll.S("KMXT7icRSJ+HU34N") + licTok.Last4.Substring(Math.Max(0, licTok.Last4.Length - 4))
				+ ll.S("MsWQ") + (licTok.Seats == 1 ? ll.S("is+5762xtoA=") : licTok.Seats + ll.S("NKWr0Q==")) + ll.S("Ow==");
			string until = (licTok.Perpetual ? ll.S("MoHZ8i0=") + Lic.When(licTok.UpdatesUntil).ToString("dd MMMM yyyy") : ll.S("QoTR735EaqPDEXA=")
				+ Lic.When(licTok.PaidUntil).ToString("dd MMMM yyyy")) + ll.S("PA==");
			// The renewal warning is appended only when it is non-empty.
			string rw = LicRenewWarning();
			return plan + ll.S("H+8=") + until + ll.S("3oWo1idWfLPkWQ==")
				+ Lic.When(licTok.Checked).ToString("dd MMM yyyy HH:mm")
				+ ll.S("PA==") + (rw != string.Empty ? ll.S("H+8=") + rw : string.Empty);
		}
		if (licKey != string.Empty)
			return ll.S("Xozb7jBCYfc=") + licKey + ll.S("MozLqy5QcaTPGXBMmOnoBytmyOvNWzkN")
				+ (licLastMsg != string.Empty ? licLastMsg : licWhy) + ll.S("7A==");
		return ll.S("4Kn49S9E2oOIKWlclKHFiXrxhKvdy1zaj8jHvQ==");
	}
	private void ShowLicense() { using (LicenseForm f = new LicenseForm(this)) { f.ShowDialog(this); } }

	/// <summary>
	/// Applies only to a Pro token outside owner mode. A server-sent warning takes precedence; an
	/// auto-renewing token gets none. Otherwise the text names the updates-until date for perpetual
	/// licences or the paid-until date.
	/// </summary>
	internal string LicRenewWarning()
	{
		if (licTok == null || licOwner || !licTok.Pro) return string.Empty;
		if (licWarn != string.Empty) return licWarn;
		if (licTok.AutoRenew) return string.Empty;
		return licTok.Perpetual
			? ll.S("7oXB50dC3af2VD9a26uy5CRgTlNRe3G3+ni878eg7GMIccQ3la835zWvsBokRwTGln4443jEa6kFqdA=") + Lic.When(licTok.UpdatesUntil).ToString("dd MMMM yyyy") + ll.S("")
			: ll.S("KMHm5CV2fafwf2NLk62mTyxd2U/cEnPz9T62yUyziMPENDlUUZvoczXlcmLZPutklebq5w==") + Lic.When(licTok.PaidUntil).ToString("dd MMMM yyyy") + ll.S("MoTW735Ba7jGFD5E1uHRLhFBremnQUdztd3zc1GWvvQbK3/L3/cQUnj9xOs3XdyrwwEtNQ==");
	}
	/// <summary>
	/// Re-reads the token on every call and derives tier from it. With live false, only tier
	/// changes and nothing on screen is touched. Dropping from tier 2 to 1 turns master mode off:
	/// loading is set around the radio change, and then SetMode(false) is called directly.
	/// </summary>
	private void LicEvaluate(bool live = true)
	{
		bool wasPro = tier >= 2;
		// A null result means there is no usable token. licWhy receives the reason from Lic.Read.
		licTok = licToken != string.Empty ? Lic.Read(licToken, out licWhy) : null;
		tier = LicActive ? 2 : 1;
		if (!live) return;
		UpdatePro();
		if (wasPro && tier < 2)
		{
			if (rMaster != null && rMaster.Checked)
			{
				loading = true; rOff.Checked = true; loading = false; SetMode(false);
			}
			Status(ll.S("Xozb7jBCYffaHCVQk62mTw==") + (licLastMsg != string.Empty ? licLastMsg : licWhy) + ll.S("MsXo5DFdbbnNXTFQ1oTdPBZQupvnEhRovMu7c0OPqe0LMXCC0PZEUmau1aM9TJm/0VU/dJyq/QldIw=="), Th.Warn);
		}
	}
	/// <summary>
	/// Licence changes are written by SaveCfg to a fixed file name in CfgDir.
	/// </summary>
	private void LicSave() { SaveCfg(Path.Combine(CfgDir, ll.S("b7jBSKPQaw=="))); }
	internal void LicOwner() { licOwner = true; LicSave(); LicEvaluate(true); }
	/// <summary>
	/// Clears the key, token, owner flag and last message, then saves and re-evaluates so the tier
	/// drops at once.
	/// </summary>
	internal void LicClear() { licKey = licToken = string.Empty; licOwner = false; licLastMsg = string.Empty; LicSave(); LicEvaluate(true); }
	/// <summary>
	/// Stores one server answer. A returned token is kept only if Lic.Read accepts it; otherwise
	/// the answer is marked failed with the reason. A definite refusal drops the stored token.
	/// Saving and re-evaluation run in every case.
	/// </summary>
	internal void LicApply(string action, string key, Lic.Answer a)
	{
		// Recorded first, so the timer's retry spacing counts from this attempt even when it
		// fails.
		licLastTry = Lic.Now;
		if (a.BuyUrl != string.Empty) licBuy = a.BuyUrl;
		// Each new notice is shown once; receiving the same notice again does nothing.
		if (a.Reached && a.Notice != string.Empty && a.Notice != licNotice) { licNotice = a.Notice; Status(ll.S("MNz85j5DSGvo") + a.Notice, Th.Accent); }
		// Only an answer that reached the server replaces the warning; an unreached answer leaves
		// the old one.
		if (a.Reached) licWarn = a.Warning;
		if (a.Ok && a.Token != string.Empty)
		{
			string why; Lic.Token t = Lic.Read(a.Token, out why);
			if (t != null)
			{
				licKey = Lic.PrettyKey(key); licToken = a.Token; licLastMsg = string.Empty;
				// licWarnShown limits this warning status to a single showing.
				if (licWarn != string.Empty && !licWarnShown) { licWarnShown = true; Status(ll.S("Xozb7jBCYe2K") + licWarn, Th.Warn); }
			}
			else { a.Ok = false; a.Message = ll.S("qo3s5i9Vd7Xk") + why + ll.S("T4g="); }
		}
		else if (a.Definite)
		{
			// The token is dropped for the check action, or when the key matches the stored key
			// after normalising. A refused attempt with a different key keeps the current licence.
			if (action == ll.S("cY3d6DU=") || Lic.NormKey(key) == Lic.NormKey(licKey))
			{ licToken = string.Empty; licLastMsg = a.Message; }
		}
		LicSave(); LicEvaluate(true);
	}
	/// <summary>
	/// Runs Lic.Call with the stored key and the machine name on a pool thread, then hands the
	/// answer to the UI thread through BeginInvoke. licBusy prevents overlapping checks. It is
	/// cleared in the UI callback, or in the catch when BeginInvoke itself throws.
	/// </summary>
	private void LicCheck()
	{
		if (licBusy || licKey == string.Empty) return;
		// The key is copied so the answer is applied to the key that was sent, even if licKey
		// changes in the meantime.
		licBusy = true; string key = licKey;
		Task.Factory.StartNew(() => Lic.Call(ll.S("cY3d6DU="), key, Environment.MachineName)).ContinueWith(t =>
		{
			try
			{
				BeginInvoke((Action)delegate()
				{
					licBusy = false;
					Lic.Answer a = t.Result; LicApply(ll.S("cY3d6DU="), key, a);
					if (!a.Ok && a.Definite) Status(ll.S("Xozb7jBCYe2K") + a.Message, Th.Warn);
				});
			}
			catch { licBusy = false; }
		});
	}
	/// <summary>
	/// Refreshes the Pro state shown on screen, checks the server at once when a key exists, and
	/// starts the periodic timer.
	/// </summary>
	private void LicStart()
	{
		UpdatePro();
		if (licKey != string.Empty) LicCheck();
		licTimer = new System.Windows.Forms.Timer();
		// Ten minutes, in milliseconds.
		licTimer.Interval = 10 * 60 * 1000;
		licTimer.Tick += delegate
		{
			LicEvaluate(true);
			if (licKey == string.Empty) return;
			// soon means the token expires within three days. Lic.Now and Expires are compared in
			// seconds.
			bool soon = licTok != null && ((licTok.Expires - Lic.Now) < 3L * 86400);
			// Retry spacing is 1800 s when expiry is near and four hours otherwise. For example, a
			// token expiring in 2 days with the last try 40 minutes ago triggers a check.
			if ((Lic.Now - licLastTry) > (soon ? 1800L : 4L * 3600))
				LicCheck();
			// The expiry warning appears only within 700 s of the last attempt, so it shows on the
			// ticks just after an attempt instead of on every tick.
			if (soon && licTok != null && Lic.Now - licLastTry < 700)
				Status(ll.S("NoaD73JFfoDBKA==") + Lic.When(licTok.Expires).ToString("dd MMM yyyy HH:mm") + ll.S("i+yk7RI="), Th.Warn);
		};
		licTimer.Start();
	}

	/// <summary>
	/// simpleView starts true. Hidden hides advanced controls in the simple view and simpleOnly
	/// controls in the full view.
	/// </summary>
	private bool simpleView = true;
	private readonly HashSet<Control> advanced = new HashSet<Control>();
	private readonly HashSet<Control> advInside = new HashSet<Control>();
	private readonly HashSet<Control> simpleOnly = new HashSet<Control>();
	private readonly Dictionary<Control, Rectangle> home = new Dictionary<Control, Rectangle>();
	private readonly List<Control> cardsPaid = new List<Control>();
	private List<GpuEntry> gpuList = new List<GpuEntry>();
	private string cudaWarned = string.Empty;
	private string rpcDevices = string.Empty;
	private List<PoolRig> rigs = new List<PoolRig>();
	private List<string> rpcEndpoints = new List<string>();
	private string appSha = string.Empty;
	private string claimIp = string.Empty;
	private string claimName = string.Empty;
	private readonly object snapLock = new object();
	private Dictionary<string, object> snap = new Dictionary<string, object>();
	private string snapLlamaDir = string.Empty, snapModelDir = string.Empty, snapLibrary = string.Empty;
	private string snapApiKey = string.Empty, snapXferIp = string.Empty; private int snapPort = 8080;
	private List<string> snapDevIds = new List<string>();
	private readonly Dictionary<string, string> hashCache = new Dictionary<string, string>();
	private List<Control> expCards = new List<Control>();
	private List<Label> lSteps = new List<Label>();
	private string fwFor = string.Empty;
	private readonly object logFileLock = new object();
	private string poolKeyCache = string.Empty;
	private string rigNameCache = string.Empty;
	private readonly List<string> rpcOut = new List<string>();
	private string rpcHost = string.Empty;
	private readonly Dictionary<string, DateTime> noAnswerAt = new Dictionary<string, DateTime>();
	private string prismLlama = string.Empty, normalLlama = string.Empty;
	private readonly Dictionary<string, string> modelLlama = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private List<Gpu> gpus = new List<Gpu>();
	/// <summary>
	/// CoreAt and ExpAt hold device indexes, or -1 for RAM and -2 for the drive.
	/// </summary>
	public List<LayerPlan> Plan = new List<LayerPlan>();
	/// <summary>
	/// Uses Plan's location codes and defaults to -1, RAM.
	/// </summary>
	private int tablesAt = -1;
	/// <summary>
	/// Half the logical processors, but at least 1.
	/// </summary>
	private int cores = Math.Max(1, Environment.ProcessorCount / 2);
	/// <summary>
	/// Initially sized for zero devices, leaving only the RAM and drive slots.
	/// </summary>
	private int[] cCnt = new int[2];
	private int[] eCnt = new int[2];
	private string lastVerdict = string.Empty;
	private Dictionary<string, double> calib = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
	private string mtpPath = string.Empty;
	private string visionPath = string.Empty;
	private List<Tuple<string, string>> linkFixes = new List<Tuple<string, string>>();
	private List<Button> navButtons = new List<Button>();
    private int tier = 1;
    private ToolTip tip = new ToolTip();
	private List<Lane> lanes = new List<Lane>();
	private string rpcProblem = string.Empty;
	private int gpuErrDev = -1;
	private string placeNote = string.Empty;
	private List<string> droppedFlags = new List<string>();
	private string llamaFlagsFor = string.Empty;
	private bool llamaFaValues = true;
	private double estLoadSec = 60;
	private double estLoadGB = 10;
	private string loadPhase = string.Empty;
	private DateTime hideBarAt = DateTime.MaxValue;
	private double progPct = -1;
	private DateTime lastNews = DateTime.Now;
	private long netBase = -1, netLast = -1;
	private DateTime diskLastT = DateTime.Now;
	private readonly Dictionary<string, long> rxBase = new Dictionary<string, long>();
	private readonly Dictionary<string, long> rxLast = new Dictionary<string, long>();
	private readonly Dictionary<string, DateTime> rxLastT = new Dictionary<string, DateTime>();
	private readonly Dictionary<string, double> rxGB = new Dictionary<string, double>();
	private readonly Dictionary<string, double> rxRate = new Dictionary<string, double>();
	private readonly Dictionary<string, double[]> actual = new Dictionary<string, double[]>();
	private string offloaded = string.Empty;
    private string updLaterVer = string.Empty;
    private DateTime updNextCheck = DateTime.MinValue;
    private readonly Dictionary<string, string> qualityDone = new Dictionary<string, string>();
    private string shelfSeen = string.Empty;
    private readonly List<string> netNotes = new List<string>();
    private string primedKey = string.Empty;
    private volatile string primeProgress = string.Empty;
    private readonly object xrLock = new object();
    private readonly List<KeyValuePair<long, long>> xrSamples = new List<KeyValuePair<long, long>>();
    private string xrIp = string.Empty;
    private string xrayText = string.Empty;
    private readonly List<Panel> overlays = new List<Panel>();
	private DateTime masterViewAt = DateTime.MinValue;
	private readonly object masterViewLock = new object();
	private bool syncDirty = true;
	private string lastSyncState = string.Empty;
	private DateTime lastSyncAt = DateTime.MinValue;
	private string lastRealTps = string.Empty;
	private readonly List<string> fixNotes = new List<string>();
	private string faCard = string.Empty;
	private string fitFlagsFor = string.Empty;
	private string buildWatchDir = string.Empty;
	private string buildFolder = string.Empty;
	private string modelsFolder = string.Empty;
	/// <summary>
	/// Builds the header, navigation, footer and every page while loading is set, then loads the
	/// config, applies the theme and shows the first page. Network, licence and helper startup
	/// waits for the Shown event. Controls are added in a set order because later-added docked
	/// controls claim their edges first. The catch around LoadCfg resets loading, so a failed load
	/// does not leave handlers muted.
	/// </summary>
	public MainForm()
	{
		Text = ll.S("XoTawztDYPeKSn4T1umxT2JXndLiFRRhtd+gP0marfNSLXeG27EIVmiung==");
		Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f);
		ClientSize = new Size(1260, 900);
		MinimumSize = new Size(1180, 860);
		StartPosition = FormStartPosition.CenterScreen;
		loading = true;
		BuildHeader();
		BuildNav();
		Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 30, Tag = ll.S("cYTK7w==") };
		lStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), UseMnemonic = false, Tag = ll.S("c4bb7jBF"), Text = ll.S("") };
		lFootPro = new LinkLabel { Dock = DockStyle.Right, Width = 400, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 14, 0), Text = ll.S(""), LinkBehavior = LinkBehavior.HoverUnderline };
		lFootPro.LinkClicked += (s, e) => ShowLicense();
		footBar = new LoadBar { Dock = DockStyle.Right, Width = 440, Visible = false, Padding = new Padding(0, 4, 0, 4) };
		footer.Controls.Add(lStatus);
		footer.Controls.Add(footBar);
		footer.Controls.Add(lFootPro);
		progTick = new System.Windows.Forms.Timer();
		progTick.Interval = 1000;
		progTick.Tick += (s, e) => ProgressTick();
		progTick.Start();

		pgSetup = PageSetup();
		pgPlace = PagePlace();
		pgTune = PageTune();
		pgRun = PageRun();
		pgExpert = PageExpert();
		pgCards = PageCards();
		pgHelp = PageHelp();
		foreach (Panel p in new Panel[] { pgSetup, pgPlace, pgTune, pgRun, pgExpert, pgCards, pgHelp }) Controls.Add(p);
		BuildHelperBanner();
		BuildUpdateBanner();
		Controls.Add(footer);
		Controls.Add(helperBanner);
		Controls.Add(updBanner);
		Controls.Add(nav);
		Controls.Add(header);

		// Polls every two seconds on the UI thread; helper instances also refresh their banner on
		// each tick.
		System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
		poll.Interval = 2000;
		poll.Tick += (s, e) => { SyncTick(); if (IsHelper) UpdateHelperBanner(); };
		poll.Start();

		loading = false;
		Shown += async delegate
		{
			// Waits 1.7 s after the form appears unless Th.NoSettle is set. Each startup step has
			// its own try, so one failure does not stop the rest.
			if (!Th.NoSettle)
				try { await System.Threading.Tasks.Task.Delay(1700); } catch { }
			// Helper instances skip the pool proxies, client and licence startup, and run
			// StartHelper instead of StartServices.
			if (!IsHelper)
			{
				try { StartPoolRpcProxies(); } catch { }
				try { PriorEnsure(); } catch { }
				try { ClientHello(); } catch { }
				try { LicStart(); } catch { }
				try { StartPoolClasses(); } catch { }
			}
			if (IsHelper)
			{
				try { StartHelper(); } catch { }
				try { UpdCheckSoon(); } catch { }
			}
			else
			{
				try { StartServices(); } catch { }
				try { UpdCheckSoon(); } catch { }
			}
			FormatAll();
			FixCardText();
			ApplyView();
		};
		FormClosing += delegate(object s, FormClosingEventArgs e)
		{
			if (proc != null && !proc.HasExited)
			{
				// While the server process is still running, closing asks for confirmation.
				// Cancelling keeps both the form and the server running.
				if (MessageBox.Show(this, ll.S("Rurt7jRbcorGQHpU1IHf+BBFfqjNTTxb7bW82k2IvsGoypfa8sNZU2Wwmpha0nT/55rayc+qtaDB0yx9mslE0Pbi7Zg="), ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel) != DialogResult.OK)
				{ e.Cancel = true; return; }
				StopServer();
			}
			// The config is saved unless an update restart is in progress.
			if (!updRestarting) SaveCfg(Path.Combine(CfgDir, CfgFileName()));
			try { UpdOnClose(); } catch { }
			// These shutdown steps share one try, so a failure in one skips the ones after it.
			try { StopHelpersNow(); if (agent != null) agent.Stop(); if (router != null) router.Stop(); HelperStop(); } catch { }
		};
		try { LoadCfg(Path.Combine(CfgDir, CfgFileName())); } catch { loading = false; }
		ApplyTheme();
		ShowPage(0);
	}
	/// <summary>
	/// Creates the header button that toggles simpleView, reapplies visibility and posts a status
	/// message for the new view.
	/// </summary>
	private void BuildViewButton()
	{
		bView = new Button { Width = 130, Height = 32, Top = 20, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(30, 36, 50), Font = new Font(ll.S(""), 9), Cursor = Cursors.Hand, Tag = ll.S("dIzA7jo=") };
		bView.FlatAppearance.BorderColor = Color.FromArgb(60, 68, 86);
		bView.Click += (s, e) => { simpleView = !simpleView; ApplyView();
			Status(simpleView ? ll.S("gvDx5B7kctumGy9Uz6qXnF2c0PbBsarOz/bPKCI=") : ll.S("l+Lr7D8=") + CfgFileName() + ll.S("dcSQ5BV3bMDtV2Zew5SyoFfr0DluMpDoHebeV7qiHfd8HQ=="), Th.Good); };
		tip.SetToolTip(bView, ll.S("gvDx5B7kctumGy9Uz6qXnF2c0PbBsarOz/bPKCLIomraw1IyYpbYOiLR1QuZs4mqWoVrGAtjEaQhbZfDpT8fii4vcGgRRB0="));
		header.Controls.Add(bView);
	}

	/// <summary>
	/// Null controls are skipped, so callers can pass optional ones.
	/// </summary>
	private void Adv(params Control[] cs) { foreach (Control c in cs) if (c != null) advanced.Add(c); }
	private void AdvIn(params Control[] cs) { foreach (Control c in cs) if (c != null) advInside.Add(c); }

	/// <summary>
	/// A control that is in neither set is never hidden by this check.
	/// </summary>
	private bool Hidden(Control c) { return simpleView ? advanced.Contains(c) : simpleOnly.Contains(c); }

	/// <summary>
	/// Lays out from right to left, starting at the theme button with 10-pixel gaps. The view
	/// button is skipped when it does not exist.
	/// </summary>
	private void PlaceHeaderButtons()
	{
		bTheme.Left = header.Width - bTheme.Width - 18;
		if (bView != null)
		{
			bView.Left = bTheme.Left - bView.Width - 10;
			bGoPro.Left = bView.Left - bGoPro.Width - 10;
		}
		else
			bGoPro.Left = bTheme.Left - bGoPro.Width - 10;
	}

	/// <summary>
	/// Shifts every existing control on the page down 40 pixels to make room for a clickable hint
	/// at the top; clicking the hint switches to the full view. The hint is registered as
	/// simple-only, so the full view hides it. Calling this twice on the same page shifts the
	/// controls twice.
	/// </summary>
	private void SimpleHint(Panel p, string text)
	{
		foreach (Control c in p.Controls) c.Top += 40;
		Label h = new Label { Left = 16, Top = 12, Width = 1210, Height = 26, Text = text, Tag = ll.S("f5DM7jo="), UseMnemonic = false, Font = new Font(ll.S("QYDf5DsRUZ4="), 9.25f), Cursor = Cursors.Hand };
		h.Click += (s, e) => { simpleView = false; ApplyView(); };
		p.Controls.Add(h);
		simpleOnly.Add(h);
	}

	/// <summary>
	/// Runs FixCardsIn over each top-level control of the form.
	/// </summary>
	private void FixCardText()
	{
		foreach (Control c in Controls) FixCardsIn(c);
	}
}
