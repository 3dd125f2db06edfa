/*
 * Opens one ASIO driver through NAudio to capture input, optionally with playback at the same
 * time, and passes each driver buffer as interleaved floats either to a WfCore or to a sink
 * supplied by the caller. The three start methods share one pattern. Each stops any running
 * stream, then tries every sample rate from Rates in order, keeping the first one the driver
 * accepts and returning null, or returning the last exception message when every rate fails.
 * Prepare picks the channel offsets and the input count before initialisation, and OnAudio routes
 * each buffer to whichever of _sink or _core the start method set. A static counter tracks open
 * streams across all instances.
 */
namespace TalriNor.Core;

using NAudio.Wave;

public sealed class AsioCapture : IDisposable
{
    public int SampleRate { get; private set; }
    public int InputChannels { get; private set; }
    public string DriverName { get; private set; } = "";

    private AsioOut? _asio;
    private WfCore? _core;
    private Action<float[], int, int>? _sink;   // raw: (buf, frames, ch)
    private int _channel;
    /// <summary>
    /// Static, so it counts streams across every instance. Each successful start increments it,
    /// Stop decrements it only when it actually held a stream, and IsActive reads it.
    /// </summary>
    private static int _open;

    public static string[] Drivers()
    {
        // Any exception from driver enumeration gives an empty array, so callers see no drivers
        // rather than an error.
        try { return AsioOut.GetDriverNames(); } catch { return []; }
    }

    /// <summary>Uporabnikova izbira (AppSettings.AsioDriver), sicer avtomatika.</summary>
    public static string? FindDefault()
    {
        // The saved driver is used only when it still appears in the current list; an empty or
        // stale setting falls through to the automatic choice.
        var names = Drivers();
        if (!string.IsNullOrEmpty(AppSettings.AsioDriver) && names.Contains(AppSettings.AsioDriver))
            return AppSettings.AsioDriver;
        return FindAuto(names);
    }

    /// <summary>Prednost UMC/Behringer driverju, sicer prvi na seznamu.</summary>
    public static string? FindAuto()
    {
        return FindAuto(Drivers());
    }

    private static string? FindAuto(string[] names)
    {
        // Matches either of two substrings, ignoring case. With no match the first listed driver
        // is taken, and an empty list gives null.
        bool isUmc(string n) => n.Contains("UMC", StringComparison.OrdinalIgnoreCase) ||
                                n.Contains("Behringer", StringComparison.OrdinalIgnoreCase);
        return names.FirstOrDefault(isUmc)
            ?? names.FirstOrDefault();
    }

    /// <summary>Ali je trenutno odprt kateri ASIO zajem.</summary>
    public static bool IsActive => _open > 0;

    private static int[] Rates()
    {
        // 0 = auto: najprej višje frekvence vzorčenja, sicer 48 k.
        if (AppSettings.SampleRate <= 0) return [192000, 96000, 48000];
        // A positive configured rate is the only candidate, so if the driver rejects it, the start
        // methods fail with no fallback rate.
        return [AppSettings.SampleRate];
    }

    private static int Prepare(AsioOut asio)
    {
        int driverInputs = asio.DriverInputChannelCount;
        int driverOutputs = asio.DriverOutputChannelCount;
        // Clamps the input count to 1 or 2: a 4-input driver gives 2, a 1-input driver gives 1,
        // and a driver reporting 0 inputs still gets 1.
        int inCount = Math.Max(1, Math.Min(2, driverInputs));
        // začetni kanal iz nastavitev; če ga driver nima, kanal 0
        int inStart = AppSettings.InputStart;
        // The configured start channel is kept only if the whole block fits. For example, with 4
        // inputs, InputStart 3 and inCount 2, 3 + 2 > 4, so it falls back to 0. Outputs are
        // checked the same way for a stereo pair.
        if (inStart < 0 || inStart + inCount > driverInputs)
            inStart = 0;
        int outStart = AppSettings.OutputStart;
        if (outStart < 0 || outStart + 2 > driverOutputs)
            outStart = 0;
        // Offsets are set here because the start methods call InitRecordAndPlayback right after
        // Prepare returns.
        asio.InputChannelOffset = inStart;
        asio.ChannelOffset = outStart;
        return inCount;
    }

    public string? Start(string driver, int channel, double refHz, out WfCore? core)
    {
        core = null;
        Stop();
        string error = "";
        var rates = Rates();
        foreach (int want in rates)
        {
            AsioOut? asio = null;
            try
            {
                asio = new AsioOut(driver);
                int inCount = Prepare(asio);
                asio.InitRecordAndPlayback(null, inCount, want);
                // Maps the requested channel. Any value of 2 or more selects the average of the
                // first two inputs (stored as 2) when two inputs are open, otherwise channel 0.
                // Lower values are clamped to the last open input, so channel 1 with one input
                // becomes 0.
                _channel = channel >= 2 ? (inCount >= 2 ? 2 : 0) : Math.Min(channel, inCount - 1);
                _core = new WfCore(want, refHz);
                asio.AudioAvailable += OnAudio;
                _asio = asio;
                asio.Play();
                DriverName = driver;
                SampleRate = want;
                InputChannels = inCount;
                Interlocked.Increment(ref _open);
                core = _core;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // On failure the partly built driver is disposed and the fields are cleared, so
                // the next rate starts clean; only the last message is returned.
                try { asio?.Dispose(); } catch { }
                _asio = null;
                _core = null;
            }
        }
        return error;
    }

