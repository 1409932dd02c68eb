using System.Globalization;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private const double CenterTolerance = 2;

    /// <summary>
    /// One label-less field: where its text's midline is and where the field's own midline is,
    /// both measured from the field's top.
    /// </summary>
    private sealed record FieldReading(string View, string Field, double TextCentre, double BoxCentre, double BoxHeight)
    {
        public bool IsCentred => Math.Abs(TextCentre - BoxCentre) <= CenterTolerance;

        public override string ToString() => string.Create(CultureInfo.InvariantCulture,
            $"{View} / {Field}: text centre {TextCentre:0.0} vs field centre {BoxCentre:0.0} (height {BoxHeight:0.0})");
    }

    /// <summary>What a centring scan measured, what it could not, and which views it mounted.</summary>
    private sealed class CenteringReport
    {
        public List<FieldReading> Readings { get; } = [];

        public List<string> Unmeasurable { get; } = [];

        public List<string> NotShown { get; } = [];

        public List<string> Mounted { get; } = [];

        public List<string> NotMounted { get; } = [];

        /// <summary>The fields whose text is off their midline by more than the tolerance.</summary>
        public IEnumerable<string> Misaligned => Readings.Where(r => !r.IsCentred).Select(r => r.ToString());
    }
}
