/*
 * Sorts items into three priority lists by paragraph index: a visible band starting at the
 * viewport top and capped at five paragraphs, a nearby band reaching three times the visible count
 * on each side, and everything else. The sentence overload passes ParagraphIndex as the selector
 * to the generic overload. All three keys are present in every returned dictionary, even for empty
 * input, and each list keeps the input order.
 */
using NxNlp.Translation;
using NxReader.Core.Services.Translation;

namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Groups sentences by their distance from the current viewport.
/// </summary>
public static class ViewportPriorityGrouper
{
    public const int VisiblePriority = 0;
    public const int NearbyPriority = 1;
    public const int RestPriority = 2;

    internal const int MaxVisibleParagraphs = 5;

    /// <summary>
    /// Splits sentences into three translation lanes:
    /// 0 = visible, 1 = nearby window around the visible region, 2 = remaining.
    /// </summary>
    public static Dictionary<int, List<SentenceInfo>> Group(
        IReadOnlyList<SentenceInfo> sentences,
        ViewportRange viewport,
        int totalParagraphs)
    {
        return Group(
            sentences,
            sentence => sentence.ParagraphIndex,
            viewport,
            totalParagraphs);
    }

    /// <summary>
    /// Generic overload so the same layout can be reused for sentence translation and
    /// paragraph-level word annotation work.
    /// </summary>
    public static Dictionary<int, List<T>> Group<T>(
        IReadOnlyList<T> items,
        Func<T, int> paragraphIndexSelector,
        ViewportRange viewport,
        int totalParagraphs)
    {
        if (items.Count == 0)
        {
            return new Dictionary<int, List<T>>
            {
                [VisiblePriority] = [],
                [NearbyPriority] = [],
                [RestPriority] = [],
            };
        }

        // If totalParagraphs is zero or negative this stays 0, so the clamps below still have a
        // valid range.
        var maxParaIdx = Math.Max(0, totalParagraphs - 1);
        var topParaIdx = Math.Clamp(viewport.TopParaIdx, 0, maxParaIdx);
        // Clamping the bottom to at least the top turns an inverted viewport into a one-paragraph
        // visible band.
        var bottomParaIdx = Math.Clamp(viewport.BottomParaIdx, topParaIdx, maxParaIdx);

        // Example: top 10, bottom 20 spans 11 paragraphs, which exceeds 5, so visibleEnd becomes
        // 14.
        var visibleEnd = bottomParaIdx - topParaIdx + 1 > MaxVisibleParagraphs
            ? Math.Min(topParaIdx + MaxVisibleParagraphs - 1, maxParaIdx)
            : bottomParaIdx;
        var visibleCount = visibleEnd - topParaIdx + 1;
        // Continuing the example: visibleCount 5 gives radius 15, so nearby covers paragraphs 0 to
        // 29 (10 - 15 clamps to 0, and 14 + 15 = 29).
        var nearbyRadius = visibleCount * 3;
        var nearbyStart = Math.Max(0, topParaIdx - nearbyRadius);
        var nearbyEnd = Math.Min(maxParaIdx, visibleEnd + nearbyRadius);

        var groups = new Dictionary<int, List<T>>
        {
            [VisiblePriority] = [],
            [NearbyPriority] = [],
            [RestPriority] = [],
        };

        foreach (var item in items)
        {
            var paraIdx = paragraphIndexSelector(item);
            // Indices outside both ranges, including ones beyond totalParagraphs, go to the rest
            // lane.
            if (paraIdx >= topParaIdx && paraIdx <= visibleEnd)
                groups[VisiblePriority].Add(item);
            else if (paraIdx >= nearbyStart && paraIdx <= nearbyEnd)
                groups[NearbyPriority].Add(item);
            else
                groups[RestPriority].Add(item);
        }

        return groups;
    }
}
