namespace Zensaren.Drawing;

/// <summary>What a resolved dimension style and a marker type read as where they leave a choice unset.</summary>
public static class StyleReadings
{
    extension(DimStyle s)
    {
        /// <summary>The dimension line's weight, or the fallback where the style sets none.</summary>
        public double DimLineWeightOr(double or) => s.DimLineWeight is > 0 and var w ? w : or;

        /// <summary>The extension lines' weight, or the fallback.</summary>
        public double ExtWeightOr(double or) => s.ExtWeight is > 0 and var w ? w : or;

        /// <summary>Whether the extension line at end 0 (first) or 1 (second) is left off.</summary>
        public bool SuppressesExtension(int end) => s.ExtSuppress == "both" || s.ExtSuppress == (end == 0 ? "first" : "second");

        /// <summary>Whether trailing zeros are dropped.</summary>
        public bool SuppressesZeros => s.Zeros == "suppress";
    }

    extension(TagType t)
    {
        /// <summary>The build-up column's bullet: its own, else a bullet.</summary>
        public string BulletOrDefault => t.Bullet ?? "bullet";

        /// <summary>The build-up column's width in paper mm: its own, else the standard's.</summary>
        public double WidthOrDefault => t.Width is > 0 and var w ? w : Standards.BuildupWidth;
    }
}
