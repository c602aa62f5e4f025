/*
 * Reads the output path from the settings file. A missing file gives (false, null). Otherwise the
 * first line that starts with P107=, in any letter case, decides and its value is trimmed: for
 * example 'p107=  out ' gives 'out'. An empty value, or no such line, gives (true, null).
 */
namespace ObdaRa.Internal;

internal static class SetPdtReader
{
    private const string SetPdtPath = @"C:\Users\Public\taltetra-telviro\dentalcam_9\Set.pdt";
    // P107=
    private const string OutputPathKey = "P107=";

    internal static (bool FileExists, string outputPath) ReadOutputPath(string filePath = SetPdtPath)
    {
        if (!File.Exists(filePath))
        {
            return (false, null);
        }

        foreach (var line in File.ReadAllLines(filePath))
        {
            if (line.StartsWith(OutputPathKey, StringComparison.OrdinalIgnoreCase))
            {
                var value = line.Substring(OutputPathKey.Length).Trim();
                if (!string.IsNullOrEmpty(value))
                    return (true, value);
                else
                    return (true, null);
            }
        }

        return (true, null);
    }
}
