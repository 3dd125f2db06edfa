/*
 * Runs a wow-and-flutter measurement screen. A 33 ms timer calls Tick, which takes speed
 * deviation, WRMS and peak either from a live AsioCapture/WfCore pipeline or from a synthetic
 * generator. On every third tick Tick appends them to four parallel time series, and it updates
 * the meters and the time chart, with the smoothed spectrum redrawn every fifteenth tick. The raw
 * speed trace in _raw feeds both the time chart and the Welch spectrum, whose dominant peak is
 * matched against the chosen mechanism template. The same series back the report view, PNG and CSV
 * export, the text-log import and the snapshot saved on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalriNor.Controls;
using TalriNor.Core;
using Microsoft.Win32;

namespace TalriNor.Views;

public partial class WfsView : UserControl, IDisposable
{
	// ---- model ------------------------------------------------------
	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
	/// <summary>
	/// Measurement clock; Tick reads its elapsed seconds as the time axis, so it must be restarted
	/// together with the timer.
	/// </summary>
	readonly Stopwatch _sw = new();
	/// <summary>
	/// Fixed seed, so every new view generates the same synthetic sequence.
	/// </summary>
	readonly Random _rnd = new(1);

	/// <summary>
	/// _speed, _wf, _pk and _hz are appended together, so index i of each refers to the same
	/// moment; CSV export and the report rely on this pairing.
	/// </summary>
	readonly List<Point> _speed = [];   // (t, odchylka v %)
	readonly List<Point> _wf = [];      // (t, W&F v %)
	readonly List<Point> _pk = [];      // (t, PEAK v %)
	readonly List<Point> _hz = [];      // (t, frekvence absolutní v Hz)
	bool _fixedAxes = true;             // osy trvale nastaveny
	string _source = Loc.T("wfs.sim");
	/// <summary>
	/// -1 means no silence is being timed; otherwise it holds the Tick time when invalid data
	/// began.
	/// </summary>
	double _noSigT = -1;                // začátek souvislého ticha
	/// <summary>
	/// Set at the end of the constructor; handlers check it so that Checked events raised while the
	/// XAML loads do not touch charts or capture.
	/// </summary>
	bool _ready;
	bool _running;
	bool _showReport;
	const int MinValidSec = 30;
	const double NoSignalStopSec = 10;  // konec pásku: 10 s bez signálu
	double _refHz = 3000;               // nebo 3150
	double _wfRange = 0.15;             // rozsah W&F v %
	double _window = 10;                // okno grafu v sekundách, 0 = od začátku
	int _mode;                          // 0 WRMS, 1 W&Peak, 2 Unweighted
	double _durationMin = 45;
	double _specWin = 16;               // okno spektrogramu v sekundách
	double _speedShown;
	double _wfShown;
	int _ticks;

	// živé měření
	AsioCapture? _asio;
	/// <summary>
	/// Non-null only during a live run; Tick uses it to choose between live data and DemoStep.
	/// </summary>
	WfCore? _core;
	bool _useLive;
	int _chan;
	string? _asioDriver;
	/// <summary>
	/// Filled by WfCore.DrainRaw in live mode or by DemoStep otherwise, at RawFs samples per
	/// second; index / RawFs is its time in seconds.
	/// </summary>
	readonly List<float> _raw = [];     // průběh rychlosti ~400 Hz pro FFT
	const double RawFs = WfCore.RawFs;
	// syntetická kazeta: nominál + pomalé plavání + slabé periodicity
	static readonly double[] HfF = [12.3, 19, 31.5, 38, 46.2, 63];
	/// <summary>
	/// Amplitudes paired by index with HfF; both arrays must keep the same length.
	/// </summary>
	static readonly double[] HfA = [0.012, 0.020, 0.045, 0.030, 0.025, 0.020];
	/// <summary>
	/// Random-walk state for the slow drift in DemoStep; reset to 0 at each start.
	/// </summary>
	double _walk;
	/// <summary>
	/// Exponentially averaged spectrum values, kept only while _specKey and the bin count stay
	/// unchanged.
	/// </summary>
	double[]? _specAvg;
	int _specKey;

	MechProfile _mech = MechProfile.Generic;
	/// <summary>
	/// Model chosen explicitly or forced when a family has a single limit; _defModel is the
	/// fallback used when it is null.
	/// </summary>
	ModelSpec? _model;
	ModelSpec? _defModel;
	/// <summary>
	/// Whether WfValue is currently painted red, so the brush is changed only on transitions.
	/// </summary>
	bool _over;

	public WfsView()
	{
		InitializeComponent();
		// Built before the source is chosen; the initial "none" button is checked in its
		// initializer before its handler is attached, so _mech keeps its field value until the
		// user picks a template.
		BuildMechButtons();
		// výchozí zdroj: živý ASIO, je-li ovladač nainstalován
		_asioDriver = AsioCapture.FindDefault();
		// Setting IsChecked below fires Src_Checked while _ready is still false, so only _useLive
		// changes; the full label pass follows in ApplyLang.
		SrcLive.IsEnabled = _asioDriver != null;
		if (_asioDriver != null) SrcLive.IsChecked = true;
		DateBox.Text = DateTime.Now.ToString("dd.MM.yyyy");
		_ready = true;
		_timer.Tick += (_, _) => Tick();
		Loc.Changed += ApplyLang;
		ApplyLang();
		ApplyRange();
		// Draws empty charts at t = 0 so the axes appear before any run.
		RedrawCharts(0);
	}

	/// <summary>
	/// Re-runs on every language change and after state changes (start, stop, mode, source),
	/// because the start button label, the demo banner and the mode text depend on current state as
	/// well as language.
	/// </summary>
	void ApplyLang()
	{
		BtnStart.Content = Loc.T(_running ? "wfs.stop" : "wfs.start");
		DurLabel.Text = Loc.T("wfs.duration") + " (min)";
		BtnShot.Content = Wrap(Loc.T("wfs.shot"), 74);
		BtnCsv.Content = Wrap(Loc.T("wfs.csv"), 56);
		SpeedTitle.Text = Loc.T("wfs.speed");
		RefLabel.Text = Loc.T("wfs.ref");
		TimeTitle.Text = Loc.T("wfs.time");
		WinLabel.Text = Loc.T("wfs.window");
		WinAll.Content = Loc.T("wfs.all");
		WfTitle.Text = Loc.T("wfs.wf");
		ModeLabel.Text = Loc.T("wfs.mode");
		ModeWrms.Content = Loc.T("wfs.wrms");
		ModeWpk.Content = Loc.T("wfs.wpk");
		ModeUnw.Content = Loc.T("wfs.unw");
		RangeLabel.Text = Loc.T("wfs.range");
		SpecTitle.Text = Loc.T("wfs.spec");
		MechLabel.Text = Loc.T("wfs.mech");
		SpecWinLabel.Text = Loc.T("wfs.specwin");
		// překládá se jen popisek „bez šablony“, ostatní jsou názvy mechanik
		foreach (RadioButton b in MechPanel.Children.OfType<RadioButton>())
			if (b.Tag is MechProfile { Id: "none" }) b.Content = Loc.T("wfs.mech.none");
		UpdateMarkers();
		DemoText.Text = Loc.T("wfs.demo");
		// The demo banner is hidden only when the live source is selected, whether or not a run is
		// active.
		DemoText.Visibility = _useLive ? Visibility.Collapsed : Visibility.Visible;
		SrcLabel.Text = Loc.T("wfs.src");
		SrcLive.Content = Loc.T("wfs.src.live");
		SrcDemo.Content = Loc.T("wfs.src.demo");
		ChanLabel.Text = Loc.T("wfs.chan");
		// Channel labels switch the right-channel letter for Slovenian; the left label is the same
		// in both languages.
		ChanL.Content = "L"; ChanR.Content = Loc.Lang == "sl" ? "D" : "R"; ChanLR.Content = Loc.Lang == "sl" ? "L+D" : "L+R";
		BtnImport.Content = Wrap(Loc.T("wfs.import"), 74);
		ViewLive.Content = Loc.T("view.live");
		ViewReport.Content = Loc.T("view.report");
		RepTitle.Text = Loc.T("rep.title");
		RepDevLabel.Text = Loc.T("rep.device");
		RepDateLabel.Text = Loc.T("rep.date");
		RepAxLabel.Text = Loc.T("rep.axes");
		AxFixed.Content = Loc.T("rep.fixed");
		AxAuto.Content = Loc.T("rep.auto");
		StatSpeedT.Text = Loc.T("rep.speed");
		StatWrmsT.Text = Loc.T("rep.wrms");
		StatPeakT.Text = Loc.T("rep.peak");
		if (_showReport) RefreshReport();
		WfModeText.Text = _mode == 0 ? Loc.T("wfs.wrms") : _mode == 1 ? Loc.T("wfs.wpk") : Loc.T("wfs.unw");
	}

	/// <summary>
	/// Wraps a button caption in a centred TextBlock capped at maxWidth, so long translations break
	/// onto two lines instead of widening the button.
	/// </summary>
	static TextBlock Wrap(string text, double maxWidth) => new()
	{
		Text = text, TextWrapping = TextWrapping.Wrap,
		TextAlignment = TextAlignment.Center, MaxWidth = maxWidth
	};

	// ---- šablony -----------------------------------------------------
	void BuildMechButtons()
	{
		// Creates one radio button per template in the listed order; First throws if any id is
		// missing from MechProfile.All.
		var seg = (Style)FindResource("BarSeg");
		foreach (var id in new[] { "sankyo", "sankyobd", "sankyosd", "classic", "zx9", "dragon", "none" })
		{
			var prof = MechProfile.All.First(m => m.Id == id);
			var b = new RadioButton { Style = seg, GroupName = "mech", Tag = prof,
				Content = id == "none" ? Loc.T("wfs.mech.none") : MechLabelText(id, prof),
				IsChecked = id == "none" };
			// nápověda: jaké modely spadají pod šablonu
			if (prof.Models.Length > 0)
			{
				b.ToolTip = new TextBlock
				{
					Text = string.Join(", ", prof.Models),
					TextWrapping = TextWrapping.Wrap, MaxWidth = 380
				};
				ToolTipService.SetInitialShowDelay(b, 150);
				ToolTipService.SetShowDuration(b, 20000);
			}
			// Choosing a template clears the chosen model before rebuilding the model row, so
			// BuildModelButtons can decide afresh whether a default or forced model applies.
			b.Checked += (_, _) => { _mech = prof; _model = null; BuildModelButtons(); if (_ready) { UpdateLimit(); UpdateMarkers(); } };
			MechPanel.Children.Add(b);
		}
	}

	/// <summary>
	/// Builds a two-line caption; for Sankyo templates the second line is the last two characters
	/// of the profile title, for the rest it is the title without its manufacturer prefix, or
	/// "ZX-9" for zx9.
	/// </summary>
	static TextBlock MechLabelText(string id, MechProfile prof)
	{
		if (id.StartsWith("sankyo"))
		{
			var t = new TextBlock();
			t.Text = "Sankyo\n" + prof.Title[^2..];   // poslední dva znaky názvu šablony
			t.TextAlignment = TextAlignment.Center;
			return t;
		}
		var shortTitle = id == "zx9" ? "ZX-9" : prof.Title.Replace("Nakamichi ", "");
		return new TextBlock { Text = "Nakamichi\n" + shortTitle, TextAlignment = TextAlignment.Center };
	}

	/// <summary>
	/// Rebuilds the model selector for the current template and sets _model or _defModel, which
	/// UpdateLimit then reads.
	/// </summary>
	void BuildModelButtons()
	{
		ModelPanel.Children.Clear();
		_defModel = null;
		var list = Specs.For(_mech.Id).ToList();
		// je-li v rodině právě jeden limit, patří k ní a je vybrán vždycky
		if (list.Count > 0 && list.Select(q => q.WfMax).Distinct().Count() == 1)
			_model = list[0];
		var sel = list.Count > 0 && _model == null;
		if (sel)
			_defModel = list.GroupBy(q => q.WfMax).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().First();
		ModelPanel.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
		if (!sel) return;
		ModelPanel.Children.Add(new TextBlock
		{
			Text = Loc.T("wfs.model"), Style = (Style)FindResource("DimLabel"),
			Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
		});
		var seg = (Style)FindResource("BarSeg");
		foreach (var sp in list)
		{
			var b = new RadioButton
			{
				Style = seg, GroupName = "model", Content = sp.Model,
				Tag = sp, ToolTip = $"max {sp.WfMax:0.000} % {sp.Standard}",
				Margin = new Thickness(0, 0, 4, 4)
			};
			b.Checked += (_, _) => { _model = sp; UpdateLimit(); };
			ModelPanel.Children.Add(b);
		}
	}

	void UpdateLimit()
	{
		// An explicit model takes priority over the default one.
		var sp = _model ?? _defModel;
		// The limit line is shown only in WRMS mode and only for specs whose standard starts with
		// "WRMS", since other modes display differently weighted values.
		bool has = sp != null && _mode == 0 && sp.Standard.StartsWith("WRMS", StringComparison.OrdinalIgnoreCase);
		// NaN means no limit; Tick tests IsNaN before comparing against it.
		WfMeter.Limit = has ? sp!.WfMax : double.NaN;
		WfMeter.LimitLabel = has ? $"{Loc.T("wfs.limit")} {sp!.WfMax:0.000}" : "";
		if (!has && _over)
		{
			_over = false;
			WfValue.ClearValue(TextBlock.ForegroundProperty);
		}
	}

	/// <summary>
	/// Places expected-frequency markers on the spectrum, scaled by the measured speed so they
	/// follow a tape that runs fast or slow.
	/// </summary>
	void UpdateMarkers()
	{
		// Guards the call from ApplyLang when it runs before the chart exists.
		if (SpecChart == null) return;
		bool sl = Loc.Lang == "sl";
		// Ratio of the mean measured frequency to the reference; e.g. a 3030 Hz average against
		// 3000 Hz gives k = 1.01, and a marker at 10 Hz moves to about 10.1 Hz if Expected scales
		// linearly.
		double k = _hz.Count > 0 ? _hz.Average(p => p.Y) / _refHz : 1.0;   // kompenzace odchylky kazety
		SpecChart.Markers = _mech.Id == "none"
			? null
			: _mech.Expected(k).Where(e => e.Hz > 0)
				.Select(e => (e.Hz, $"{e.Hz:0.00} Hz · {(sl ? e.SlCause : e.EnCause)}"))
				.ToList();
		SpecChart.Refresh();
	}

	/// <summary>
	/// Every settings radio button keeps its value as an invariant-culture numeric string in Tag; a
	/// missing or non-numeric Tag throws.
	/// </summary>
	static double TagVal(object sender) =>
		double.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture);

	void Ref_Checked(object sender, RoutedEventArgs e)
	{
		_refHz = TagVal(sender);
		// The reference frequency is passed to the capture at start, so a live run has to be
		// restarted for the change to take effect.
		RestartCapture();
	}

	// ---- zdroj ---------------------------------------------------------
	void Src_Checked(object sender, RoutedEventArgs e)
	{
		_useLive = TagVal(sender) == 1;
		if (_ready) ApplyLang();
	}
	void Chan_Checked(object sender, RoutedEventArgs e)
	{
		_chan = (int)TagVal(sender);
		RestartCapture();
	}

	/// <summary>Restarts a live run's capture; a failed restart stops the run and shows the error.</summary>
	void RestartCapture()
	{
		// Acts only during a live run; StartCapture returning null means success and the handler
		// stops here, while an error string stops the run and is shown.
		if (!_ready || !_running || _core == null || StartCapture() is not { } err) return;
		Stop();
		StatusText.Text = Loc.T("wfs.asioerr") + err;
	}

	/// <summary>Spustí ASIO a vrátí chybu (nebo null).</summary>
	string? StartCapture()
	{
		// Reuses one AsioCapture for the view's lifetime; it is disposed in Dispose.
		_asio ??= new AsioCapture();
		// Looks the driver up again on each start, so a driver installed after the view opened is
		// picked up.
		_asioDriver = AsioCapture.FindDefault();
		if (_asioDriver == null) return Loc.T("wfs.noasio");
		// On success Start supplies the WfCore that Tick reads; its state on failure is cleared by
		// the callers.
		var err = _asio.Start(_asioDriver, _chan, _refHz, out _core);
		if (err == null)
			_source = $"ASIO · {_asio.DriverName} · {_asio.SampleRate / 1000} kHz";
		return err;
	}

	/// <summary>
	/// Only read by Tick, the report axes and import, so no redraw is needed here.
	/// </summary>
	void Dur_Checked(object sender, RoutedEventArgs e) => _durationMin = TagVal(sender);

	void Win_Checked(object sender, RoutedEventArgs e)
	{
		_window = TagVal(sender);
		if (_ready) RedrawCharts(_sw.Elapsed.TotalSeconds);
	}
	void Mode_Checked(object sender, RoutedEventArgs e)
	{
		_mode = (int)TagVal(sender);
		if (_ready) { ApplyLang(); UpdateLimit(); }
	}
	void SpecWin_Checked(object sender, RoutedEventArgs e)
	{
		_specWin = TagVal(sender);
		if (_ready) RedrawCharts(_sw.Elapsed.TotalSeconds);
	}
	void Range_Checked(object sender, RoutedEventArgs e)
	{
		_wfRange = TagVal(sender);
		if (_ready) { ApplyRange(); RedrawCharts(_sw.Elapsed.TotalSeconds); }
	}

	/// <summary>
	/// Meter scale: five major steps across the range, with one decimal from 1 % upward; e.g. 0.15
	/// gives steps of 0.03 labelled with two decimals.
	/// </summary>
	void ApplyRange()
	{
		WfMeter.Maximum = _wfRange;
		WfMeter.MajorStep = _wfRange / 5.0;
		WfMeter.LabelFormat = _wfRange >= 1.0 ? "0.0" : "0.00";
	}

	// ---- běh měření ----------------------------------------------------
	void BtnStart_Click(object sender, RoutedEventArgs e)
	{
		// The same button stops a running measurement.
		if (_running) { Stop(); return; }
		// Each start clears all series, the spectrum average and the end-of-tape state, so a new
		// run never mixes with the previous one.
		_speed.Clear(); _wf.Clear(); _pk.Clear(); _hz.Clear(); _raw.Clear();
		_walk = 0; _specAvg = null; _noSigT = -1; EndText.Text = "";
		_source = Loc.T("wfs.sim");
		_speedShown = 0; _wfShown = 0; _ticks = 0;
		if (_useLive)
		{
			var err = StartCapture();
			if (err != null)
			{
				// A failed live start does not start the timer, so the view remains stopped.
				_core = null;
				StatusText.Text = Loc.T("wfs.asioerr") + err;
				return;
			}
			StatusText.Text = _source;
		}
		else
		{
			_core = null;
			StatusText.Text = "";
		}
		// The stopwatch and the timer start together, so the first Tick sees t close to 0.
		_sw.Restart();
		_timer.Start();
		_running = true;
		ApplyLang();
	}

	void Stop()
	{
		_asio?.Stop();
		// Clearing _core makes RestartCapture and the end-of-tape logic inactive until the next
		// live start.
		_core = null;
		LevelText.Text = "";
		_timer.Stop();
		_sw.Stop();
		_running = false;
		ApplyLang();
	}

	/// <summary>
	/// Box–Muller transform giving one standard normal value; u1 lies in (0, 1], so Log never
	/// receives 0.
	/// </summary>
	double Gauss()
	{
		double u1 = 1 - _rnd.NextDouble();
		double u2 = _rnd.NextDouble();
		return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
	}

	/// <summary>Doplní syntetický raw na ~400 Hz a vrátí (odchylka %, WRMS %).</summary>
	(double speed, double wrms) DemoStep(double t)
	{
		// Without a template the classic profile supplies the periodic components, so the demo
		// spectrum always has peaks to show.
		var spec = (_mech.Id == "none" ? MechProfile.All.First(m => m.Id == "classic") : _mech)
			.Expected(1.0).Where(e => e.Hz > 0).Select(e => e.Hz).ToArray();
		double[] shapeLevel = [0.020, 0.013, 0.026, 0.012, 0.010];
		int target = (int)(t * RawFs);
		for (int n = _raw.Count; n < target; n++)
		{
			double tt = n / RawFs;
			_walk += 0.0009 * Gauss() - 0.0004 * _walk;   // pomalé plavání nominálu
			// Offset that decays from +0.23 % at t = 0 toward -0.12 % with a 240 s time constant,
			// plus the random drift.
			double s = -0.12 + 0.35 * Math.Exp(-tt / 240.0) + _walk;
			s += 0.018 * Math.Sin(2 * Math.PI * 0.45 * tt + 0.7)
				* (0.6 + 0.4 * Math.Sin(2 * Math.PI * tt / 97.0));
			for (int i = 0; i < spec.Length; i++)
			{
				var freq = spec[i] * (i == 1 ? 1.01 : 1.0);  // mírné rozladění
				// The five levels are reused cyclically when a profile lists more than five
				// frequencies; each component is slowly amplitude-modulated with its own period.
				s += shapeLevel[i % shapeLevel.Length] * Math.Sin(2 * Math.PI * freq * tt + 1.3 * i)
					* (1 + 0.25 * Math.Sin(2 * Math.PI * tt / (40 + 7 * i)));
			}
			for (int i = 0; i < HfF.Length; i++)
				s += HfA[i] * Math.Sin(2 * Math.PI * HfF[i] * tt + 2.1 * i)
					* (1 + 0.4 * Math.Sin(2 * Math.PI * tt / (23 + 5 * i)));
			s += 0.045 * Gauss();
			_raw.Add((float)s);
		}
		// odchylka = průměr posledních 20 vzorků
		int cnt = _raw.Count;
		// Fewer than 20 samples are averaged at the start; with no samples the mean is 0.
		int from = Math.Max(0, cnt - 20);
		double mean = 0;
		for (int i = from; i < cnt; i++) mean += _raw[i];
		mean = cnt > from ? mean / (cnt - from) : 0;

		// WRMS: směrodatná odchylka 20vzorkového plovoucího průměru za posledních 400 vzorků
		var ma = new List<double>();
		// Starting at index 20 or later keeps i - 19 non-negative in the inner loop; with 400 or
		// fewer samples the moving average covers everything from index 20 onward.
		int start = Math.Max(20, cnt - 400);
		for (int i = start; i < cnt; i++)
		{
			double s = 0;
			for (int j = i - 19; j <= i; j++) s += _raw[j];
			ma.Add(s / 20.0);
		}
		double avg = ma.Count > 0 ? ma.Average() : 0;
		// Population standard deviation of the moving averages; it is 0 until more than 20 samples
		// exist.
		double rms = ma.Count > 0 ? Math.Sqrt(ma.Sum(q => (q - avg) * (q - avg)) / ma.Count) : 0;
		return (mean, rms);
	}

	/// <summary>
	/// One measurement step: fetch values, check for end of tape, record and smooth valid values,
	/// then redraw the charts and check the duration.
	/// </summary>
	void Tick()
	{
		double t = _sw.Elapsed.TotalSeconds;
		double speedPct, wrms, peak, dispVal;
		bool dataOk = true;
		if (_core != null)
		{
			// Moves the pending raw samples into _raw before the snapshot is read, so the charts
			// drawn in this tick include them.
			_core.DrainRaw(_raw);
			var snap = _core.Snapshot;
			LevelText.Text = snap.Settling ? Loc.T("wfs.settling")
				: snap.Valid ? $"{snap.LevelDb:0.0} dBFS" : Loc.T("wfs.nosig");
			// Settling or invalid readings are not recorded and blank the numeric displays.
			dataOk = snap.Valid && !snap.Settling;
			speedPct = snap.SpeedPct;
			wrms = snap.Wrms;
			peak = snap.Wpeak;
			dispVal = _mode == 0 ? snap.Wrms : _mode == 1 ? snap.Wpeak : snap.Urms;
		}
		else
		{
			(speedPct, wrms) = DemoStep(t);
			// The demo has no separate peak or unweighted measure, so these are fixed multiples of
			// the demo WRMS.
			peak = wrms * 1.75;
			dispVal = wrms;
			if (_mode == 1) dispVal *= 1.4; else if (_mode == 2) dispVal *= 1.8;
		}
		// konec pásku: souvislé ticho 10 s poté, co už bylo zaznamenáno dost platných údajů
		if (_core != null)
		{
			if (dataOk) _noSigT = -1;
			else if (_wf.Count >= 300)
			{
				if (_noSigT < 0) _noSigT = t;
				else if (t - _noSigT >= NoSignalStopSec)
				{
					Stop();
					// Switching to the report first; RefreshReport is then called explicitly so
					// the final data are shown.
					ViewReport.IsChecked = true;
					RefreshReport();
					EndText.Text = Loc.T("wfs.endtape").ToUpperInvariant();
					return;   // tento tick už nic nepřidá
				}
			}
		}
		if (dataOk)
		{
		// Records on ticks 0, 3, 6, and so on, about every 100 ms; _ticks is incremented later in
		// this tick, so the first tick is recorded.
		if (_ticks % 3 == 0)
		{
			_speed.Add(new Point(t, speedPct));
			_hz.Add(new Point(t, _refHz * (1 + speedPct / 100.0)));
			_wf.Add(new Point(t, wrms));
			_pk.Add(new Point(t, peak));
		}
		// Exponential smoothing for the displayed values; each tick moves the display 9 % (speed)
		// or 5.4 % (W&F) of the way to the new value, e.g. from 0 toward 1.0 % speed it shows 0.09
		// after one tick.
		_speedShown += (speedPct - _speedShown) * 0.09;
		_wfShown += (dispVal - _wfShown) * 0.054;
		SpeedMeter.Value = _speedShown;
		WfMeter.Value = _wfShown;
		SpeedHz.Text = $"{_refHz * (1 + _speedShown / 100.0):0.0}  Hz";
		SpeedPct.Text = $"{_speedShown:+0.00;-0.00;0.00}  %";
		WfValue.Text = $"{_wfShown:0.000}  %";
		// Compares the smoothed value, not the raw one, so short spikes do not turn the readout
		// red.
		bool over = !double.IsNaN(WfMeter.Limit) && _wfShown > WfMeter.Limit;
		if (over != _over)
		{
			_over = over;
			if (over) WfValue.Foreground = (Brush)FindResource("RedBrush");
			else WfValue.ClearValue(TextBlock.ForegroundProperty);
		}
		}   // konec větve platného příjmu
		else
		{
			SpeedHz.Text = "----  Hz";     // bez signálu se údaj nezobrazuje
			SpeedPct.Text = "----  %";
			WfValue.Text = "-.---  %";
		}

		var ts = TimeSpan.FromSeconds(t);
		ElapsedText.Text = $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
		// The time chart and the elapsed time still update while there is no signal; only
		// recording and the meters pause.
		RedrawTime(t);
		// Also increments the tick counter for the every-third recording step.
		if (++_ticks % 15 == 0) RedrawSpectrum();   // spektrum jen ~1× za 0,5 s
		// The duration check runs after drawing, so the final tick is shown before the timer
		// stops.
		if (t >= _durationMin * 60) Stop();
	}

	// ---- grafy ----------------------------------------------------------
	void RedrawCharts(double t)
	{
		RedrawTime(t);
		RedrawSpectrum();
	}

	/// <summary>
	/// Sets the time-chart x range and data; with a window, e.g. window = 10 at t = 4, it gives to
	/// = 10 and from = 0, so the axis does not shrink before the window fills.
	/// </summary>
	void RedrawTime(double t)
	{
		double span = _window > 0 ? _window : Math.Max(NoSignalStopSec, t);
		double to = Math.Max(t, span);
		double from = _window > 0 ? to - span : 0;
		// The "from start" mode always starts at 0 and shows at least 10 s.
		if (_window == 0) to = Math.Max(NoSignalStopSec, t);
		var pts = new List<Point>();
		double m = 0.1;
		// Windows up to 60 s show the raw trace with its local mean removed, so only the
		// fluctuation is plotted; longer windows and the full view plot the recorded speed
		// deviation.
		if (_window > 0 && _window <= 60 && _raw.Count > 0)
		{
			// okno do 60 s: surový průběh bez střední hodnoty
			int cnt = _raw.Count;
			// Takes the last window·RawFs samples and plots them at their own times i / RawFs.
			int fromIdx = Math.Max(0, cnt - (int)(_window * RawFs));
			double lmean = 0;
			for (int i = fromIdx; i < cnt; i++) lmean += _raw[i];
			lmean /= Math.Max(1, cnt - fromIdx);
			for (int i = fromIdx; i < cnt; i++)
			{
				double v = _raw[i] - lmean;
				pts.Add(new Point(i / RawFs, v));
				m = Math.Max(m, Math.Abs(v));
			}
			to = Math.Max(t, span);
			from = to - span;
		}
		else
		{
			// Walks back from the newest point, stops at the first point older than from, then
			// reverses into time order.
			for (int i = _speed.Count - 1; i >= 0; i--)
			{
				if (_speed[i].X < from) break;
				pts.Add(_speed[i]);
				m = Math.Max(m, Math.Abs(_speed[i].Y));
			}
			pts.Reverse();
		}
		// Symmetric y range with 15 % headroom, rounded by NiceCeil; because m starts at 0.1 the
		// range is never below ±0.2.
		var amp = NiceCeil(m * 1.15);
		TimeChart.SetData(pts, from, to, -amp, amp);
	}

	void RedrawSpectrum()
	{
		// Recomputed from the whole raw trace on each call; the 0.2 and 100.0 arguments match the
		// x range of the chart below.
		var spec = Spectrum.Welch(_raw, RawFs, _specWin, 0.5, 0.2, 100.0, 4);
		// Changes when the bin count or the window changes, which forces the average to restart
		// instead of blending mismatched bins.
		int key = spec.Count * 1000 + (int)_specWin;
		if (spec.Count > 0)
		{
			if (_specAvg == null || _specAvg.Length != spec.Count || _specKey != key)
			{
				_specAvg = spec.Select(q => q.Y).ToArray();
				_specKey = key;
			}
			else for (int i = 0; i < spec.Count; i++)
				    _specAvg[i] = _specAvg[i] * 0.65 + spec[i].Y * 0.35;
			spec = spec.Select((q, i) => new Point(q.X, _specAvg[i])).ToList();
		}
		UpdatePeriodicity(spec);
		SpecChart.XTicks = [0.2, 0.4, 0.6, 0.8, 1, 2, 4, 6, 8, 10, 20, 40, 60, 80, 100];
		SpecChart.SetData(spec, 0.2, 100.0, 0, _wfRange);
	}

	/// <summary>Hledá dominantní špičku spektra nad 0,5 Hz, výraznou vůči mediánu pásma.</summary>
	void UpdatePeriodicity(List<Point> spec)
	{
		var band = spec.Where(q => q.X >= 0.5).ToList();
		// At least 10 bins are needed for a meaningful median; otherwise the text is cleared.
		if (band.Count < 10) { PeriodText.Text = ""; return; }
		var sorted = band.Select(q => q.Y).OrderBy(v => v).ToList();
		// Upper median for even counts, e.g. the 6th of 10 sorted values.
		double med = sorted[sorted.Count / 2];
		var peak = band.OrderByDescending(q => q.Y).First();
		// A peak must reach 0.004 % and five times the median; e.g. with median 0.001 a peak of
		// 0.0045 passes, one of 0.0035 fails.
		if (peak.Y < 0.004 || peak.Y < 5 * med)
		{
			PeriodText.Text = Loc.T("wfs.per.none");
			return;
		}
		var txt = $"{Loc.T("wfs.per")}: {peak.X:0.00} Hz · {peak.Y:0.000} %";
		if (_mech.Id != "none")
		{
			double k = _hz.Count > 0 ? _hz.Average(q => q.Y) / _refHz : 1.0;
			// Match tolerance is at least 0.12 Hz and widens to one frequency bin for short
			// windows: a 16 s window gives 0.0625, so 0.12 is used, while a 4 s window gives 0.25.
			var m = _mech.Match(peak.X, k, Math.Max(0.12, 1.0 / _specWin));
			if (m != null) txt += " · " + Loc.T("wfs.per.cause") + ": " + (Loc.Lang == "sl" ? m.Value.SlCause : m.Value.EnCause);
		}
		PeriodText.Text = txt;
	}

	/// <summary>
	/// Rounds up to the next value in the listed steps; e.g. 0.115 becomes 0.2 and 4 becomes 5, and
	/// anything above 10 rounds up to a whole number.
	/// </summary>
	static double NiceCeil(double v)
	{
		foreach (double nice in new[] { 0.1, 0.2, 0.5, 1, 2, 3, 5, 10 })
			if (v <= nice) return nice;
		return Math.Ceiling(v);
	}

	// ---- zpráva ---------------------------------------------------------
	void View_Checked(object sender, RoutedEventArgs e)
	{
		_showReport = TagVal(sender) == 1;
		if (_ready) ApplyView();
	}
	void Axes_Checked(object sender, RoutedEventArgs e)
	{
		_fixedAxes = TagVal(sender) == 1;
		if (_ready) RefreshReport();
	}
	void RepText_Changed(object sender, TextChangedEventArgs e)
	{
		if (_ready && _showReport) RefreshReport();
	}

	void ApplyView()
	{
		// The report replaces all four live panels rather than being layered over them.
		var liveVis = _showReport ? Visibility.Collapsed : Visibility.Visible;
		PanelSpeed.Visibility = liveVis;
		PanelTime.Visibility = liveVis;
		PanelWf.Visibility = liveVis;
		PanelSpec.Visibility = liveVis;
		ReportPanel.Visibility = _showReport ? Visibility.Visible : Visibility.Collapsed;
		if (_showReport) RefreshReport();
	}

	/// <summary>Lineární regrese jako dvoubodový segment od prvního do posledního bodu.</summary>
	static List<Point> Trend(IReadOnlyList<Point> pts)
	{
		var res = new List<Point>();
		int n = pts.Count;
		if (n < 2) return res;
		double sx = 0, sy = 0, sxx = 0, sxy = 0;
		foreach (var p in pts) { sx += p.X; sy += p.Y; sxx += p.X * p.X; sxy += p.X * p.Y; }
		double den = n * sxx - sx * sx;
		if (Math.Abs(den) < 1e-12) return res;
		double slope = (n * sxy - sx * sy) / den;
		// Intercept from the means, giving the best-fit line a + b·x.
		double inter = (sy - slope * sx) / n;
		double x0 = pts[0].X, x1 = pts[^1].X;
		res.Add(new Point(x0, inter + slope * x0));
		res.Add(new Point(x1, inter + slope * x1));
		return res;
	}

	/// <summary>
	/// Loads the chart with the three series and their trend lines; the Hz series and its trend use
	/// the secondary axis.
	/// </summary>
	void FillReportSeries(ReportChart ch)
	{
		string trendName = Loc.T("rep.lin");
		ch.Series.Clear();
		// The series reference the live lists directly; Trend results are new lists calculated at
		// this moment.
		ch.Series.Add(new ChartSeries { Key = "wrms", Name = "WRMS", Points = _wf });
		ch.Series.Add(new ChartSeries { Key = "din", Name = "DIN Wtd", Points = _pk });
		ch.Series.Add(new ChartSeries { Key = "hz", Name = "Hz", Points = _hz, Secondary = true });
		ch.Series.Add(new ChartSeries { Key = "t_wrms", Name = trendName + " (WRMS)", Points = Trend(_wf), Trend = true });
		ch.Series.Add(new ChartSeries { Key = "t_din", Name = trendName + " (DIN Wtd)", Points = Trend(_pk), Trend = true });
		ch.Series.Add(new ChartSeries { Key = "t_hz", Name = trendName + " (Hz)", Points = Trend(_hz), Secondary = true, Trend = true });
		ch.FixedAxes = _fixedAxes;
		// Centres the Hz axis on 3000 or 3150, whichever is nearer _refHz.
		ch.CenterHz = Math.Abs(_refHz - 3150) < Math.Abs(_refHz - 3000) ? 3150 : 3000;
		// The x axis spans at least the set duration, longer when the data run past it.
		ch.XMax = Math.Max(_durationMin * 60, _wf.Count > 0 ? _wf[^1].X : 0);
		ch.Caption = DeviceBox.Text + ", " + DateBox.Text;
		ch.LeftTitle = "W&F %";
		ch.RightTitle = "Speed Hz";
		ch.XTitle = $"Time, sec ({_durationMin:0}min)";
	}

	/// <summary>
	/// Two-line summary of average, minimum and maximum; a positive refHz switches the unit to Hz
	/// and adds the deviation of the average, e.g. an average of 3015 against 3000 gives +0.50 %.
	/// </summary>
	static string Stat(IReadOnlyList<Point> pts, string fmt, double refHz = 0)
	{
		if (pts.Count == 0) return "–";
		double min = double.MaxValue, max = double.MinValue, sum = 0;
		foreach (var p in pts) { min = Math.Min(min, p.Y); max = Math.Max(max, p.Y); sum += p.Y; }
		double avg = sum / pts.Count;
		string unit = refHz > 0 ? " Hz" : " %";
		string l1 = Loc.T("rep.avg") + " " + avg.ToString(fmt, CultureInfo.CurrentCulture) + unit;
		if (refHz > 0) l1 += $" ({(avg / refHz - 1) * 100.0:+0.00;-0.00;0.00} %)";
		return l1 + "\n" + Loc.T("rep.min") + " " + min.ToString(fmt, CultureInfo.CurrentCulture)
			   + " · " + Loc.T("rep.max") + " " + max.ToString(fmt, CultureInfo.CurrentCulture) + unit;
	}

	void RefreshReport()
	{
		if (!_ready) return;
		FillReportSeries(RepChart);
		RepChart.Refresh();
		StatSpeed.Text = Stat(_hz, "0.0", _refHz);
		StatWrms.Text = Stat(_wf, "0.000");
		StatPeak.Text = Stat(_pk, "0.000");
	}

	/// <summary>
	/// Accepts a decimal comma or point by converting commas before an invariant parse.
	/// </summary>
	static bool TryNum(string s, out double v) =>
		double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

	/// <summary>Načte protokol ze starší verze: každý řádek je „Hz W&F PEAK“.</summary>
	void BtnImport_Click(object sender, RoutedEventArgs e)
	{
		var dlg = new OpenFileDialog { Filter = "TXT / CSV (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*" };
		if (dlg.ShowDialog() != true) return;
		var rows = new List<(double hz, double wf, double pk)>();
		foreach (var line in File.ReadLines(dlg.FileName))
		{
			// Fields may be separated by spaces, tabs or semicolons; lines with fewer than three
			// numeric fields, such as headers, are skipped.
			var f = line.Split([' ', '\t', ';'], StringSplitOptions.RemoveEmptyEntries);
			// sloupce: frekvence v Hz, W&F v %, PEAK v %
			if (f.Length >= 3 && TryNum(f[0], out double h) && TryNum(f[1], out double wf) && TryNum(f[2], out double pk) && !(h <= 0))
				rows.Add((h, wf, pk));
		}
		// Fewer than two valid rows leave the current data untouched.
		if (rows.Count < 2) return;
		if (_running) Stop();
		_speed.Clear(); _wf.Clear(); _pk.Clear(); _hz.Clear();
		// Spreads the rows evenly over the set duration; e.g. 900 rows over 45 min gives one point
		// every 3 s.
		double dt = _durationMin * 60.0 / rows.Count;   // původní tempo není ve starším protokolu zapsané
		for (int i = 0; i < rows.Count; i++)
		{
			double t = i * dt;
			_hz.Add(new Point(t, rows[i].hz));
			// Speed deviation is rebuilt from the frequency and the current reference, e.g. 3015
			// Hz at a 3000 Hz reference gives +0.5 %.
			_speed.Add(new Point(t, (rows[i].hz / _refHz - 1) * 100.0));
			_wf.Add(new Point(t, rows[i].wf));
			_pk.Add(new Point(t, rows[i].pk));
		}
		_source = Path.GetFileName(dlg.FileName);
		// The report date comes from the file's last write time.
		DateBox.Text = File.GetLastWriteTime(dlg.FileName).ToString("dd.MM.yyyy");
		var first = _source.Split(',')[0].Trim();   // zařízení = část názvu souboru před první čárkou
		if (first.Length > 0) DeviceBox.Text = first;
		ViewReport.IsChecked = true;
		RefreshReport();
		StatusText.Text = _source;
	}

	/// <summary>
	/// Renders the report off-screen at a fixed 1880×1000 pixels; the chart is not in the visual
	/// tree, so Measure, Arrange and UpdateLayout must run before Render or it would draw empty.
	/// </summary>
	void ExportReportPng()
	{
		var ch = new ReportChart
		{
			Print = AppSettings.ReportLight,
			Width = 1880,
			Height = 1000
		};
		FillReportSeries(ch);
		ch.FixedAxes = true;                     // zpráva je ustálená pro porovnání
		ch.Measure(new Size(1880, 1000));
		ch.Arrange(new Rect(0, 0, 1880, 1000));
		ch.UpdateLayout();
		var rt = new RenderTargetBitmap(1880, 1000, 96, 96, PixelFormats.Pbgra32);
		rt.Render(ch);
		var enc = new PngBitmapEncoder();
		enc.Frames.Add(BitmapFrame.Create(rt));
		// název souboru podle zadaného zařízení
		var devTag = string.Concat(DeviceBox.Text.Split(Path.GetInvalidFileNameChars()));
		string path = OutName.Next(OutDir(), devTag.Trim().Length > 0 ? "WFS Report " + devTag.Trim() : "WFS Report", ".png", false);
		using (var fs = File.Create(path)) enc.Save(fs);
		StatusText.Text = Loc.T("wfs.saved") + path;
	}

	static string OutDir() => AppSettings.OutDir();

	// ---- export -----------------------------------------------------------
	void BtnShot_Click(object sender, RoutedEventArgs e)
	{
		if (!License.IsLicensed) { StatusText.Text = Loc.T("lic.limit"); return; }
		if (_showReport) { ExportReportPng(); return; }
		var dpi = VisualTreeHelper.GetDpi(this);
		int w = (int)(ActualWidth * dpi.DpiScaleX), h = (int)(ActualHeight * dpi.DpiScaleY);
		if (w < 10 || h < 10) return;
		// The pixel size is scaled by DPI and the DPI passed in matches, so the image covers the
		// control at its physical resolution.
		var rt = new RenderTargetBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
		// tmavé pozadí pod průhledné části
		var bg = new DrawingVisual();
		using (var ctx = bg.RenderOpen())
		{
			ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(10, 10, 10)), null, new Rect(0, 0, ActualWidth, ActualHeight));
		}
		// The dark background is rendered first and the control over it, so transparent areas are
		// not left empty in the PNG.
		rt.Render(bg);
		rt.Render(this);
		var enc = new PngBitmapEncoder();
		enc.Frames.Add(BitmapFrame.Create(rt));
		string path = OutName.Next(OutDir(), "WFS Screen", ".png", false);
		using (var fs = File.Create(path)) enc.Save(fs);
		StatusText.Text = Loc.T("wfs.saved") + path;
	}

	/// <summary>
	/// Writes the recorded series as semicolon-separated rows with invariant-culture numbers.
	/// </summary>
	void BtnCsv_Click(object sender, RoutedEventArgs e)
	{
		if (!License.IsLicensed) { StatusText.Text = Loc.T("lic.limit"); return; }
		var sb = new StringBuilder("time_s;speed_hz;speed_pct;wrms_pct;peak_pct\n");
		// Uses the shortest series so every row has all five values.
		int n = Math.Min(Math.Min(_speed.Count, _hz.Count), Math.Min(_wf.Count, _pk.Count));
		for (int i = 0; i < n; i++)
			sb.AppendLine(string.Join(';',
				_speed[i].X.ToString("0.000", CultureInfo.InvariantCulture),
				_hz[i].Y.ToString("0.0", CultureInfo.InvariantCulture),
				_speed[i].Y.ToString("0.0000", CultureInfo.InvariantCulture),
				_wf[i].Y.ToString("0.0000", CultureInfo.InvariantCulture),
				_pk[i].Y.ToString("0.0000", CultureInfo.InvariantCulture)));
		string path = OutName.Next(OutDir(), "WFS Screen", ".csv", pair: true);
		File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));  // UTF-8 s BOM
		StatusText.Text = Loc.T("wfs.saved") + path;
	}

	// ---- zpráva pro scénu -------------------------------------------------
	/// <summary>Uloží snímek měření pro srovnávací zprávu.</summary>
	void SaveSnapshot()
	{
		try
		{
			// jen naměřená data; bez naměřených vzorků se nic nepřipravuje.
			if (_wf.Count < 10 || _hz.Count < 10) return;
			var sp = _model ?? _defModel;
			SessionReport.Wf = new WfSnapshot
			{
				Hz = new List<Point>(_hz),
				Wrms = new List<Point>(_wf),
				Peak = new List<Point>(_pk),
				RefHz = _refHz, DurationMin = _durationMin,
				Device = DeviceBox.Text, Date = DateBox.Text,
				Source = _source,
				Mech = _mech.Id == "none" ? "" : _mech.Title,
				Limit = sp != null && sp.Standard.StartsWith("WRMS", StringComparison.OrdinalIgnoreCase)
					? sp.WfMax : double.NaN,
				IsDemo = _source.StartsWith("SIM", StringComparison.OrdinalIgnoreCase)
			};
		}
		catch { }
	}

	public void Dispose()
	{
		// The snapshot is taken first, while the series still hold the last run.
		SaveSnapshot();
		_timer.Stop();
		_asio?.Dispose();
		// Unsubscribing from the static Loc.Changed event removes the reference that would
		// otherwise keep this view alive.
		Loc.Changed -= ApplyLang;
	}
}
