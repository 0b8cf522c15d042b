/*
 * Formats import progress as completed and total counts plus a clamped percentage, or an empty
 * string when the total is not positive.
 */
namespace Outbreak.Launcher;


/// <summary>Setup progress text.</summary>
internal static class SetupProgressText
{
    internal static string Counts(ImportProgress value)
    {
        if (value.Total <= 0)
        {
            return "";
        }
        var completed = Math.Clamp(value.Completed, 0, value.Total);
        // Download and existing-build stages show MiB to one decimal, so 5242880 of 10485760 reads
        // "5.0 / 10.0 MiB"; other stages show grouped counts.
        string bytes = value.Stage.StartsWith("Downloading", StringComparison.Ordinal) ||
                       value.Stage == "Importing existing build"
            ? $"{completed / 1_048_576.0:0.0} / {value.Total / 1_048_576.0:0.0} MiB"
            : $"{completed:N0} / {value.Total:N0}";
        return $"{bytes} · {Math.Clamp(value.Percent, 0, 100):0}%";
    }
}