    /// <summary>Dupleks na ENEM driverju: predvajanje (generator) + zajem
    /// skupaj.</summary>
    public string? StartDuplex(string driver,
        Func<int, IWaveProvider> generator,
        Func<int, int, Action<float[], int, int>> sinkFactory)
    {
        Stop();
        string error = "";
        // The whole rate list is tried twice, with a pause before the second pass. The generator
        // is asked for a new provider at every attempted rate, before the driver is opened.
        for (int pass = 0; pass < 2; pass++)
        {
            // drugi poskus po kratkem premoru
            if (pass == 1) Thread.Sleep(600);
            foreach (int want in Rates())
        {
            AsioOut? asio = null;
            try
            {
                var provider = generator(want);
                asio = new AsioOut(driver);
                int inCount = Prepare(asio);
                asio.InitRecordAndPlayback(provider, inCount, want);
                // The sink is built with the rate and input count that the driver actually
                // accepted.
                _sink = sinkFactory(want, inCount);
                asio.AudioAvailable += OnAudio;
                _asio = asio;
                asio.Play();
                DriverName = driver;
                SampleRate = want;
                InputChannels = inCount;
                Interlocked.Increment(ref _open);
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                try { asio?.Dispose(); } catch { }
                _asio = null;
                _sink = null;
            }
        }
        }
        return error;
    }

    /// <summary>
    /// Surov zajem: vsak buffer se preda sink-u (buf, frames, ch).
    /// </summary>
    public string? StartRaw(string driver, Func<int, int, Action<float[], int, int>> factory)
    {
        Stop();
        string error = "";
        foreach (int want in Rates())
        {
            AsioOut? asio = null;
            try
            {
                asio = new AsioOut(driver);
                int inCount = Prepare(asio);
                asio.InitRecordAndPlayback(null, inCount, want);
                _sink = factory(want, inCount);
                asio.AudioAvailable += OnAudio;
                _asio = asio;
                asio.Play();
                DriverName = driver;
                SampleRate = want;
                InputChannels = inCount;
                Interlocked.Increment(ref _open);
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                try { asio?.Dispose(); } catch { }
                _asio = null;
                _sink = null;
            }
        }
        return error;
    }

    private void OnAudio(object? sender, AsioAudioAvailableEventArgs e)
    {
        // Copies the field to a local so the null check and the call use the same value even if
        // Stop clears the field meanwhile.
        var sink = _sink;
        // A sink takes precedence over the core. Each start method calls Stop first and then sets
        // only one of them.
        if (sink != null)
        {
            int chans = e.InputBuffers.Length;
            int frames = e.SamplesPerBuffer;
            // A new array is allocated for every buffer. Samples are frame-major, so channel c of
            // frame i sits at index i * chans + c.
            var iv = new float[frames * chans];
            e.GetAsInterleavedSamples(iv);
            sink(iv, frames, chans);
            return;
        }
        var core = _core;
        if (core == null) return;
        int ch = e.InputBuffers.Length;
        int n = e.SamplesPerBuffer;
        var buf = new float[n * ch];
        e.GetAsInterleavedSamples(buf);   // pretvorba formata driverja v float
        if (_channel == 2 && ch >= 2)
        {
            // povprečje prvih dveh kanalov v mono tok
            var sum = new float[n];
            // With 2 channels, frame i averages buf[2i] and buf[2i+1].
            for (int i = 0; i < n; i++) sum[i] = 0.5f * (buf[i * ch] + buf[i * ch + 1]);
            core.Process(sum, n, 1, 0);
            return;
        }
        // Math.Min keeps the channel index inside the channels actually delivered.
        core.Process(buf, n, ch, Math.Min(_channel, ch - 1));
    }

    public void Stop()
    {
        // The field is cleared first, so a second call finds nothing and does not decrement the
        // counter again.
        var a = _asio;
        _asio = null;
        if (a != null)
        {
            Interlocked.Decrement(ref _open);
            try
            {
                a.AudioAvailable -= OnAudio;
                a.Stop();
            }
            catch { }
            try { a.Dispose(); } catch { }
            // prisili sprostitev driverja in mu daj kratek premor, preden ga
            // spet odpremo
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Thread.Sleep(250);
        }
        // Cleared even when no stream was open, so every start begins with no leftover target.
        _core = null;
        _sink = null;
    }

    public void Dispose() => Stop();
}
