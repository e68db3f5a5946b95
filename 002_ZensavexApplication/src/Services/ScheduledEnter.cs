#nullable enable

using System;

namespace Zensavex.Application.Services;

/// <summary>
/// A one-shot, in-app "enter this terminal tab after a delay" countdown. It is the common step behind
/// both the user-set terminal reminder (<c>terminal reminder set</c>) and the automation
/// <c>terminal.remind</c> node, so the two share one countdown path.
///
/// <para>Local time only: the delay is measured against this machine's UTC clock. No network, no middle
/// server, no calendar, and nothing is entered in the background — the countdown advances while the app
/// is running. Times are UTC throughout. It is never persisted; schedules do not survive an app restart.</para>
/// </summary>
public sealed record ScheduledEnter(string Directory, string TabKey, DateTime DueUtc, DateTime ArmedAtUtc);
