namespace SelectOR;

using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

// Describes the combined throttle/brake control of a locomotive.
// .eng files carry Combined_Control(min max stop ... input axis) blocks; the stop value
// is given in the control's own range and is normalised here to a fraction of the travel.
public sealed class JoyCab
{
    public string Brake;   // DYNAMIC_BRAKE or TRAIN_BRAKE
    public double Split;   // fraction of the travel at which the controller passes the threshold, 0..1
    public string Engine;  // source .eng file name, for the log

    public double Rest => 1.0 - Split;

    static readonly Regex Rx = new(
        @"Combined_Control\s*\(\s*([-\d.eE]+)\s+([-\d.eE]+)\s+([-\d.eE]+)\s+([-\d.eE]+)\s+""?(\w+)""?\s+""?(\w+)""?",
        RegexOptions.IgnoreCase);

    // Returns null unless the .eng has a Combined_Control pairing the throttle with a
    // dynamic brake or a train brake.
    public static JoyCab Parse(string engPath)
    {
        // Any read or parse exception yields null, the same as a file without the control.
        try
        {
            if (string.IsNullOrEmpty(engPath) || !File.Exists(engPath)) return null;
            byte[] b = File.ReadAllBytes(engPath);
            // MSTS .eng files are usually UTF-16; detect rather than assume.
            string txt;
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) txt = System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2);
            else if (b.Length >= 2 && b[1] == 0 && b[0] != 0) txt = System.Text.Encoding.Unicode.GetString(b);
            else txt = System.Text.Encoding.Latin1.GetString(b);

            var matches = Rx.Matches(txt);
            if (matches.Count == 0) return null;
            // Take the last match in the file.
            Match m = matches[matches.Count - 1];

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Unreadable min and max fall back to 0 and 1, but an unreadable stop rejects the
            // control.
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, inv, out double min)) min = 0.0;
            if (!double.TryParse(m.Groups[2].Value, NumberStyles.Float, inv, out double max)) max = 1.0;
            if (!double.TryParse(m.Groups[3].Value, NumberStyles.Float, inv, out double stop)) return null;

            string input = m.Groups[5].Value.ToLowerInvariant();
            string axis = m.Groups[6].Value.ToLowerInvariant();
            if (input != "throttle" && axis != "throttle") return null;   // no throttle axis

            string other = input == "throttle" ? axis : input;   // the brake axis
            string bindVar;
            // Dynamic is tested first because names like "dynamicbrake" also contain "brake" and
            // would otherwise map to TRAIN_BRAKE.
            if (other.StartsWith("dyn")) bindVar = "DYNAMIC_BRAKE";
            else if (other == "train" || other == "air" || other.Contains("brake")) bindVar = "TRAIN_BRAKE";
            else return null;   // unrecognised axis

            // Example: min -1, max 1, stop 0 gives (0+1)/2 = 0.5. If max is not above min, the raw
            // stop value is used unscaled.
            double t = max > min ? (stop - min) / (max - min) : stop;   // normalise the threshold
            // When throttle is not the first named input, the fraction is mirrored: a stop at 0.4
            // of a 0..1 range gives Split 0.6.
            if (input != "throttle") t = 1.0 - t;                      // a negative controller
            // Example: a computed 1.0 becomes 0.95, and -0.2 becomes 0.05.
            t = Math.Max(0.05, Math.Min(0.95, t));    // keep the threshold away from both ends
            return new JoyCab { Brake = bindVar, Split = t, Engine = Path.GetFileNameWithoutExtension(engPath) };
        }
        catch { return null; }
    }
}
