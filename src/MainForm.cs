/*
 * Holds the main window's shared state as fields: constants naming the application and its build,
 * then licence, cards, pool, model and hardware, page controls, server options, load progress,
 * updates, experts and quality, and helper and fit-check state. Every field lives on the form
 * instance except LlamaBuildNow, so the other parts of this partial class can read and write them
 * between event handlers. Each unqualified Timer is a Windows Forms timer, because
 * System.Threading is not imported, so its Tick runs on the UI thread. xrTimer is a thread-pool
 * timer instead, and the volatile fields carry values that cross threads. Two Win32 entry points
 * are imported at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography;

internal partial class MainForm : Form {
    /// <summary>
    /// As public const fields these values are compiled into every expression that reads them, so a
    /// change takes effect only where that code is rebuilt.
    /// </summary>
    public const string APP = "LabHerd";
    public const string VERSION = "7.0";
    public const string BUILD_DATE = "2026-12-10";

    // --- License state.
    bool licOwner;
    /// <summary>
    /// licTimer's Tick runs on the UI thread, so a handler driven by it can test these flags and
    /// touch controls without Invoke.
    /// </summary>
    bool licBusy, licWarnShown;
    /// <summary>
    /// Ticks are 100-nanosecond units, so one minute is 600,000,000 ticks. Dividing a difference of
    /// two Ticks values by TimeSpan.TicksPerSecond gives seconds.
    /// </summary>
    long licLastTry;     // last background renewal attempt, Ticks
    Lic.Token licTok;
    Timer licTimer;

    // ------------------------------------------------------------------
    // Cards page: drivers, CUDA and ROCm tooling.
    // ------------------------------------------------------------------
    Button bView;
    Panel pgCards;
    RichTextBox cardLog;
    DataGridView cardGrid;
    TextBox tDrvPkg, tRkRun, tRkBuild;
    Label lDrvInfo, lCardsLock, lCudaInfo, lCudaTools;
    CudaCheck.Info cudaInfo;

    // ------------------------------------------------------------------
    // Pool: helper machines lending their GPUs over the network.
    // ------------------------------------------------------------------
    PoolAgent agent;
    PoolRouter router;
    /// <summary>
    /// volatile makes a Process reference stored on one thread visible at once to readers on
    /// another. A test followed by a use is still two separate reads, and the process can change
    /// between them.
    /// </summary>
    volatile Process rpcProc;
    string snapRocmBin;
    bool snapRunning, snapHelperMode;
    Timer watch;
    bool watchBusy;
    CardPanel expLock;
    TextBox tPoolKey, tRigName, tLibrary, tAddIp, tPrompt, tAnswer, tPoolLog;
    CheckBox kRouter, kShowKey, kRpcCache, kWatch, kAutoRestart, kPromptCache, kCacheReuse;
    RadioButton rMaster, rHelper, rOff;
    Panel modeBox;
    ComboBox cNicReq, cNicXfer, cSendRig;
    DataGridView gRigs;
    Label lShare, lNetWarn, lAppSha, lRouter;
    Slider sBw;
    Label lBw, lBwNow;
    Button bBw;
    bool bwPending;
    int bwActive;
    const string Lan = "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16";
    bool fwBlocked;
    NumericUpDown nSendTemp, nPromptCache;
    Button bSend, bRelease, bStep;
    Label lRigsNote, lStepHint;
    Timer stepTimer;
    bool fwDone;
    string savedNicReq, savedNicXfer;
    /// <summary>
    /// Storing a string reference is atomic in .NET, and volatile orders the store. A reader on
    /// another thread therefore sees either the old text or the new text, never a torn value.
    /// </summary>
    volatile string lastNoAnswer;
    volatile bool linkBusy;
    bool llamaSwitched, llamaSwitching, llamaHooked, prismAsked;
    Label lModelLlama;
    string llamaNote;
    Color llamaNoteColor;
    string runCmd;
    bool dirtyTold;

    // ------------------------------------------------------------------
    // Data. Everything is (re)computed from these.
    // ------------------------------------------------------------------
    ModelInfo model;
    double ramTotal, ramFree;     // GB, measured on this machine
    bool loading;                // suppress recomputation while filling UI
    bool customOrder;            // user moved GPUs by hand
    Process proc;
    string savedDevs, savedPlan;
    /// <summary>
    /// Starts at -1, a value no measured rate can take, so it stays distinct from a real reading of
    /// zero.
    /// </summary>
    double lastTps = -1;
    int preCores;
    string preDevOut, preVerOut;  // --list-devices / --version output
    double lastRawTps = -1;
    bool calibUsed;
    double tBase, tGpu, tRam, tDisk, tNet, gbGpu, gbRam, gbDrive;
    double lastLoadPct;                  // last model load percentage
    Label lModelInfo, lWhereInfo;        // what the model is (arch, experts), and what's where
    int llamaBuild;
    /// <summary>
    /// Being static, this value is shared by every MainForm instance and can be read without a
    /// reference to the form. A write from one instance is seen by all.
    /// </summary>
    public static int LlamaBuildNow;     // that, for whichever mode is selected
    Panel poolBox;
    RadioButton rPoolNeed, rPoolSpread, rPoolFill;
    Label lPool, lSplit;
    // The Place map: both machines, since the pool puts them in one launch.
    CardPanel mapCard;
    PoolMap placeMap, runMap;
    Button bMapHide;
    bool mapHidden;
    Label lLive;
    /// <summary>
    /// Every panel in this list is null until it is constructed, so code that runs before the
    /// layout is built must not dereference them.
    /// </summary>
    Panel header, nav, pgSetup, pgPlace, pgTune, pgRun, pgExpert, pgHelp, board, goalBox, kvBox, splitBox, respLock;
    RadioButton rSplitLayer, rSplitRow, rSplitTensor;
    CheckBox kSampling;
    // Sampling and server settings
    NumericUpDown nTemp, nTopP, nTopK, nMinP, nRepeat, nPresence, nMaxTok, nSeed;
    Label lApiInfo, lServerLock;
    /// <summary>
    /// An int field defaults to 0, so the first page index is selected until something assigns
    /// another value.
    /// </summary>
    int page;
    Button bTheme, bStart, bStop, bGoPro;
    LinkLabel lFootPro;
    Label lStatus, lModelHead, lModelBody, lHwRam, lHwCpu, lDrive;
    Label lSpeedBig, lSpeedVerdict, lSpeedText, lCtx, lBoardNote;
    Label chip;
    TextBox tLlama, tRocm, tModel, tCmd, tLog, tDraft, tHost, tApiKey, tAlias, tExtra, tHelp;
    DataGridView gGpu, gParts, gFiles;
    Button bFix;
    CheckBox kMtp, kVision;
    Label lFileNote;
    NumericUpDown nKeepGpu, nKeepRam, nRamBw, nDiskBw, nBatch, nUbatch, nPar, nThreads, nThreadsB, nPort, nDraftNgl, nDraftMax;
    ComboBox cFlash, cLoad, cNuma, cPrio, cSpec, cDraftDev, cKvWhere, cOutWhere, cMmprojDev;
    Label lPartLayers;
    string savedRigs;                          // what the helper reported last
    bool userStopped;                          // the last exit was legitimate
    bool restarting;                           // relaunching for a new layout
    int autoRestarts;
    // Server options: single-flag switches
    CheckBox kJinja, kMetrics, kNoWebui, kConsole;
    RadioButton rFast, rSave, rKvHalf, rKvFull, rKvQuarter, rKvAuto;
    Slider sCtx;
    bool rpcUnreachable;                // the helper rpc port failed
    volatile string argError, gpuFatal;  // a bad switch; the launch's own GPU error line
    bool ctxSaved;                       // the cache told us the limit, no need to probe
    /// <summary>
    /// When a HashSet&lt;string&gt; is built without a comparer, lookups are ordinal and
    /// case-sensitive, so "--ctx" and "--CTX" are different entries.
    /// </summary>
    HashSet<string> llamaFlags;              // what this llama.cpp accepts
    LoadBar footBar, runBar;             // load screen / Run tab readout
    Timer progTick;
    bool modelLoading;                   // the spinner owns the board meanwhile
    /// <summary>
    /// A DateTime field defaults to DateTime.MinValue. Subtracting that from DateTime.Now gives a
    /// span of about two thousand years, so elapsed-time readouts are only meaningful after the
    /// field is assigned.
    /// </summary>
    DateTime loadStart;
    int loadDots;
    // Generic busy indicator: what is happening, for how long,
    string progWhat;
    DateTime progStart;
    bool progOn;
    // and how fast.
    long netSentLoad;
    /// <summary>
    /// Like loadStart, this is DateTime.MinValue until assigned, so the first interval computed
    /// against it is huge rather than zero.
    /// </summary>
    DateTime netLastT;
    double netRate;                      // bytes/s into rpc-server
    double diskRate;                     // model file reads, bytes/s
    double diskReadLoad;
    /// <summary>
    /// PerformanceCounter is IDisposable, so an instance that is replaced or abandoned keeps its
    /// resources until Dispose runs.
    /// </summary>
    PerformanceCounter diskCtr;
    bool diskTried;
    bool helperPollBusy;
    DateTime helperPollAt;

    // ------------------------------------------------------------------
    // Updates and support.
    // ------------------------------------------------------------------
    CheckBox kUpdCheck, kUpdAuto;
    Panel updBanner;
    Label lUpd1, lUpd2;
    Button bUpdNow, bUpdNotes, bUpdLater;
    Label lUpdState, lSupMail;
    UpdInfo upd;
    string updNewExe;
    bool updReady, updAutoGo, updRestarting;
    /// <summary>
    /// The volatile bool lets a background update check publish that it is running. The UI thread
    /// then sees the change without a lock, though a read followed by a write can still race.
    /// </summary>
    volatile bool updBusy;
    /// <summary>
    /// Both are Windows Forms timers, so their ticks are queued on the UI thread and never overlap
    /// with one another or with other UI events.
    /// </summary>
    Timer updTimer, updCountdown;
    int updCount;

    // ------------------------------------------------------------------
    // Experts, quality check and warmup.
    // ------------------------------------------------------------------
    ComboBox cMoeCache, cCpuShare, cExperts, cExpSplit, cHelperExp;
    NumericUpDown nMoeCache;
    CheckBox kWarmup;
    Label lShelf, lExpertsInfo, lQuality;
    Button bQuality;
    Process qualityProc;
    bool qualityStop;
    string pageFileNote;
    bool healPending;

    /// <summary>
    /// A fixed multi-part prompt ending in a newline. As a compile-time constant it is
    /// byte-for-byte identical on every run.
    /// </summary>
    const string WarmPrompt = "Answer briefly. 1) Write a short Python function that checks if a number is prime. 2) Why does the sky look blue? 3) Name three uses of copper. 4) Translate 'good morning, friends' into Spanish and French. 5) What is 17 times 23?\n";

    /// <summary>
    /// A fixed multi-paragraph English passage, with paragraphs separated by blank lines. Because
    /// it never changes between runs, any figure computed over it can be compared from one run to
    /// the next.
    /// </summary>
    const string QualityText = "The town library opened a new reading room last spring, and it quickly became the busiest place on Main Street. On weekday mornings retired teachers gather around the long oak table to argue about crossword clues, while parents bring toddlers to the story corner by the window. In the afternoon the room fills with students who spread notebooks, calculators and laptops across every free surface. The librarian, a patient woman who has worked there for twenty years, says the secret is simple: good light, comfortable chairs, and a strict rule that phones stay silent.\n\nBuilding the room was not easy. The old storage area had no windows, a leaking roof and wiring that dated from the nineteen fifties. A local carpenter offered to rebuild the shelves at cost, and a group of volunteers spent three weekends scraping paint and hauling broken furniture to the dump. The town council paid for new windows after a long debate about the budget. Some members worried that the money would be better spent on road repairs, but in the end the vote passed by a narrow margin.\n\nGardening is another passion in the town. Every house on Elm Street seems to have tomatoes growing along the fence by July. Experienced gardeners know that tomatoes need at least six hours of direct sun, regular watering at the roots rather than on the leaves, and a layer of mulch to keep the soil cool and moist. Beginners often plant too early, before the nights are warm enough, and then wonder why the plants stop growing. A simple rule is to wait until the soil feels warm to the touch in the early morning.\n\nCooking with fresh vegetables is easier than many people think. A quick tomato sauce needs only olive oil, garlic, chopped tomatoes, salt and a few leaves of basil. Warm the oil over medium heat, add the sliced garlic and stir until it smells sweet but has not turned brown. Add the tomatoes, a pinch of salt, and let everything simmer for about twenty minutes, stirring now and then. Tear the basil in at the end. The sauce keeps for several days in the refrigerator and freezes well in small jars.\n\nComputers have changed the way small businesses keep their books. A shop that once tracked every sale in a paper ledger can now see its daily totals on a phone. Still, the basic ideas have not changed. Money that comes in must be recorded, money that goes out must be recorded, and the two must be checked against the bank statement at the end of each month. Many owners set aside an hour every Friday afternoon to match receipts with payments, because small mistakes are much easier to fix when they are only a week old.\n\nA simple program can help with that work. For example, a short script might read a list of sales from a file, add up the amounts for each day, and print the totals in a table. The script opens the file, reads it line by line, splits each line at the commas, converts the amount to a number, and adds it to a running total for that date. At the end it sorts the dates and prints each one with its total. Even a beginner can write such a script in an afternoon, and it saves hours of work every month.\n\nWeather shapes daily life in the valley. Summer storms arrive quickly in the late afternoon, with dark clouds piling up over the western hills. The air turns cool, the wind picks up, and within minutes heavy rain is drumming on the roofs. Farmers watch the sky closely, because a sudden storm at harvest time can flatten a field of wheat. In winter the problem is ice. A thin layer of freezing rain can bring down power lines and close the roads for days, so most families keep extra firewood, candles and canned food in the cellar.\n\nHistory is never far away in the valley either. The stone bridge over the river was built more than a century ago by workers who cut the blocks by hand from a quarry on the hillside. The old mill beside it once ground grain for every farm in the county. Today the mill is a small museum, and on Saturdays a volunteer explains how the water wheel turned the heavy millstones. Children are always surprised to learn that a single pair of stones could grind several tons of flour in a day.\n\nLearning a new skill as an adult takes patience. Whether it is playing the guitar, speaking a second language or fixing a small engine, progress often feels slow at first. Teachers recommend short, regular practice rather than long sessions once a week. Fifteen minutes a day builds habits, and habits build skill. It also helps to set small goals that can be reached in a few weeks, such as learning three chords, holding a simple conversation, or replacing a spark plug without help.\n\nAt the end of the day, the reading room closes at eight. The librarian turns off the lamps one by one, checks that the windows are locked, and walks home under the streetlights. Tomorrow the teachers will be back with their crosswords, the children with their picture books, and the students with their endless questions. The room was built for all of them, and judging by the crowds, it was worth every penny.\n";

    CheckBox kNetOpt;
    /// <summary>
    /// Typed long with an L suffix, so comparisons against other 64-bit quantities stay in 64-bit
    /// arithmetic and cannot wrap past int's 2,147,483,647.
    /// </summary>
    const long HashThreshold = 10485760L;
    /// <summary>
    /// Unlike the Forms timers above, this timer invokes its callback on a thread-pool thread. Any
    /// control access from that callback needs Invoke or BeginInvoke, and callbacks can overlap if
    /// one runs longer than the period.
    /// </summary>
    System.Threading.Timer xrTimer;
    double xrPromptMs;
    int xrPromptTok;

    // ------------------------------------------------------------------
    // Helper banner, master view, readiness and fit checks.
    // ------------------------------------------------------------------
    Panel helperBanner;
    Label lBanner1, lBanner2, lBanner3;
    /// <summary>
    /// The values are stored as object, so each reader must cast to the expected type. A value type
    /// comes back boxed.
    /// </summary>
    Dictionary<string, object> masterView;
    volatile bool syncBusy;
    /// <summary>
    /// Control does not override equality, so keys compare by reference. Two distinct controls
    /// never collide even if they look alike, and value-type defaults are stored boxed.
    /// </summary>
    Dictionary<Control, object> tuneDefaults;
    Panel readyPanel;
    Label lReadyText, lNavState;
    NumericUpDown nDriveKeep;
    bool readyNow;
    string pendingFix;
    int selfFixes;
    bool fitChecked;
    int fitRounds;
    HashSet<string> fitFlags;
    Timer buildWatch;
    RigBoard placeBoard;
    Button bBoardView;
    bool pathView;
    CheckBox kLinkCards;

    /// <summary>
    /// CharSet.Unicode binds to the wide-character CreateHardLinkW export. The first argument is
    /// the new link, the second the existing file, and the third is reserved and passed as
    /// IntPtr.Zero. SetLastError = true lets Marshal.GetLastWin32Error report why a false return
    /// happened.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateHardLink(string newName, string existing, IntPtr sec);

    /// <summary>
    /// Win32 FlashWindow toggles the window's caption and taskbar state once per call when invert
    /// is true. It returns whether the window was active before the call, not whether flashing
    /// succeeded.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FlashWindow")]
    static extern bool FlashWindow(IntPtr hwnd, bool invert);
}
