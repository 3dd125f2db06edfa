/*
 * Looks up user-interface text by key and returns it in the current language, which is shared
 * static state for the whole program. Set changes the language and then raises Changed so that
 * subscribed views can read their text again through T. T reads one fixed table in which each key
 * maps to a Slovenian and an English string. Only the value "sl" selects Slovenian; every other
 * language value gives the English string. An unknown key is returned unchanged, so a missing
 * entry shows up as its raw key instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TalriNor
{
    /// <summary>
    /// Enostavna dvojezičnost programa (slovensko / angleško).
    /// Vsak ključ ima par besedil (slovensko, angleško); neznan ključ se vrne nespremenjen.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Holds the current language code, which starts as "en" and can be changed only through
        /// Set. T compares it against "sl" and nothing else, so any other value, such as "en", "de"
        /// or "SL", yields the English column. The comparison uses ordinal, case-sensitive string
        /// equality.
        /// </summary>
        public static string Lang { get; private set; } = "en";
        /// <summary>
        /// Raised by Set after Lang has already changed, so a handler that calls T gets text in the
        /// new language. It is not raised for the first language value, or when Set receives the
        /// value already in force. Handlers are added with += and stay registered on this static
        /// event until they are removed with -=.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// Switches the program language and notifies subscribers. The value is stored as given,
        /// with no check against a list of known codes. Set("sl") gives Slovenian. Set("en"), or
        /// any other string, gives English through T. An unrecognised code still counts as a
        /// change, so it raises Changed.
        /// </summary>
        public static void Set(string lang)
        {
            // Skips both the assignment and the notification when the language is unchanged. For
            // example, calling Set("en") at start-up leaves Lang as "en" and fires no event, so
            // views are not refreshed for nothing. The check uses exact, case-sensitive matching,
            // so Set("SL") counts as a change from "sl".
            if (lang == Lang) return;
            // The new value is stored before the event is raised. Handlers that rebuild their
            // labels through T therefore read the new language. If the order were reversed, they
            // would show the old text.
            Lang = lang;
            // The null-conditional call makes Set work when no handler is attached. Handlers run
            // synchronously on the calling thread, one after another, before Set returns. An
            // exception thrown by a handler propagates out of Set, but Lang has already been
            // updated by then.
            Changed?.Invoke();
        }

        /// <summary>
        /// Translates one key. It looks the key up in the table and picks the Slovenian or English
        /// element of its pair according to Lang. Examples: with Lang "sl", T("back") returns "←
        /// Nazaj". With Lang "en", it returns "← Back". T("no.such.key") returns "no.such.key" in
        /// either language. Some entries are format templates, such as "sr.az.zone" with a {0}
        /// placeholder. T returns the template as it is, so the caller must fill it with
        /// string.Format.
        /// </summary>
        public static string T(string key)
        {
            // A missing key returns the key itself, so an untranslated label appears as its key
            // text on screen instead of throwing. The lookup uses the dictionary's default
            // comparer, so it is ordinal and case-sensitive: "Back" does not find "back". A null
            // key makes the dictionary throw ArgumentNullException. The table is a static field
            // declared below this method. Its initialiser runs as part of type initialisation,
            // before T can read it, so its position in the class does not matter.
            if (!D.TryGetValue(key, out var t)) return key;
            // Only the exact string "sl" selects the Slovenian text. The English element is the
            // fallback for every other value of Lang. Several entries are identical in both
            // languages, for example "wfs.start", "card.v" and "lic.v", so for those keys
            // switching the language does not change what is shown.
            return Lang == "sl" ? t.sl : t.en;
        }

        // (slovensko, angleško)
        private static readonly Dictionary<string, (string sl, string en)> D = new()
        {
            ["app.sub"]            = ("Cassette Deck Service", "Cassette Deck Service"),
            ["start.title"]        = ("Izberi meritev", "Choose a measurement"),
            ["back"]               = ("← Nazaj", "← Back"),
            ["lic.btn"]            = ("Licenca", "Licence"),
            ["lic.title"]          = ("Licenca – FENVAVEL TapeLab", "Licence – FENVAVEL TapeLab"),
            ["lic.mid"]            = ("ID računalnika (pošlji ga avtorju):", "Computer ID (send it to the author):"),
            ["lic.key"]            = ("Kupovalna koda ali licenčni ključ:", "Purchase code or licence key:"),
            ["lic.activate"]       = ("Aktiviraj", "Activate"),
            ["lic.ok"]             = ("Licenca veljavna", "Licensed to"),
            ["lic.demo"]           = ("Demo način: vse deluje, izvoz (slika, CSV, poročilo) pa je onemogočen.", "Demo mode: everything works, but export (image, CSV, report) is disabled."),
            ["lic.used"]           = ("Ta koda je že aktivirana na drugem računalniku.", "This code is already activated on another computer."),
            ["lic.invalid"]        = ("Neveljavna koda ali ključ.", "Invalid code or key."),
            ["lic.net"]            = ("Povezava s strežnikom ni uspela. Preveri internet in poskusi znova.", "Could not reach the server. Check your internet and try again."),
            ["lic.bad"]            = ("Neveljaven licenčni ključ.", "Invalid licence key."),
            ["lic.machine"]        = ("Ključ ni izdan za to računalnik.", "This key was not issued for this computer."),
            ["lic.activated"]      = ("Licenca aktivirana. Hvala!", "Licence activated. Thank you!"),
            ["lic.limit"]          = ("Demo: izvoz ni mogoč. Za izvoz vnesi licenco (gumb Licenca).", "Demo: export is disabled. Enter a licence (Licence button) to export."),
            ["soon"]               = ("Ta meritev je v pripravi.", "This measurement is coming soon."),

            // domača stran – ploščice meritev
            ["tile.wfs.t"]         = ("W&F in hitrost", "Wow & Flutter"),
            ["tile.wfs.d"]         = ("Odstopanje hitrosti in wow & flutter (JIS / DIN). 45-minutni test z grafom.", "Speed deviation and wow & flutter (JIS / DIN). 45-minute test with chart."),
            ["tile.az.t"]          = ("Azimut glave", "Head Azimuth"),
            ["tile.az.d"]          = ("Fazna razlika L/D testnega tona 10 / 12,5 / 15 kHz. Nastavljanje azimuta predvajanja v živo.", "L/R phase difference of a 10 / 12.5 / 15 kHz test tone. Live playback azimuth adjustment."),
            ["az.rec"]             = ("●  30 s GIF", "●  30 s GIF"),
            ["az.recmp4"]          = ("●  30 s MP4", "●  30 s MP4"),
            ["az.recstop"]         = ("■  Ustavi snemanje", "■  Stop recording"),
            ["az.recenc"]          = ("Shranjujem posnetek ...", "Saving recording ..."),
            ["sr.az.phase"]        = ("Fazna razlika L − D", "L − R phase difference"),
            ["sr.az.delay"]        = ("Časovni zamik", "Time delay"),
            ["sr.az.tone"]         = ("Testni ton", "Test tone"),
            ["sr.az.levels"]       = ("Nivoji (dBFS)", "Levels (dBFS)"),
            ["sr.az.zone"]         = ("Zeleno območje ±{0} µs", "Green zone ±{0} µs"),
            ["az.freq"]            = ("Ton", "Tone"),
            ["az.auto"]            = ("Samodejno", "Auto"),
            ["az.range"]           = ("Obseg", "Range"),
            ["az.view"]            = ("Prikaz", "View"),
            ["az.v.trace"]         = ("Faza", "Phase"),
            ["az.v.liss"]          = ("Faza + Lissajous", "Phase + Lissajous"),
            ["az.resetmax"]        = ("Ponastavi max", "Reset max"),
            ["az.idle"]            = ("Predvajaj testno kaseto z azimut tonom in pritisni Start.", "Play a test cassette with an azimuth tone and press Start."),
            ["az.waiting"]         = ("Čakam na ton ...", "Waiting for tone ..."),
            ["az.measuring"]       = ("Merim", "Measuring"),
            ["az.nostereo"]        = ("Vhod mora imeti vsaj dva kanala (L in D).", "The input needs at least two channels (L and R)."),
            ["az.zone"]            = ("Zeleno območje", "Green zone"),
            ["az.hint"]            = ("Počasi vrtaj vijak azimuta, dokler kazalec ne pride na 0 ° in je L+R največji. Pri 0 ° sta kanala v fazi.", "Slowly turn the azimuth screw until the needle reaches 0 ° and L+R is at its maximum. At 0 ° both channels are in phase."),
            ["az.clip"]            = ("Vhod je prekrmiljen, zmanjšaj nivo.", "Input is clipping, reduce the level."),
            ["az.imbalance"]       = ("Kanala se razlikujeta za več kot 3 dB.", "Channels differ by more than 3 dB."),

            // playback frekvenčni odziv
            ["tile.pb.t"]          = ("Playback frekvenčni odziv", "Playback Frequency Response"),
            ["tile.pb.d"]          = ("Iz testne kasete. Sweep 16 Hz – 25 kHz, 1/3 oktave.", "From a test cassette. Sweep 16 Hz – 25 kHz, 1/3 octave."),
            ["pb.savewav"]         = ("Shrani WAV", "Save WAV"),
            ["rec.lvl"]            = ("Nivo sweepa", "Sweep level"),
            ["rec.dur"]            = ("Trajanje", "Duration"),
            ["rec.clear"]          = ("Počisti meritve", "Clear measurements"),
            ["rec.run"]            = ("Sweep poteka… vklopi snemanje na kasetofonu in monitor.", "Sweep running… start recording on the deck and monitor."),
            ["rec.range"]          = ("Skala", "Scale"),
            ["rec.all"]            = ("Vse 4 meritve", "All 4 measurements"),
            ["rec.next"]           = ("Takoj: ", "Now: "),
            ["rec.seqwait"]        = ("Naslednja meritev čez kratek premor: ", "Next measurement after a short pause: "),
            ["rec.colors"]         = ("Barve krivulj", "Curve colours"),
            ["rec.colors.hint"]    = ("Klikni krivuljo (L ali R), nato barvo v paleti.", "Click a curve (L or R), then a colour in the palette."),
            ["rec.analysing"]      = ("Analiziram meritev…", "Analysing measurement…"),
            ["rec.done"]           = ("Meritev končana", "Measurement finished"),
            ["rec.stopped"]        = ("Meritev prekinjena.", "Measurement stopped."),
            ["rec.delay"]          = ("zakasnitev", "delay"),
            ["pb.calc"]            = ("Izračun", "Method"),
            ["pb.peak"]            = ("Peak Hold", "Peak Hold"),
            ["pb.mean"]            = ("Povprečje", "Average"),
            ["pb.mode"]            = ("Način", "Mode"),
            ["pb.sweep"]           = ("Sweep", "Sweep"),
            ["pb.steps"]           = ("Stopnice", "Steps"),
            ["pb.ref"]             = ("Nivo", "Level"),
            ["pb.norm"]            = ("0 dB = 1 kHz", "0 dB = 1 kHz"),
            ["pb.abs"]             = ("Absolutno", "Absolute"),
            ["pb.range"]           = ("Razpon", "Range"),
            ["pb.import"]          = ("Odpri WAV…", "Open WAV…"),
            ["pb.waiting"]         = ("Čakam na signal… zaženi sweep s kasete.", "Waiting for signal… start the sweep on the cassette."),
            ["pb.measuring"]       = ("Merim…", "Measuring…"),
            ["pb.done"]            = ("Meritev končana.", "Measurement finished."),
            ["pb.noresp"]          = ("Ni dovolj veljavnih točk. Preveri nivo signala in vrsto sweepa.", "Not enough valid points. Check the signal level and sweep type."),
            ["pb.analysing"]       = ("Analiziram datoteko…", "Analysing file…"),
            ["pb.err"]             = ("Napaka: ", "Error: "),

            // recording frekvenčni odziv
            ["tile.rec.t"]         = ("Recording frekvenčni odziv", "Recording Frequency Response"),
            ["tile.rec.d"]         = ("Lasten generator 10 Hz – 30 kHz. Snemanje in predvajanje.", "Built-in generator 10 Hz – 30 kHz. Record and play back."),

            // voltmeter True RMS
            ["tile.volt.t"]        = ("Voltmeter True RMS (mV)", "True RMS Voltmeter (mV)"),
            ["tile.volt.d"]        = ("AC True RMS napetost levega in desnega kanala. Skale 9, 90, 200, 500 mV in 1 mV … 10 V.", "AC True RMS voltage of the left and right channel. Scales 9, 90, 200, 500 mV and 1 mV … 10 V."),
            ["volt.left"]          = ("Levi kanal", "Left Channel"),
            ["volt.right"]         = ("Desni kanal", "Right Channel"),
            ["volt.channel"]       = ("Kanal", "Channel"),
            ["volt.range"]         = ("Območje", "Range"),
            ["volt.lockon"]        = ("🔒 Lock: L + D", "🔒 Lock: L + R"),
            ["volt.lockoff"]       = ("🔓 Lock: izklopljen", "🔓 Lock: off"),
            ["volt.ref"]           = ("Referenca (mV)", "Reference (mV)"),
            ["volt.calL"]          = ("Umeri L", "Calibrate L"),
            ["volt.calR"]          = ("Umeri D", "Calibrate R"),
            ["volt.calres"]        = ("Ponastavi umeritev", "Reset calibration"),
            ["volt.idle"]          = ("Priključi signal in pritisni Start.", "Connect a signal and press Start."),
            ["volt.measuring"]     = ("Merim", "Measuring"),
            ["volt.uncal"]         = ("NEUMERJENO: vpiši napetost z referenčnega instrumenta, pošlji ton in pritisni Umeri.", "NOT CALIBRATED: enter the voltage of the reference instrument, feed the tone and press Calibrate."),
            ["volt.mono"]          = ("Vhod ima samo en kanal.", "The input has only one channel."),
            ["volt.calneed"]       = ("Najprej zaženi meritev s signalom.", "Start the measurement with a signal first."),
            ["volt.calbad"]        = ("Referenca mora biti pozitivno število (mV).", "The reference must be a positive number (mV)."),
            ["volt.calnosig"]      = ("Signal je prešibak za umeritev.", "The signal is too weak to calibrate."),
            ["volt.caldone"]       = ("Umerjeno: ", "Calibrated: "),
            ["volt.calreset"]      = ("Umeritev ponastavljena.", "Calibration reset."),
            ["volt.hint"]          = ("Klikni trak ali L/D za izbiro kanala, nato območje. Z Lock se območje spremeni na obeh kanalih. Umeritev velja samo za nastavljen gain na kartici.", "Click a strip or L/R to choose the channel, then the range. With Lock on, the range changes on both channels. Calibration is only valid for the gain set on the card."),

            // test vhoda
            ["set.test"]           = ("Test vhoda", "Input test"),
            ["it.title"]           = ("Test vhoda – raven po kanalih", "Input test – level per channel"),
            ["it.channels"]        = ("vhodnih kanalov", "input channels"),
            ["it.in"]              = ("Vhod", "Input"),
            ["it.hint"]            = ("Predvajaj signal na vhod kartice. Par z največjo ravnjo izberi v Nastavitvah pod Vhodni kanali.", "Feed a signal to the card input. Select the pair with the highest level in Settings under Input channels."),
            ["it.strong"]          = ("Najmočnejši signal na kanalih", "Strongest signal on channels"),
            ["it.strong1"]         = ("Signal je zaznan na vhodu 1.", "Signal detected on input 1."),
            ["it.none"]            = ("Ni signala na nobenem vhodu (preveri napeljavo v mešalniku kartice).", "No signal on any input (check the routing in the card's mixer)."),
            ["card"]               = ("Zvočna kartica", "Sound card"),
            ["card.v"]             = ("Behringer UMC202HD 192k · ASIO · 192 kHz", "Behringer UMC202HD 192k · ASIO · 192 kHz"),
            ["lic"]                = ("Licenca", "License"),
            ["lic.v"]              = ("DEMO", "DEMO"),
            ["wfs.start"]          = ("▶  Start", "▶  Start"),
            ["wfs.stop"]           = ("■  Stop", "■  Stop"),
            ["wfs.duration"]       = ("Trajanje", "Duration"),
            ["wfs.shot"]           = ("Posnetek zaslona", "Screenshot"),
            ["wfs.csv"]            = ("Izvoz CSV", "Export CSV"),
            ["wfs.speed"]          = ("ODSTOPANJE HITROSTI (%)", "SPEED DEVIATION (%)"),
            ["wfs.ref"]            = ("Referenca", "Reference"),
            ["wfs.time"]           = ("Odstopanje hitrosti v časovni domeni", "Speed deviation in time domain"),
            ["wfs.window"]         = ("Okno", "Window"),
            ["wfs.all"]            = ("Vse", "All"),
            ["wfs.wf"]             = ("WOW & FLUTTER (%)", "WOW & FLUTTER (%)"),
            ["wfs.mode"]           = ("Način", "Mode"),
            ["wfs.wrms"]           = ("Utežen RMS (JIS)", "Weighted RMS (JIS)"),
            ["wfs.wpk"]            = ("Utežen vrh (DIN)", "Weighted peak (DIN)"),
            ["wfs.unw"]            = ("Neutežen", "Unweighted"),
            ["wfs.range"]          = ("Območje", "Range"),
            ["wfs.mech"]           = ("Izberi mehanizem/model", "Select mechanism/model"),
            ["wfs.mech.none"]      = ("Brez profila", "No profile"),
            ["wfs.specwin"]        = ("Okno (ločljivost)", "Window (resolution)"),
            ["wfs.per"]            = ("Periodičnost", "Periodicity"),
            ["wfs.per.none"]       = ("Periodičnost: ni pomembna", "Periodicity: insignificant"),
            ["wfs.per.cause"]      = ("možen vzrok", "possible cause"),
            ["wfs.model"]          = ("Model", "Model"),
            ["wfs.limit"]          = ("MAX", "MAX"),
            ["wfs.src"]            = ("Vhod", "Input"),
            ["wfs.src.live"]       = ("Živo (ASIO)", "Live (ASIO)"),
            ["wfs.src.demo"]       = ("Demo", "Demo"),
            ["wfs.chan"]           = ("Kanal", "Channel"),
            ["wfs.noasio"]         = ("ASIO gonilnik ni najden.", "No ASIO driver found."),
            ["wfs.asioerr"]        = ("ASIO napaka: ", "ASIO error: "),
            ["wfs.nosig"]          = ("Ni signala (testni ton ni zaznan)", "No signal (test tone not detected)"),
            ["wfs.settling"]       = ("Ustaljevanje …", "Settling …"),
            ["wfs.spec"]           = ("Wow & flutter v frekvenčni domeni", "Wow & flutter in frequency domain"),
            ["wfs.endtape"]        = ("Konec kasete – meritev končana", "End of tape – measurement finished"),
            ["wfs.sim"]            = ("SIMULACIJA", "SIMULATION"),
            ["wfs.demo"]           = ("DEMO podatki – merilni vhod še ni priključen.", "DEMO data – measurement input not connected yet."),
            ["wfs.saved"]          = ("Shranjeno: ", "Saved: "),
            ["view.live"]          = ("Meritev", "Live"),
            ["view.report"]        = ("Poročilo", "Report"),
            ["wfs.import"]         = ("Import txt/csv file", "Import txt/csv file"),
            ["rep.title"]          = ("Poročilo W&F&S", "W&F&S report"),
            ["rep.speed"]          = ("Hitrost", "Speed"),
            ["rep.wrms"]           = ("W&F utežen RMS", "W&F weighted RMS"),
            ["rep.peak"]           = ("W&F utežen vrh", "W&F weighted peak"),
            ["rep.axL"]            = ("W&F [%]", "W&F [%]"),
            ["rep.axR"]            = ("odstopanje hitrosti [%]", "speed deviation [%]"),
            ["rep.min"]            = ("min", "min"),
            ["rep.max"]            = ("maks.", "max"),
            ["rep.avg"]            = ("povpr.", "avg"),
            ["rep.dur"]            = ("trajanje", "duration"),
            ["rep.demo"]           = ("DEMO", "DEMO"),
            ["rep.axes"]           = ("Osi", "Axes"),
            ["rep.fixed"]          = ("Fiksne 0–0,20 % · 2950–3050 Hz", "Fixed 0–0.20 % · 2950–3050 Hz"),
            ["rep.auto"]           = ("Samodejne", "Auto"),
            ["rep.device"]         = ("Naprava", "Device"),
            ["rep.date"]           = ("Datum", "Date"),
            ["rep.lin"]            = ("Linear", "Linear"),
            ["rep.xt"]             = ("Čas [min]", "Time [min]"),
            ["sr.btn"]             = ("Skupno poročilo", "Combined report"),
            ["sr.title"]           = ("Skupno poročilo meritev", "Combined measurement report"),
            ["sr.pdf.title"]       = ("Poročilo meritev", "Measurement report"),
            ["sr.hint"]            = ("Meritve, opravljene v tej seji:", "Measurements done in this session:"),
            ["sr.none"]            = ("Še ni opravljene meritve. Najprej izmeri vsaj eno meritev.", "No measurement yet. Do at least one measurement first."),
            ["sr.cust"]            = ("Stranka", "Customer"),
            ["sr.deck"]            = ("Kasetofon (model)", "Cassette deck (model)"),
            ["sr.serial"]          = ("Serijska št.", "Serial no."),
            ["sr.date"]            = ("Datum", "Date"),
            ["sr.notes"]           = ("Opombe", "Notes"),
            ["sr.mech"]            = ("Mehanizem", "Mechanism"),
            ["sr.src"]             = ("Vir signala", "Signal source"),
            ["sr.make"]            = ("Ustvari PDF", "Create PDF"),
            ["sr.close"]           = ("Zapri", "Close"),
            ["sr.notdone"]         = ("Ta meritev v tej seji ni bila opravljena.", "This measurement was not done in this session."),
            ["sr.demo"]            = ("DEMO podatki – to ni prava meritev", "DEMO data – this is not a real measurement"),
            ["sr.limit"]           = ("Tovarniški maks. (WRMS)", "Factory max (WRMS)"),
            ["sr.measmax"]         = ("izmerjeni maks.", "measured max"),
            ["sr.page"]            = ("Stran", "Page"),

            // navodila
            ["help.btn"]           = ("Navodila", "Manual"),
            ["help.missing"]       = ("Datoteke z navodili ni bilo mogoče najti. Odprem spletno stran programa?", "The manual file could not be found. Open the program website instead?"),
            ["about.manual"]       = ("Navodila (PDF, angleško)", "Manual (PDF, English)"),

            // nastavitve
            ["set.btn"]            = ("Nastavitve", "Settings"),
            ["about.btn"]          = ("O programu", "About"),
            ["set.title"]          = ("Nastavitve – FENVAVEL TapeLab", "Settings – FENVAVEL TapeLab"),
            ["set.audio"]          = ("Zvočna kartica", "Sound card"),
            ["set.driver"]         = ("ASIO gonilnik", "ASIO driver"),
            ["set.auto"]           = ("Samodejno (Behringer / UMC)", "Automatic (Behringer / UMC)"),
            ["set.rate"]           = ("Vzorčenje", "Sample rate"),
            ["set.rate.auto"]      = ("Samodejno (192 → 96 → 48 kHz)", "Automatic (192 → 96 → 48 kHz)"),
            ["set.in"]             = ("Vhodni kanali (L + D)", "Input channels (L + R)"),
            ["set.out"]            = ("Izhodni kanali (L + D)", "Output channels (L + R)"),
            ["set.signal"]         = ("Signal", "Signal"),
            ["set.level"]          = ("Izhodni nivo sweepa (0 dB = … dBFS)", "Sweep output level (0 dB = … dBFS)"),
            ["set.level.hint"]     = ("Recording: nivo, ki ga kartica odda pri izbrani vrednosti 0 dB. Privzeto −6 dBFS (+6 dB je potem polna skala). Dovoljeno od −24 do −6 dBFS.", "Recording: level sent by the card at the 0 dB setting. Default −6 dBFS (+6 dB is then full scale). Allowed range −24 to −6 dBFS."),
            ["set.files"]          = ("Shranjevanje", "Saving"),
            ["set.folder"]         = ("Mapa za slike, CSV in WAV", "Folder for images, CSV and WAV"),
            ["set.report"]         = ("Podlaga slike poročila (W&F)", "Report image background (W&F)"),
            ["set.rep.dark"]       = ("Temna", "Dark"),
            ["set.rep.light"]      = ("Bela (za tisk)", "White (for printing)"),
            ["set.browse"]         = ("Izberi …", "Browse …"),
            ["set.open"]           = ("Odpri", "Open"),
            ["set.default"]        = ("Privzeto", "Default"),
            ["set.save"]           = ("Shrani", "Save"),
            ["set.cancel"]         = ("Prekliči", "Cancel"),
            ["set.note"]           = ("Spremembe veljajo od naslednje meritve.", "Changes apply from the next measurement."),
            ["set.busy"]           = ("Med meritvijo števila kanalov ni mogoče prebrati; prikazani so pari 1–8.", "The channel count cannot be read during a measurement; channels 1–8 are shown."),
            ["set.noprobe"]        = ("Števila kanalov gonilnika ni bilo mogoče prebrati; prikazani so pari 1–8.", "Could not read the channel count of the driver; channels 1–8 are shown."),
            ["set.invalid"]        = ("Nivo mora biti med −24 in −6 dBFS.", "The level must be between −24 and −6 dBFS."),
            ["set.badfolder"]      = ("Mape ni mogoče ustvariti ali ni dosegljiva.", "The folder cannot be created or is not accessible."),

            // O programu
            ["about.version"]      = ("Različica", "Version"),
            ["about.lic"]          = ("Licenca", "Licence"),
            ["about.web"]          = ("Spletna stran", "Website"),
            ["about.settings"]     = ("Datoteka z nastavitvami", "Settings file"),
            ["about.update"]       = ("Preveri posodobitve", "Check for updates"),
            ["about.update.hint"]  = ("Odpre spletno stran, kjer je zadnja različica programa.", "Opens the website with the latest version of the program."),
            ["about.close"]        = ("Zapri", "Close"),
        };
    }
}
