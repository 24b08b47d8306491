/*
 * Calls IntentExpansion's static helpers directly. The tests cover walking a temporary folder for
 * programs, forming rule ids, building rules from an intent, diffing program lists, adopting
 * existing rules from a snapshot into intents, and appending programs to an intent. Each test
 * instance gets its own folder, which Dispose deletes.
 */
using System.Globalization;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Core.Properties;

namespace Qualarix.Tests.Core;

public sealed class IntentExpansionTests : IDisposable
{
    private const string Prefix = IntentExpansion.RuleIdPrefix;
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("qualarix-intents-");

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>
    /// Creates an empty file and any missing parent folders, and returns its full path.
    /// </summary>
    private string Touch(string relative)
    {
        var path = Path.Combine(_folder.FullName, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// An editable rule is local and persistent; a non-editable one has a group-policy source and
    /// store.
    /// </summary>
    private static RuleData Rule(string id, string program, bool editable = true, string package = "") => new(
        id, id, program, "Any", package, "Outbound", "Allow", "Any", "Any", ["Any"], ["Any"], ["Any"], ["Any"], true,
        editable ? "Local" : "GroupPolicy", editable ? "PersistentStore" : "policy", "{}", editable);

    [Fact]
    public void FolderWalkFindsProgramsWithinItsLimits()
    {
        var app = Path.Combine(_folder.FullName, "app");
        var top = Touch("app/top.exe");
        // eighth.exe sits eight folders below app and is found; ninth.exe, nine below, is not,
        // which pins the depth limit between them.
        var deepest = Touch("app/1/2/3/4/5/6/7/8/eighth.exe");
        Touch("app/1/2/3/4/5/6/7/8/9/ninth.exe");
        // Links are skipped, folders and files alike, so a walk never leaves the chosen folder.
        var outside = Touch("outside/elsewhere.exe");
        Directory.CreateSymbolicLink(Path.Combine(app, "linked"), Path.GetDirectoryName(outside)!);
        File.CreateSymbolicLink(Path.Combine(app, "link.exe"), outside);

        // Both sides are sorted, so walk order does not matter.
        Assert.Equal(new[] { deepest, top }.Order(), IntentExpansion.EnumeratePrograms(app).Order());

        // A relative path gets the same message as a missing folder.
        Assert.Equal(Strings.ChooseExistingFolder,
            Assert.Throws<IOException>(() => IntentExpansion.EnumeratePrograms("app")).Message);
        Assert.Equal(Strings.ChooseExistingFolder,
            Assert.Throws<IOException>(() => IntentExpansion.EnumeratePrograms(Path.Combine(app, "missing"))).Message);
        var empty = Path.GetDirectoryName(Touch("empty/readme.txt"))!;
        // A folder that holds only a text file counts as having no programs.
        Assert.Equal(Strings.FolderHasNoExecutables,
            Assert.Throws<IOException>(() => IntentExpansion.EnumeratePrograms(empty)).Message);

        // Exactly MaxFolderPrograms files, spread over three subfolders, are accepted; one more
        // makes the walk throw.
        for (var i = 0; i < IntentExpansion.MaxFolderPrograms; i++)
        {
            Touch($"many/{i % 3}/p{i}.exe");
        }
        Assert.Equal(IntentExpansion.MaxFolderPrograms, IntentExpansion.EnumeratePrograms(Path.Combine(_folder.FullName, "many")).Length);
        Touch("many/one-more.exe");
        // The expected message is formatted with the current culture and the count this test
        // expects.
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.FolderTooManyProgramsFormat, 48),
            Assert.Throws<IOException>(() => IntentExpansion.EnumeratePrograms(Path.Combine(_folder.FullName, "many"))).Message);
    }

    [Fact]
    public void RulesAndIdsFollowTheIntent()
    {
        // The number is padded to three digits: 7 becomes 007, while 1000 keeps all four.
        Assert.Equal(Prefix + "abc-007", IntentExpansion.RuleId("abc", 7));
        Assert.Equal(Prefix + "abc-1000", IntentExpansion.RuleId("abc", 1000));

        // A package intent puts its argument in Package, sets Program to Any, and maps Allow to
        // the Allow action.
        var package = new NetworkIntent { Kind = IntentKind.Package, Allow = true };
        var rule = IntentExpansion.Rule(package, "S-1-15-2-1-2-3-4-5-6-7", "Store app");
        Assert.Equal(("Any", "S-1-15-2-1-2-3-4-5-6-7", "Allow", "Outbound"), (rule.Program, rule.Package, rule.Action, rule.Direction));
        // Allow defaults to false, so this folder rule blocks and has no package.
        rule = IntentExpansion.Rule(new NetworkIntent { Kind = IntentKind.Folder }, "/opt/app/a.exe", "App");
        Assert.Equal(("/opt/app/a.exe", "", "Block"), (rule.Program, rule.Package, rule.Action));
    }

