/*
 * Carries one Live flag; two instances are equal when their flags match.
 */
namespace Qualarix.AppFirewall.Core;

public sealed record StatusRequest(bool Live);
