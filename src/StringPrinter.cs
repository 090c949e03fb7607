/*
 * Reveals text on a UI Toolkit Label over time, in one of four modes: all at once, line by line,
 * character by character, or character by character with a longer pause after each line. Print is
 * the entry point and takes a PrintConfig. It first waits a random pre-delay, which can show dots
 * or a percent readout on the label. It then dispatches on mode and on whether to clear the label
 * or append to it. Every stage polls the optional cancelCheck and stops at once, leaving the
 * partial text. ApplyGlitch is separate: it returns a copy of a string with random marks added
 * after some characters.
 */
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Options for Print. With new PrintConfig() all fields are zeroed: every delay is 0, dotsCount is
/// 0 and the bar char is '\0'. RunPreDelay and BuildPercentLine replace those last two with 3 and
/// '|'.
/// </summary>
public struct PrintConfig
{
    public StringPrintMode mode;
    public int delayPerCharMs;
    public int delayPerLineMs;
    /// <summary>
    /// Inclusive bounds, in ms, for the random wait before printing. If both are at or below 0
    /// there is no wait.
    /// </summary>
    public int preDelayMinMs;
    public int preDelayMaxMs;
    public PreDelayProgressMode preDelayMode;
    /// <summary>
    /// Inclusive bounds for each progress tick. A result at or below 0 becomes 80 ms.
    /// </summary>
    public int preDelayTickMinMs;
    public int preDelayTickMaxMs;
    /// <summary>
    /// Adds a newline after a Dots or Percent pre-delay. None mode returns before this is applied.
    /// </summary>
    public bool preDelayNewline;
    public int dotsCount;
    public PercentStyle percentStyle;
    public char percentBarChar;
    /// <summary>
    /// Polled before each line or character and during the pre-delay. Returning true stops printing
    /// and leaves the text as it is.
    /// </summary>
    public System.Func<bool> cancelCheck;
    /// <summary>
    /// False clears or replaces the label's text. True keeps the existing text, pre-delay progress
    /// included, and adds to it.
    /// </summary>
    public bool append;

    public static PrintConfig Default => new PrintConfig
    {
        mode = StringPrintMode.ByChar,
        delayPerCharMs = 10,
        delayPerLineMs = 300,
        preDelayMinMs = 0,
        preDelayMaxMs = 0,
        preDelayMode = PreDelayProgressMode.None,
        preDelayTickMinMs = 80,
        preDelayTickMaxMs = 120,
        preDelayNewline = true,
        dotsCount = 3,
        percentStyle = PercentStyle.NumberOnly,
        percentBarChar = '|',
        cancelCheck = null,
        append = false
    };
}

