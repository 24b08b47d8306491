/*
 * Defines immutable row and card records that tables and lists display, plus program details with
 * a WPF icon. Each sortable record exposes a static comparer that orders by time or
 * case-insensitive name, then breaks ties by ordinal Key or rule Id. Two rows with the same time
 * therefore still get a fixed order. ChangeRow and OtherRuleCard replace record equality so that
 * the nested record is ignored or compared only by Id.
 */
#pragma warning disable CA1416
namespace Qualarix.AppFirewall;

using System;
using System.Collections.Generic;

using System.Windows.Media;

using Qualarix.AppFirewall.Core;

#pragma warning restore CA1416

#region Rows

/// <summary>액세스 허용/차단 표 한 줄.</summary>
public sealed record ConnectionRow(
    string Key,
    DateTimeOffset At,
    string Time,
    string Program,
    string Destination,
    string Result
) {
    /// <summary>가장 최근 행이 앞에 오도록 정렬한다.</summary>
    public static IComparer<ConnectionRow> Newest { get; } = Comparer<ConnectionRow>.Create(

        (a, b) => a.At != b.At
            ? b.At.CompareTo(a.At)
            : string.CompareOrdinal(a.Key, b.Key)
    );

    public override string ToString() => Program + ", " + Destination;
}

/// <summary>인터넷 사용 현황 표 한 줄.</summary>
public sealed record RateRow(string Key, string Program, string Rate) {
    /// <summary>프로그램 이름순으로 정렬한다.</summary>
    public static IComparer<RateRow> Order { get; } = Comparer<RateRow>.Create(

        (a, b) => string.Equals(a.Program, b.Program, StringComparison.CurrentCultureIgnoreCase)
            ? string.CompareOrdinal(a.Key, b.Key)
            : StringComparer.CurrentCultureIgnoreCase.Compare(a.Program, b.Program)
    );

    /// <summary>
    /// Returns only the program name and leaves out Key and Rate.
    /// </summary>
    public override string ToString() => Program;
}

/// <summary>프로그램 변경 사항 표 한 줄.</summary>
public sealed record ChangeRow(
    string Key,
    DateTimeOffset At,
    string Time,
    string Change,
    string State,
    ChangeRecord Record
) {
    /// <summary>가장 최근 행이 위에 오도록 정렬한다.</summary>
    public static IComparer<ChangeRow> Newest { get; } = Comparer<ChangeRow>.Create(

        (a, b) => a.At != b.At
            ? b.At.CompareTo(a.At)
            : string.CompareOrdinal(a.Key, b.Key)
    );

    /// <summary>Record 는 비교하지 않는다.</summary>
    public bool Equals(ChangeRow? other) =>
        other is not null
        && Key == other.Key
        && At == other.At
        && Time == other.Time
        && Change == other.Change
        && State == other.State;

    /// <summary>
    /// Hashes only Key and State. Both are among the fields Equals compares, so rows that are equal
    /// always hash alike even though Record is excluded.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, State);

    /// <summary>
    /// Returns only the change text.
    /// </summary>
    public override string ToString() => Change;
}

/// <summary>다른 규칙 카드 한 장.</summary>
public sealed record OtherRuleCard(
    string Name,
    string Description,
    bool Enabled,
    bool CanToggle,
    RuleData Rule
) {
    /// <summary>이름순으로 정렬한다.</summary>
    public static IComparer<OtherRuleCard> Order { get; } = Comparer<OtherRuleCard>.Create(

        (a, b) => !string.Equals(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)
            ? StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name)
            : string.CompareOrdinal(a.Rule.Id, b.Rule.Id)
    );

    /// <summary>규칙은 Id 로만 비교한다.</summary>
    public bool Equals(OtherRuleCard? other) =>
        other is not null
        && Name == other.Name
        && Description == other.Description
        && Enabled == other.Enabled
        && CanToggle == other.CanToggle
        && Rule.Id == other.Rule.Id;

    /// <summary>
    /// Hashes Rule.Id, Enabled and CanToggle, all compared by Equals. Cards differing only in Name
    /// or Description hash alike but are unequal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Rule.Id, Enabled, CanToggle);

    /// <summary>
    /// Returns only the card name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>실행 파일 하나에 대한 이름 · 발행자 · 아이콘.</summary>
public sealed record ProgramInfo(string Name, string Publisher, ImageSource Icon);
#endregion
