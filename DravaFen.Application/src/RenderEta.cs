/*
 * Tracks progress for the current render stage and projects when that stage will finish. Call
 * Report on every progress update and Remaining whenever a countdown is needed; a change of stage
 * name resets the estimate.
 */
using System;

namespace DravaFen.Application;

// Eine einzige Zeitquelle für Zeile und Leiste: die LTX-Hülle liefert nur Alter
// und Teilstände, nicht die Render-Startzeit. Bei LTX IA2V darf der erste
// Teilstand wegen der Anlaufphase nicht zur Restzeit extrapoliert werden.
public sealed class RenderEta
{
    private string stage = "";
    private double started;
    private double fraction;
    private double? estimatedFinish;

    public void Report(string currentStage, double? progress, double elapsed)
    {
        if (stage != currentStage)
        {
            stage = currentStage;
            started = elapsed;
            fraction = 0;
            estimatedFinish = null;
        }
        if (progress is not { } value || !double.IsFinite(value)) return;
        value = Math.Clamp(value, 0, 1);
        if (value <= fraction) return;
        fraction = value;
        // Example: a stage starts at 10 s and reports 0.25 at 30 s, so the finish is 10 + 20 /
        // 0.25 = 90 s. No estimate is kept below 2 %, at completion, or within the stage's first
        // second.
        estimatedFinish = fraction < .02 || fraction >= 1 || elapsed - started < 1
            ? null : started + (elapsed - started) / fraction;
    }

    public double? Remaining(double elapsed)
    {
        if (estimatedFinish is not { } finish || finish <= elapsed) return null;
        return Math.Ceiling(finish - elapsed);
    }
}