public static class StringPrinter
{
    // ---- Basics ---------------------------------------------------------
    public static async Task PrintByLine(Label target, string text, int delayPerLineMs = 50, System.Func<bool> cancelCheck = null)
    {
        // A null target or empty text does nothing, and the label is not cleared.
        if (target == null || string.IsNullOrEmpty(text)) return;
        target.text = "";
        // Every line gets a trailing newline, the last one too: "a\nb" prints as "a\nb\n", and
        // "a\n" splits into "a" and "" and ends as "a\n\n".
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            if (cancelCheck?.Invoke() == true) return;
            target.text += line + "\n";
            await Task.Delay(delayPerLineMs);
        }
    }

    public static async Task PrintByChar(Label target, string text, int delayPerCharMs = 10, System.Func<bool> cancelCheck = null)
    {
        if (target == null || string.IsNullOrEmpty(text)) return;
        target.text = "";
        foreach (char c in text)
        {
            if (cancelCheck?.Invoke() == true) return;
            target.text += c;
            await Task.Delay(delayPerCharMs);
        }
    }

    public static void PrintInstant(Label target, string text)
    {
        if (target != null)
            target.text = text;
    }

    public static async Task PrintSmart(Label target, string text, int delayPerCharMs = 10, int delayPerLineMs = 300, System.Func<bool> cancelCheck = null)
    {
        if (target == null || string.IsNullOrEmpty(text)) return;
        target.text = "";
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            // A line's characters appear at delayPerCharMs each, then its newline is added and a
            // delayPerLineMs pause follows. cancelCheck is also tested after the newline.
            foreach (char c in line)
            {
                if (cancelCheck?.Invoke() == true) return;
                target.text += c;
                await Task.Delay(delayPerCharMs);
            }
            target.text += "\n";
            if (cancelCheck?.Invoke() == true) return;
            await Task.Delay(delayPerLineMs);
        }
    }

    // ---- Append Variants ------------------------------------------------
    private static async Task PrintByLineAppend(Label target, string text, int delayPerLineMs, System.Func<bool> cancelCheck)
    {
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            if (cancelCheck?.Invoke() == true) return;
            target.text += line + "\n";
            await Task.Delay(delayPerLineMs);
        }
    }

    private static async Task PrintByCharAppend(Label target, string text, int delayPerCharMs, System.Func<bool> cancelCheck)
    {
        foreach (char c in text)
        {
            if (cancelCheck?.Invoke() == true) return;
            target.text += c;
            await Task.Delay(delayPerCharMs);
        }
    }

    private static async Task PrintSmartAppend(Label target, string text, int delayPerCharMs, int delayPerLineMs, System.Func<bool> cancelCheck)
    {
        // Jede Zeile einzeln anhängen
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            foreach (char c in line)
            {
                if (cancelCheck?.Invoke() == true) return;
                target.text += c;
                await Task.Delay(delayPerCharMs);
            }
            target.text += "\n";
            if (cancelCheck?.Invoke() == true) return;
            await Task.Delay(delayPerLineMs);
        }
    }

    private static void PrintInstantAppend(Label target, string text)
    {
        target.text += text;
    }

    // ---- Gesamt-API -----------------------------------------------------
    public static async Task Print(Label target, string text, PrintConfig config)
    {
        if (target == null || string.IsNullOrEmpty(text)) return;

        // PreDelay
        int preDelay = RandomBetween(config.preDelayMinMs, config.preDelayMaxMs);
        if (preDelay > 0)
        {
            // RunPreDelay reports whether cancelCheck fired. If it did, nothing is printed.
            var canceled = await RunPreDelay(target, preDelay, config, config.append);
            if (canceled) return;
        }

        if (config.cancelCheck?.Invoke() == true) return;

        // Cleared = (vorher unser) Text. Append = vorhandenen Inhalt behalten.
        switch (config.mode)
        {
            // Non-append modes clear or overwrite the label first, which removes any pre-delay
            // dots or percent line.
            case StringPrintMode.Instant:
                if (config.append) PrintInstantAppend(target, text);
                else PrintInstant(target, text);
                break;

            case StringPrintMode.ByLine:
                if (config.append)
                    await PrintByLineAppend(target, text, config.delayPerLineMs, config.cancelCheck);
                else
                    await PrintByLine(target, text, config.delayPerLineMs, config.cancelCheck);
                break;

            case StringPrintMode.Smart:
                if (config.append)
                    await PrintSmartAppend(target, text, config.delayPerCharMs, config.delayPerLineMs, config.cancelCheck);
                else
                    await PrintSmart(target, text, config.delayPerCharMs, config.delayPerLineMs, config.cancelCheck);
                break;

            case StringPrintMode.ByChar:
            // Any other mode value is printed character by character.
            default:
                if (config.append)
                    await PrintByCharAppend(target, text, config.delayPerCharMs, config.cancelCheck);
                else
                    await PrintByChar(target, text, config.delayPerCharMs, config.cancelCheck);
                break;
        }
    }

    // ---- Predelay Helfer ------------------------------------------------
    private static async Task<bool> RunPreDelay(Label target, int durationMs, PrintConfig cfg, bool append)
    {
        // With no progress display, the wait is a single delay of durationMs, and cancellation is
        // checked only when it ends.
        if (cfg.preDelayMode == PreDelayProgressMode.None)
        {
            await Task.Delay(durationMs);
            return cfg.cancelCheck?.Invoke() == true;
        }

        int elapsed = 0;
        int dots = 0;
        int lastPercent = -1;

        while (elapsed < durationMs)
        {
            if (cfg.cancelCheck?.Invoke() == true) return true;

            int step = RandomBetween(cfg.preDelayTickMinMs, cfg.preDelayTickMaxMs);
            // A tick of zero or less would never advance elapsed, and the loop would never end.
            if (step <= 0) step = 80;

            // Percent reflects time elapsed before this tick's delay, so the first tick shows 0%
            // and the final 100% comes from the write after the loop. With 1000 ms and ticks of
            // exactly 100 ms, the readout steps 0, 10, ..., 90, then 100.
            float t = Mathf.Clamp01((float)elapsed / durationMs);
            int percent = Mathf.Clamp(Mathf.RoundToInt(t * 100f), 0, 100);

            switch (cfg.preDelayMode)
            {
                case PreDelayProgressMode.Dots:
                    dots++;
                    // Replace mode cycles from 1 dot up to dotsCount, then back to 1. A dotsCount
                    // of 0 or less counts as 3. Append mode adds one dot per tick with no limit.
                    if (dots > (cfg.dotsCount > 0 ? cfg.dotsCount : 3))
                        dots = 1;
                    if (append)
                    {
                        target.text += ".";
                    }
                    else
                    {
                        target.text = new string('.', dots);
                    }
                    break;

                case PreDelayProgressMode.Percent:
                    // Writes only when the rounded value changes, so in append mode each new
                    // percent adds one line.
                    if (percent != lastPercent)
                    {
                        string line = BuildPercentLine(percent, cfg);
                        if (append)
                        {
                            // vorher newline sicherstellen
                            target.text += (target.text.EndsWith("\n") || target.text.Length == 0 ? "" : "\n") + line;
                        }
                        else
                        {
                            target.text = line;
                        }
                        lastPercent = percent;
                    }
                    break;
            }

            await Task.Delay(step);
            elapsed += step;
        }

        if (cfg.preDelayMode == PreDelayProgressMode.Percent)
        {
            string finalLine = BuildPercentLine(100, cfg);
            if (append)
                target.text += (target.text.EndsWith("\n") || target.text.Length == 0 ? "" : "\n") + finalLine;
            else
                target.text = finalLine;
        }

        if (cfg.preDelayNewline)
            target.text += "\n";

        return cfg.cancelCheck?.Invoke() == true;
    }

    private static string BuildPercentLine(int percent, PrintConfig cfg)
    {
        switch (cfg.percentStyle)
        {
            case PercentStyle.NumberOnly:
                return percent + "%";

            case PercentStyle.NumberAndBars:
            default:
            {
                int filled = Mathf.Clamp(percent, 0, 100);
                // '\0' is the zeroed default of a char field, and it falls back to '|'.
                char barChar = (cfg.percentBarChar == '\0') ? '|' : cfg.percentBarChar;
                // One bar per percent: 42 gives "[" followed by 42 bar chars, then "] 42%".
                string bars = filled > 0 ? new string(barChar, filled) : "";
                return "[" + bars + "] " + percent + "%";
            }
        }
    }

    private static int RandomBetween(int min, int max)
    {
        if (min <= 0 && max <= 0) return 0;
        // Bounds given in either order are swapped into place.
        if (max < min)
        {
            int tmp = max;
            max = min;
            min = tmp;
        }
        // Unity's int Random.Range excludes max, hence the + 1: (80, 120) yields 80 to 120
        // inclusive. Only a negative min with a positive max can give a result below 0.
        return Random.Range(min, max + 1);
    }

    // ---- Glitch ---------------------------------------------------------
    public static string ApplyGlitch(
        string text,
        float chance = 0.15f,
        float up = 0.35f,
        float mid = 0.45f,
        float down = 0.35f)
    {
        // Null or empty text, or a chance at or below 0, is returned unchanged.
        if (string.IsNullOrEmpty(text) || chance <= 0f) return text;

        const string diacriticalMarks = "̍̎̄̅̿̑̆̐͛̾";
        const string mediumMarks = "̴̡̢̧̨̛̀́̕͘";
        const string lowerMarks = "̖̗̘̙̜̝̞̟̠̣";

        var sb = new StringBuilder(text.Length * 2);

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (char.IsWhiteSpace(c))
            {
                sb.Append(c);
                continue;
            }

            // Random.value can be 1, so a chance of 1 or more marks every non-whitespace
            // character.
            if (Random.value <= chance)
            {
                sb.Append(c);

                // The int Random.Range excludes its upper bound. With up = 0.35, CeilToInt(1.05) =
                // 2, giving 0 or 1 mark. With up = 1 the range is 0 to 2.
                int upCount = Random.Range(0, Mathf.CeilToInt(3 * up));
                int midCount = Random.Range(0, Mathf.CeilToInt(3 * mid));
                int downCount = Random.Range(0, Mathf.CeilToInt(3 * down));

                // Each mark is picked at random from its constant string and placed after the
                // character, in the order upper, middle, lower.
                for (int j = 0; j < upCount; j++)
                    sb.Append(diacriticalMarks[Random.Range(0, diacriticalMarks.Length)]);
                for (int j = 0; j < midCount; j++)
                    sb.Append(mediumMarks[Random.Range(0, mediumMarks.Length)]);
                for (int j = 0; j < downCount; j++)
                    sb.Append(lowerMarks[Random.Range(0, lowerMarks.Length)]);
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