    [Fact]
    public void DiffComparesProgramsIgnoringCase()
    {
        var intent = new NetworkIntent { Programs = ["/opt/A.exe", "/opt/b.exe", "/opt/new.exe"] };
        // Matching ignores case, and the two spellings of old.exe produce one removal in the first
        // spelling; an addition keeps the intent's own spelling.
        var (remove, add) = IntentExpansion.Diff(intent, ["/opt/a.EXE", "/opt/B.exe", "/opt/old.exe", "/opt/OLD.exe"]);

        Assert.Equal(new[] { "/opt/old.exe" }, remove);
        Assert.Equal(new[] { "/opt/new.exe" }, add);
    }

    [Fact]
    public void AdoptAppendsOnlyEditableRulesOfTheIntentsOwnPrefix()
    {
        var program = new NetworkIntent { Id = "a1", RuleIds = [Prefix + "a1-000"], Programs = ["/opt/a.exe"] };
        var package = new NetworkIntent { Id = "p", Kind = IntentKind.Package, RuleIds = [], Programs = [] };
        var uneven = new NetworkIntent { Id = "u", RuleIds = [Prefix + "u-000"], Programs = [] };
        var unknown = new NetworkIntent { Id = "k", Kind = "service" };
        var document = new IntentDocument { Intents = [program, package, uneven, unknown] };
        // The rules are out of order. a1-003 is not editable, and a10-000 starts with the same
        // text as a1's ids but belongs to a different intent, so a1 must adopt neither.
        var snapshot = new RuleSnapshot(
        [
            Rule(Prefix + "a1-002", "/opt/c.exe"),
            Rule(Prefix + "a1-000", "/opt/a.exe"),
            Rule(Prefix + "a1-001", "/opt/b.exe"),
            Rule(Prefix + "a1-003", "/opt/d.exe", editable: false),
            Rule(Prefix + "a10-000", "/opt/x.exe"),
            Rule(Prefix + "p-000", "Any", package: "S-1-15-2-9"),
            Rule(Prefix + "u-001", "/opt/u.exe"),
            Rule(Prefix + "k-000", "/opt/k.exe"),
        ], [], "", DateTimeOffset.UnixEpoch);

        Assert.True(IntentExpansion.Adopt(document, snapshot));
        // Adopted ids are sorted and appended after the one already owned, and the programs follow
        // in the same order.
        Assert.Equal(new[] { Prefix + "a1-000", Prefix + "a1-001", Prefix + "a1-002" }, program.RuleIds);
        Assert.Equal(new[] { "/opt/a.exe", "/opt/b.exe", "/opt/c.exe" }, program.Programs);
        // A package intent adopts the rule's package value in place of its program.
        Assert.Equal(new[] { "S-1-15-2-9" }, package.Programs);
        // An intent whose ids and programs already differ in count is left as it was.
        Assert.Equal((1, 0), (uneven.RuleIds.Length, uneven.Programs.Length));
        Assert.Empty(unknown.RuleIds);
        // Once everything is adopted, a second pass finds nothing and reports false.
        Assert.False(IntentExpansion.Adopt(document, snapshot));
    }

    [Fact]
    public void AppendNumbersOnAndLeavesTheIntentAloneOnFailure()
    {
        var intent = new NetworkIntent
        {
            Id = "f", Kind = IntentKind.Folder, Title = "Tools", Allow = true,
            RuleIds = ["r0", "r1", "r2"], Programs = ["/opt/t/0.exe", "/opt/t/1.exe", "/opt/t/2.exe"],
        };

        // Numbering continues from the three ids already held, so the new ids are 003 and 004.
        var changes = IntentExpansion.Append(intent, ["/opt/t/x.exe", "/opt/t/y.exe"]);
        Assert.Equal(new[] { Prefix + "f-003", Prefix + "f-004" }, changes.Select(change => change.Id));
        // Names join the intent title and the program's file name.
        Assert.Equal(new[] { "Tools · x.exe", "Tools · y.exe" }, changes.Select(change => change.Edit!.Name));
        Assert.All(changes, change => Assert.Null(change.Before));
        Assert.Equal(changes.Select(change => change.Id), intent.RuleIds[3..]);
        Assert.Equal(new[] { "/opt/t/x.exe", "/opt/t/y.exe" }, intent.Programs[3..]);

        // A program that fails validation throws before anything is added.
        Assert.Equal(Strings.ChooseProgramPathOrAny,
            Assert.Throws<IOException>(() => IntentExpansion.Append(intent, ["/opt/t/z.exe", "relative.exe"])).Message);
        // Both lists still hold five entries, so the valid first program was not added either.
        Assert.Equal((5, 5), (intent.RuleIds.Length, intent.Programs.Length));

        // Six programs against five ids makes Append refuse before it builds any rule.
        intent.Programs = [.. intent.Programs, "/opt/t/stray.exe"];
        Assert.Equal(Strings.RestrictionRuleCountMismatch,
            Assert.Throws<IOException>(() => IntentExpansion.Append(intent, ["/opt/t/z.exe"])).Message);
    }
}
