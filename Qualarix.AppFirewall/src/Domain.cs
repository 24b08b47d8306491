/*
 * Defines the display records for an application firewall's program list. ProgramUsage formats one
 * program's sent and received byte totals. ProgramCard (a program) and ProgramSection (a heading)
 * share the ProgramRow base, whose comparer places each heading above its section's programs.
 * DomainRow lists domains, most-counted first.
 */
using System;
using System.Collections.Generic;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

/// <summary>Traffic figures for one program.</summary>
public sealed record ProgramUsage(string Key, string Kind, string Signer,
    long Sent, long Received, bool HasUsage, string Rate, string Latest)
{
    /// <summary>
    /// When HasUsage is false, the resource text replaces the figures, so a program with no
    /// recorded usage is not shown as zero bytes.
    /// </summary>
    public string UsageText => HasUsage ? Traffic(this.Sent, this.Received) : Properties.Resources.NoUsage;

    public static string Traffic(double sent, double received) => "↑ " + Bytes(sent) + "  ↓ " + Bytes(received);

    public static string Speed(double sentPerSecond, double receivedPerSecond) =>
        "↑ " + Bytes(sentPerSecond) + "/s  ↓ " + Bytes(receivedPerSecond) + "/s";

    /// <summary>
    /// Units are powers of 1024, and decimals shrink as the unit shrinks; for example, 1572864 is
    /// 1.5 times 1024², so it formats with N1 as 1.5 MB in the current culture.
    /// </summary>
    public static string Bytes(double value) => value switch
    {
        >= 1024d * 1024 * 1024 => (value / (1024d * 1024 * 1024)).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " GB",
        >= 1024d * 1024 => (value / (1024d * 1024)).ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + " MB",
        >= 1024d => (value / 1024).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " KB",
        _ => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " B"
    };
}

/// <summary>
/// One line of the list - a section heading or a program beneath one.
/// </summary>
public abstract record ProgramRow(string Key, int Section, long Rank, string Title)
{
    public sealed override string ToString() => this.Title;

    /// <summary>
    /// Rows sort by section, then rank, then title ignoring case in the current culture. The
    /// ordinal key is the final tie-break, so rows with different keys never compare equal.
    /// </summary>
    public static IComparer<ProgramRow> Order { get; } = Comparer<ProgramRow>.Create(static (a, b) =>
    {
        var compare = a.Section.CompareTo(b.Section);
        if (compare == 0) compare = a.Rank.CompareTo(b.Rank);
        if (compare == 0) compare = StringComparer.CurrentCultureIgnoreCase.Compare(a.Title, b.Title);
        return compare == 0 ? string.CompareOrdinal(a.Key, b.Key) : compare;
    });
}

/// <summary>
/// Section and Rank default to 0, so cards given neither share section 0 and rank 0 and sort by
/// title.
/// </summary>
public sealed record ProgramCard(string Key, string Kind, string Title,
    string Description, bool Allowed, bool CanToggle, string Target, NetworkIntent Intent,
    System.Windows.Media.ImageSource? Icon, int Section = 0, long Rank = 0)
    : ProgramRow(Key, Section, Rank, Title)
{
    public bool IsProgram => this.Kind == "program";
    /// <summary>
    /// An empty Target gives null rather than an empty tooltip string.
    /// </summary>
    public string? ToolTip => this.Target.Length == 0 ? null : this.Target;
}

/// <summary>
/// A heading takes its own section with the lowest rank, so it sorts above that section's programs.
/// </summary>
public sealed record ProgramSection(int Number, string Heading) : ProgramRow($"#{Number}", Number, long.MinValue, Heading);

public sealed record DomainRow(string Domain, long Count, DateTimeOffset At, string LastSeen)
{
    public override string ToString() => this.Domain;

    /// <summary>
    /// Higher counts come first; equal counts fall back to ordinal domain order.
    /// </summary>
    public static IComparer<DomainRow> Order { get; } = Comparer<DomainRow>.Create(
        static (a, b) => a.Count == b.Count ? string.CompareOrdinal(a.Domain, b.Domain) : b.Count.CompareTo(a.Count));
}
