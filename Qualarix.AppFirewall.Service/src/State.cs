using System.Text.Json;
using System.Text.Json.Serialization;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

internal sealed class AskModeState
{
    public DateTimeOffset Since { get; set; }
    public List<ProfileOutbound> Original { get; set; } = [];
}

internal sealed class ServiceState
{
    // The service's own floor: the version it understands.
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string WriterVersion { get; set; } = "";
    public bool KnownSeeded { get; set; }
    public AskModeState? AskMode { get; set; }
    public bool RecordDomains { get; set; } = true;
    public bool NotifyNewPrograms { get; set; } = true;

    // Unknown properties are kept so that a save does not drop them.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static string FilePath =>
        Path.Combine(Journal.DirectoryPath, "state.json");

    public static ServiceState Load()
    {
        // Missing file means defaults; it is not an error.
        if (!File.Exists(FilePath))
        {
            return new();
        }

        try
        {
            return Parse(File.ReadAllText(FilePath));
        }
        catch (IOException)
        {
            // I/O failures propagate without touching the file.
            throw;
        }
        catch (Exception ex)
        {
            // Unparseable content is moved aside with a UTC timestamp so the next start begins
            // fresh; the move refuses to overwrite.
            var backup = FilePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            File.Move(FilePath, backup, false);
            throw new IOException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.ServiceStateDamagedFormat,
                backup,
                ex.Message), ex);
        }
    }

    // A file written in a newer format is refused rather than half-read.
    internal static ServiceState Parse(string text)
    {
        var state = DataJson.Read<ServiceState>(text);
        if (state.FormatVersion > CurrentFormatVersion)
        {
            throw new IOException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.ServiceStateFromNewerVersion,
                NewerVersionToken(text, state.FormatVersion)));
        }
        return state;
    }

    // Prefers the writer's version string from the raw document; falls back to the format number.
    private static string NewerVersionToken(string text, int formatVersion)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.TryGetProperty("writerVersion", out var element)
                && element.ValueKind == JsonValueKind.String)
            {
                var token = element.GetString();
                if (!string.IsNullOrEmpty(token))
                {
                    return token;
                }
            }
        }
        catch (JsonException)
        {
        }

        return formatVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Save()
    {
        // Every save stamps the current format and writer version, so the file always records this
        // build.
        FormatVersion = CurrentFormatVersion;
        WriterVersion = AppVersion.Current;
        Directory.CreateDirectory(Journal.DirectoryPath);
        var path = FilePath;
        // Written through to disk into a temporary file and then moved over the old one, so an interrupted save
        // cannot leave a half-written state file behind.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, this, DataJson.Options);
        }

        // Overwriting rename replaces the old file in one step.
        File.Move(temp, path, true);
    }
}
