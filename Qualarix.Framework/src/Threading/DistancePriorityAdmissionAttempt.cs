/*
 * Bundles a possibly null admission with a task into one immutable value.
 */
using System.Threading.Tasks;

namespace Qualarix.Framework.Threading;

/// <summary>
/// Generated equality compares both members; TAdmission must be a reference type.
/// </summary>
public readonly record struct DistancePriorityAdmissionAttempt<TAdmission>(TAdmission? Admission, Task RetrySignal)
    where TAdmission : class;
