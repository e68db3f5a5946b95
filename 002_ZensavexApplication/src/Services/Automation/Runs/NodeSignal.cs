/*
 * Pairs a run input with optional timer, expectation and question values, each null unless given.
 */
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

internal sealed record NodeSignal(
    RunInput Input,
    RunTimer? Timer = null,
    RunExpectation? Expectation = null,
    RunQuestion? Question = null);
