/*
 * Holds an array of ChangeRecord values; equality checks array identity, not contents.
 */
namespace Qualarix.AppFirewall.Core;

public sealed record BatchResult(ChangeRecord[] Records);
