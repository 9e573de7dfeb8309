/*
 * Finds coloured markers on the compass strip of a BGRA screenshot and returns them as
 * colour-tagged bearings in degrees, sorted ascending, with negative values left of centre.
 * Offsets are written for a 1920x1440 screen and scaled by S, and x counts from the centre column.
 * After a check for a long white band, three scans run: colour runs checked by Close, a red-only
 * pass, and a gold notch pass reported as "quest".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Navigator.Core;

public record Bearing(string Color, double Degrees);

/// <summary>Reads the in-game compass strip from a BGRA screen top.</summary>
public static class Compass
{
    const int ScreenW = 1920, ScreenH = 1440, RowOff = 45, Extent = 400;

    record struct Run(string Color, int Mid);

    public static List<Bearing> Read(byte[] bgra, int width, int height, double? hudScale = null)
    {
        double scale = hudScale ?? Math.Min(height / (double)ScreenH, width / (double)ScreenW);
        int S(int value) => (int)Math.Round(value * scale);
        int center = width / 2;
        // Scale comes from the tighter of the two axis ratios, so 960x720 gives 0.5; below 0.35,
        // or with fewer than S(82) full rows, nothing is read.
        if (scale < .35 || bgra.Length < 4L * width * S(82)) return [];

        string At(int x, int y)
        {
            int o = 4 * (y * width + center + x);
            byte b = bgra[o], g = bgra[o + 1], r = bgra[o + 2];
            if (r > 61 && r > g * 1.8 && r > b * 1.6) return g > r * .38 ? "orange" : "red";
            if (b > 100 && b > r * 1.55 && b > g * 1.18) return "blue";
            if (g > 90 && g > r * 1.5 && g > b * 1.1) return "green";
            if (r > 88 && g > 62 && b < g * .52 && r > g * 1.12) return "gold";
            if (r > 100 && b > 100 && g < r * .72) return "violet";
            return Math.Min(r, Math.Min(g, b)) > 112 && Math.Abs(r - b) < 45 ? "white" : "";
        }

        int WhiteAt(int y)
        {
            int total = 0;
            for (int x = S(-280); x < S(280); x++)
                if (At(x, y) == "white") total++;
            return total;
        }

        // At least one row from S(71) to S(71)+S(8)-1 must hold S(290) white pixels within the
        // centred 560-pixel span, or no markers are returned.
        if (Enumerable.Range(S(71), S(8)).Max(WhiteAt) < S(290)) return [];

        int Bright(int x, int y)
        {
            int i = 4 * (y * width + center + x);
            return Math.Max(bgra[i], Math.Max(bgra[i + 1], bgra[i + 2]));
        }

        // Needs at least three of the four sides, sampled 12 to 15 pixels out, to be darker than
        // the centre by more than 37 for white or 34 otherwise.
        bool Diamond(int mid, string color)
        {
            int threshold = Bright(mid, S(RowOff)) - (color == "white" ? 37 : 34), hits = 0;
            foreach (int sign in new[] { -1, 1 })
            {
                int horizontal = 255, vertical = 255;
                for (int d = S(12); d <= S(15); d++)
                {
                    horizontal = Math.Min(horizontal, Bright(mid + sign * d, S(RowOff)));
                    vertical = Math.Min(vertical, Bright(mid, S(RowOff) + sign * d));
                }
                if (horizontal < threshold) hits++;
                if (vertical < threshold) hits++;
            }
            return hits >= 3;
        }

        bool HasPip(int sign, Run b)
        {
            for (int y = S(25); y < S(30); y++)
                for (int dx = -1; dx <= 1; dx++)
                    if (At(b.Mid + sign * S(10) + dx, y) == b.Color) return true;
            return false;
        }

        var found = new List<Bearing>();
        int start = 0;
        string run = "";
        // Accepts a finished run S(12) to S(33) wide if it is not gold, repeats its colour at rows
        // S(36) and S(54), has pips on both sides and passes Diamond; mid 120 at scale 0.5 is 240
        // reference pixels, giving 90 degrees.
        void Close(int end)
        {
            if (run != "" && end - start >= S(12) && end - start <= S(33))
            {
                int mid = (start + end) / 2;
                if (run != "gold" && At(mid, S(36)) == run && At(mid, S(54)) == run
                    && HasPip(1, new Run(run, mid)) && HasPip(-1, new Run(run, mid)) && Diamond(mid, run))
                    found.Add(new Bearing(run, mid / scale * 90.0 / 240.0));
            }
            run = "";
        }

        for (int x = -S(Extent); x <= S(Extent); x++)
        {
            string now = At(x, S(RowOff));
            // A pixel joins a run only if the same colour also sits 5 pixels above and below it.
            if (now != "" && (At(x, S(RowOff - 5)) != now || At(x, S(RowOff + 5)) != now)) now = "";
            if (now != run) { Close(x); run = now; start = x; }
        }

        for (int x = -S(Extent - 5); x < S(Extent - 5); x++)
        {
            if (At(x, S(RowOff)) != "red" || At(x, S(37)) != "red" || At(x, S(53)) != "red"
                || At(x - S(10), S(29)) != "red" || At(x + S(10), S(29)) != "red" || !Diamond(x, "red")) continue;
            double degrees = x / scale * .375;
            // Adds a red only if no red already lies within 5 degrees.
            if (!found.Any(b => b.Color == "red" && Math.Abs(b.Degrees - degrees) < 5))
                found.Add(new Bearing("red", degrees));
            // Skipping S(14) columns stops one marker from matching again on neighbouring columns.
            x += S(14);
        }

        for (int x = -S(Extent - 10); x < S(Extent - 10); x++)
        {
            // A gold notch has gold above and below but not at row S(43), with gold S(7) to either
            // side.
            if (At(x, S(43)) != "gold" && At(x - S(7), S(44)) == "gold" && At(x + S(7), S(44)) == "gold"
                && At(x, S(34)) == "gold" && At(x, S(52)) == "gold")
            {
                found.Add(new Bearing("quest", x / scale * 90.0 / 240.0));
                x += S(20);
            }
        }

        return found.OrderBy(x => x.Degrees).ToList();
    }
}
