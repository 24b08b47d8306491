/*
 * Works out a product's on-disk directory tree from its identity, release channel and generation
 * numbers, and creates it on demand. The constructor validates every input and fixes all paths
 * once. Preview builds use a single "preview" folder under the root, stable builds use one "v{n}"
 * folder per generation, and Logs sits directly under the root for every generation. Prepare must
 * run before anything uses these directories: it refuses reparse points, wipes the preview folder
 * when its generation marker disagrees, rewrites the marker, and reports leftover older stable
 * folders and any preview folder beside stable data.
 */
using System.Globalization;
using System.Text;
using Qualarix.Core.Identity;
using Qualarix.Persistence.Properties;

namespace Qualarix.Persistence;

/// <summary>
///     产品数据布局。
///     产品身份串由公司段、点号与 PascalCase 类型名组成。
/// </summary>
public sealed class ProductDataLayout
{
    /// <summary>
    /// The file inside the preview directory that holds PreviewDataGeneration as invariant decimal
    /// text; WritePreviewGenerationMarker writes it and TryReadPreviewGeneration reads it back.
    /// </summary>
    public const string PreviewGenerationMarkerFileName = "generation";

    private const string PreviewDirectoryName = "preview";
    private const string DataDirectoryName = "Data";
    private const string SettingsDirectoryName = "Settings";
    private const string LogsDirectoryName = "Logs";
    private const string CacheDirectoryName = "Cache";

    public ProductDataLayout(string productIdentity, ReleaseChannel channel,
        int previewDataGeneration = 1, int stableGeneration = 1, string? rootDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productIdentity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(previewDataGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stableGeneration);
        // The prefix test is ordinal, so "qualarix.Notes" fails. Only the text after "Qualarix."
        // goes to IdentityToken.IsPascalCaseIdentifier.
        if (!productIdentity.StartsWith("Qualarix.", StringComparison.Ordinal) ||
            !IdentityToken.IsPascalCaseIdentifier(productIdentity["Qualarix.".Length..]))
            throw new ArgumentException("身份串必须是 Qualarix.<Type>.", nameof(productIdentity));

        if (!Enum.IsDefined(channel))
            throw new ArgumentOutOfRangeException(nameof(channel));
        ProductIdentity = productIdentity;
        Channel = channel;
        PreviewDataGeneration = previewDataGeneration;
        StableGeneration = stableGeneration;
        // A null or empty root falls back to LocalApplicationData\<identity>; GetFullPath resolves
        // a relative root against the current directory.
        RootDirectory = Path.GetFullPath(string.IsNullOrEmpty(rootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productIdentity)
            : rootDirectory);
        // With stableGeneration 3 and root C:\X this gives C:\X\v3. Preview always gives
        // C:\X\preview, because the preview generation lives only in the marker file.
        GenerationDirectory = Path.Combine(RootDirectory,
            channel == ReleaseChannel.Preview ? PreviewDirectoryName : StableGenerationDirectoryName(stableGeneration));
        DataDirectory = Path.Combine(GenerationDirectory, DataDirectoryName);
        SettingsDirectory = Path.Combine(GenerationDirectory, SettingsDirectoryName);
        // Logs hangs off the root, not the generation directory, so a preview wipe or a new stable
        // generation leaves it untouched.
        LogsDirectory = Path.Combine(RootDirectory, LogsDirectoryName);
    }

    /// <summary>产品身份串。</summary>
    public string ProductIdentity { get; }

    public ReleaseChannel Channel { get; }

    /// <summary>预览数据代。内部结构有变化时递增, 旧预览目录退休。</summary>
    public int PreviewDataGeneration { get; }

    /// <summary>稳定版数据目录的版本号。</summary>
    public int StableGeneration { get; }

    public string RootDirectory { get; }

    /// <summary>预览是唯一目录; 稳定版当前版本自己的目录。</summary>
    public string GenerationDirectory { get; }

    public string DataDirectory { get; }

    public string SettingsDirectory { get; }

    public string LogsDirectory { get; }

    /// <summary>
    ///     派生、可重建的缓存目录。缓存结构随它自己的版本变化而退休,
    ///     与数据代分开计, 目录名带版本便于一并清理。
    /// </summary>
    public string CacheDirectory(string name, int version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(version);
        // Dot names and invalid file-name characters, which include the separator, are rejected so
        // that name stays a single segment under Cache.
        if (name is "." or ".." || name.AsSpan().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"缓存名 {name} 不能用作目录名.", nameof(name));

        // For example, name "thumbs" with version 2 on stable generation 3 gives
        // <root>\v3\Cache\thumbs\v2.
        return Path.Combine(GenerationDirectory, CacheDirectoryName, name, StableGenerationDirectoryName(version));
    }

