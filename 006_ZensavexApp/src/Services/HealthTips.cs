using System.Collections.Generic;

namespace Zensavex.App.Services;

/// <summary>
/// The walk-away suggestions the break card rotates through: short, doable without the screen, and
/// free of streaks and scoring. The bank stays small and honest: padding it with empty encouragement
/// is exactly what this list exists to avoid.
/// </summary>
internal static class HealthTips
{
    /// <summary>
    /// The list order does not matter; HealthTipPicker chooses at random.
    /// </summary>
    internal static readonly IReadOnlyList<string> All =
    [
        "Stand up and walk to another room. Take nothing with you.",
        "Look at something at least 6 metres away for 20 seconds. Do it three times.",
        "Refill your water and drink a full glass before you sit back down.",
        "Roll your shoulders backwards ten times, then turn your head slowly left and right.",
        "Step outside, or open a window and take ten slow breaths.",
        "Stretch your wrists: palms together in front of your chest, then fingers pointing down.",
        "Ten squats or ten push-ups. It's over in a minute.",
        "Make a drink you have to wait for, and stand while it brews.",
        "Write down, on paper, the one thing you'll do when you sit back down.",
        "Tidy exactly one thing on your desk. Just one.",
        "Close your eyes and cover them with your palms for 30 seconds.",
        "Walk up and down a flight of stairs twice.",
        "Sit up straight, plant both feet, and notice where your shoulders had crept to.",
        "Look out of a window and find three things you'd never noticed before.",
        "Reply to that message you've been meaning to answer.",
        "Put the phone down too. This break isn't for a screen.",
    ];
}
