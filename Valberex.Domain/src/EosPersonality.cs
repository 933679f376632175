/*
 * Records up to three quiz answers, each 0 to 2, and maps a complete set to a recommended element.
 * Answer enforces question order by rebuilding through the validating constructor. Recommend adds
 * up one score row per answer, and ResolveTie picks the highest total, favouring elements that
 * come earlier in the fixed order.
 */
using System.Text.Json.Serialization;

namespace Valberex.Domain;

public sealed class EosPersonality
{
    public const int CurrentAlgorithmVersion = 1;
    public int AlgorithmVersion { get; }
    public IReadOnlyList<int> Answers { get; }
    /// <summary>
    /// Both derived properties are excluded from JSON, so only the version and the answers are
    /// stored.
    /// </summary>
    [JsonIgnore] public bool IsComplete => Answers.Count == 3;
    [JsonIgnore] public Element? RecommendedElement => IsComplete ? Recommend(Answers) : null;

    public EosPersonality(IReadOnlyList<int>? answers = null, int algorithmVersion = CurrentAlgorithmVersion)
    {
        if (algorithmVersion != CurrentAlgorithmVersion) throw new ArgumentOutOfRangeException(nameof(algorithmVersion));
        var sequence = answers?.ToArray() ?? [];
        if (sequence.Length > 3 || sequence.Any(a => a is < 0 or > 2))
            throw new ArgumentException("Invalid personality answers.", nameof(answers));
        Answers = Array.AsReadOnly(sequence);
        AlgorithmVersion = algorithmVersion;
    }

    /// <summary>
    /// expectedQuestion must equal the number of answers so far, which rejects stale or repeated
    /// submissions. An out-of-range answer is rejected by the constructor.
    /// </summary>
    public EosPersonality Answer(int expectedQuestion, int answer)
    {
        if (expectedQuestion != Answers.Count || IsComplete) throw new InvalidOperationException("Personality question is no longer current.");
        return new(Answers.Append(answer).ToArray(), AlgorithmVersion);
    }

    public static Element Recommend(IReadOnlyList<int> answers)
    {
        if (answers.Count != 3 || answers.Any(a => a is < 0 or > 2))
            throw new ArgumentException("Three valid answers are required.", nameof(answers));
        // Fire, Earth, Air, Water, Ether.
        int[][][] table =
        [
            [[3,0,1,0,0],[0,1,0,0,3],[0,1,0,4,0]],
            [[1,0,4,0,0],[0,0,0,1,4],[0,4,0,3,0]],
            [[4,1,0,0,0],[0,0,4,0,2],[0,4,0,3,0]]
        ];
        var scores = new int[5];
        // For example, answers [1,1,1] sum [0,1,0,0,3] + [0,0,0,1,4] + [0,0,4,0,2] = [0,1,4,1,9],
        // which gives Ether.
        for (var q = 0; q < 3; q++)
            for (var e = 0; e < 5; e++) scores[e] += table[q][answers[q]][e];
        return ResolveTie(scores);
    }

    public static Element ResolveTie(IReadOnlyList<int> scores)
    {
        if (scores.Count != 5 || scores.Any(s => s < 0)) throw new ArgumentException("Five nonnegative scores are required.", nameof(scores));
        Element[] order = [Element.Fire, Element.Earth, Element.Air, Element.Water, Element.Ether];
        var highest = scores.Max();
        // First returns the earliest index holding the maximum, so a tie between Fire and Air
        // resolves to Fire.
        return order[Enumerable.Range(0, 5).First(i => scores[i] == highest)];
    }
}