    /// <summary>在这里创建目录与处理预览代, 别的地方只消费结果。</summary>
    public ProductDataPreparation Prepare()
    {
        // These checks run before CreateDirectory, because CreateDirectory succeeds silently on an
        // existing link.
        EnsureNotReparsePoint(RootDirectory);
        EnsureNotReparsePoint(GenerationDirectory);
        EnsureNotReparsePoint(LogsDirectory);
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogsDirectory);
        // The reset runs before the generation directory is recreated, so a wiped preview comes
        // back empty. The && means stable builds never call it.
        var resetPreview = Channel == ReleaseChannel.Preview && ResetPreviewDataIfGenerationMismatched();
        Directory.CreateDirectory(GenerationDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(SettingsDirectory);
        if (Channel == ReleaseChannel.Preview)
        {
            // The marker is rewritten on every preview Prepare, so a new or reset folder ends up
            // stamped with the current generation.
            WritePreviewGenerationMarker();
            return new ProductDataPreparation(resetPreview, Array.Empty<string>(), false);
        }

        // A stable build never resets. It returns the older v-folders that still exist and whether
        // a preview folder sits under the same root.
        return new ProductDataPreparation(false, FindOlderStableGenerations(),
            Directory.Exists(Path.Combine(RootDirectory, PreviewDirectoryName)));
    }

    /// <summary>
    ///     数据根与各代目录都有可能被替换成重解析点 (链接 / 联接), 而 .NET 的
    ///     <see cref="Directory.CreateDirectory(string)" /> 遇到已存在的重解析点会直接成功,
    ///     这里拒绝这类路径。
    /// </summary>
    private static void EnsureNotReparsePoint(string path)
    {
        // A path that does not exist passes; attributes are read only for an existing file or
        // directory.
        if ((File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(string.Format(CultureInfo.CurrentCulture,
                Strings.DataPathIsLinkFormat, path));
    }

    /// <summary>
    /// Returns true only when it deleted. Missing directory, matching marker, or no readable marker
    /// in an empty directory return false. Any other number, an unparseable marker, or content
    /// without a marker cause deletion; marker "1" with PreviewDataGeneration 2 wipes the folder.
    /// </summary>
    private bool ResetPreviewDataIfGenerationMismatched()
    {
        if (!Directory.Exists(GenerationDirectory))
            return false;

        var markerPath = Path.Combine(GenerationDirectory, PreviewGenerationMarkerFileName);
        var markerGeneration = TryReadPreviewGeneration(markerPath);
        if (markerGeneration == PreviewDataGeneration)
            return false;
        if (markerGeneration is null && !Directory.EnumerateFileSystemEntries(GenerationDirectory).Any())
            return false;

        DeletePreviewDirectory();
        return true;
    }

    private static int? TryReadPreviewGeneration(string markerPath)
    {
        try
        {
            // NumberStyles.None after Trim accepts digits only, with no sign. Non-numbers,
            // overflow and zero all yield null, which counts as a mismatch.
            return int.TryParse(File.ReadAllText(markerPath, Encoding.UTF8).Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var generation) && generation > 0
                ? generation
                : null;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private void WritePreviewGenerationMarker()
    {
        // The invariant decimal text goes to AtomicJsonFile.Write as UTF-8 bytes.
        AtomicJsonFile.Write(Path.Combine(GenerationDirectory, PreviewGenerationMarkerFileName),
            Encoding.UTF8.GetBytes(PreviewDataGeneration.ToString(CultureInfo.InvariantCulture)));
    }

    private void DeletePreviewDirectory()
    {
        // These guards come before the recursive delete. The path must not be a drive root, its
        // last segment must be exactly "preview", and its parent must equal RootDirectory,
        // ignoring case.
        var fullPath = Path.GetFullPath(GenerationDirectory);
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root) ||
            string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"拒绝删除驱动器根一级的路径 {fullPath}.");
        if (!string.Equals(Path.GetFileName(fullPath), PreviewDirectoryName, StringComparison.Ordinal))
            throw new InvalidOperationException($"拒绝删除非预览目录 {fullPath}.");
        if (!string.Equals(Path.GetDirectoryName(fullPath), RootDirectory.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"预览目录 {fullPath} 不在数据根 {RootDirectory} 下.");

        var directory = new DirectoryInfo(fullPath);
        // If the preview folder is itself a link, only the link is removed, non-recursively, so
        // the target's contents stay.
        if (directory.LinkTarget is not null)
            directory.Delete(false);
        else
            directory.Delete(true);
    }

    private IReadOnlyList<string> FindOlderStableGenerations()
    {
        var directories = new List<string>();
        // Only v1 through v(StableGeneration-1) are probed, and gaps are skipped. With
        // StableGeneration 3 and only v1 present, the result is [<root>\v1]; newer folders are
        // never reported.
        for (var generation = 1; generation < StableGeneration; generation++)
        {
            var directory = Path.Combine(RootDirectory, StableGenerationDirectoryName(generation));
            if (Directory.Exists(directory))
                directories.Add(directory);
        }

        return directories;
    }

    private static string StableGenerationDirectoryName(int generation)
    {
        // Uses the invariant culture so the name is always "v" plus plain digits.
        return string.Create(CultureInfo.InvariantCulture, $"v{generation}");
    }
}
