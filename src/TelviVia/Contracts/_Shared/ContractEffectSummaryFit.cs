/*
 * Fits a list of short effect descriptions into a character budget. Fit builds a ", "-joined
 * summary from a list of items and drops items from the end behind a "+N MORE" counter. Shorten
 * later re-fits such a summary into a narrower width: it reads an existing counter back into the
 * hidden count, and as a last resort it shortens the first item through Cut. Lengths are counted
 * in chars, and counts are printed with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviVia.Contracts._Shared;

internal static class ContractEffectSummaryFit
{
    private const string Separator = ", ";
    private const string More = " MORE";
    internal static string Fit(IReadOnlyList<string> items, int maxLength)
    {
        int count = items.Count;
        if (count == 0) return string.Empty;
        // Starts at minus one separator, so adding a separator plus an item for each of the n
        // items counts only n-1 separators. For "A", "BB", "CCC" the total is -2 + 3 + 4 + 5 = 10.
        int total = -Separator.Length;
        for (int i = 0; i < count; i++) total += Separator.Length + items[i].Length;
        if (total <= maxLength) return Join(items, count, 0, total);
        // Drops items from the end one at a time and prices ", +N MORE" for the dropped ones. With
        // the list above and maxLength 8, two items give 5 + 2 + 1 + 1 + 5 = 14 and one item gives
        // 1 + 2 + 1 + 1 + 5 = 10, so neither fits.
        for (int shown = count - 1; shown >= 1; shown--)
        {
            total -= Separator.Length + items[shown].Length;
            int rest = count - shown;
            int length = total + Separator.Length + 1 + Digits(rest) + More.Length;
            if (length <= maxLength) return Join(items, shown, rest, length);
        }

        // Reached when not even one item fits beside the counter. This notice is returned without
        // being checked against maxLength, so the example above returns "+3 MORE".
        return "+" + count.ToString(CultureInfo.InvariantCulture) + More;
    }
    // Re-fits a summary into a narrower width. A trailing "+N MORE" item is folded into
    // the hidden count before items are dropped or shortened.
    internal static string Shorten(string summary, int width, bool more)
    {
        if (string.IsNullOrWhiteSpace(summary)) return string.Empty;
        if (summary.Length <= width) return summary;
        string[] items = summary.Split(new[] { Separator }, StringSplitOptions.None);
        int count = items.Length;
        int hidden = 0;
        string last = items[count - 1];
        // Accepts only a last item shaped "+digits MORE". NumberStyles.None rejects signs and
        // spaces, and the bound keeps hidden plus the visible count from overflowing when they are
        // added for the notice.
        if (last.Length > 1 + More.Length && last[0] == '+'
            && last.EndsWith(More, StringComparison.Ordinal)
            && int.TryParse(last.AsSpan(1, last.Length - 1 - More.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out int parsed) && parsed <= int.MaxValue - (count - 1))
        {
            hidden = parsed;
            count--;
        }
        // A summary holding only the counter has no items left to show.
        if (count == 0) return string.Empty;
        int total = -Separator.Length;
        for (int i = 0; i < count; i++) total += Separator.Length + items[i].Length;
        // The first pass tries every item, with a tail only for the folded hidden count. Each
        // later pass removes one more item from the running total.
        for (int take = count; take >= 1; take--)
        {
            if (take < count) total -= Separator.Length + items[take].Length;
            string tail = Tail(count - take + hidden, more);
            if (total + tail.Length <= width) return Join(items, take) + tail;
        }

        // No whole item fits, so the first item is shortened to leave room for a tail counting the
        // rest. Failing that, it is shortened to the full width with no tail.
        string all = Tail(count - 1 + hidden, more);
        string cut = Cut(items[0], width - all.Length);
        if (cut != null) return cut + all;
        if (all.Length > 0 && (cut = Cut(items[0], width)) != null) return cut;
        string notice = "+" + (count + hidden).ToString(CultureInfo.InvariantCulture) + More;
        return notice.Length <= width ? notice : string.Empty;
    }
    private static string Tail(int rest, bool more)
    {
        // With more set the tail reads ", +3 MORE", otherwise the compact " +3". A count of zero
        // or less gives no tail.
        if (rest <= 0) return string.Empty;
        string count = rest.ToString(CultureInfo.InvariantCulture);
        return more ? Separator + "+" + count + More : " +" + count;
    }
    // Fits one item into the given room: drops a label prefix, then whole trailing words,
    // then truncates with a period. Text holding digits is never split.
    private static string Cut(string item, int room)
    {
        if (room < 1) return null;
        if (item.Length <= room) return item;
        int prefix = item.IndexOf(": ", StringComparison.Ordinal);
        // A label before ": " is dropped only if it holds no digits. For example, "Reward: Big
        // bonus cash" with room 9 becomes "Big bonus cash", and the word loop then drops "cash" to
        // give "Big bonus".
        if (prefix > 0 && prefix + 2 < item.Length && !HasDigit(item, 0, prefix))
        {
            item = item.Substring(prefix + 2);
            if (item.Length <= room) return item;
        }

        int end = item.Length;
        while (end > room)
        {
            int space = item.LastIndexOf(' ', end - 1);
            // Stops before removing a word that holds digits, or when the only space left is at
            // the start.
            if (space <= 0 || HasDigit(item, space + 1, end)) break;
            end = space;
        }

        if (end <= room) return item.Substring(0, end);
        // Truncation would cut through the text in [room-1, end), where the period goes. Digits
        // there make the item unfit rather than show a wrong number.
        if (room < 2 || HasDigit(item, room - 1, end)) return null;
        // Keeps room - 1 chars so the period brings the result to at most room. For example,
        // "Overtime" has no space to break at, so with room 5 it becomes "Over.".
        string shortened = item.Substring(0, room - 1).TrimEnd();
        return shortened.Length == 0 ? null : shortened + ".";
    }
    private static bool HasDigit(string text, int start, int end)
    {
        for (int i = start; i < end; i++) if (char.IsDigit(text[i])) return true;
        return false;
    }
    private static string Join(IReadOnlyList<string> items, int take, int rest, int length)
    {
        // length is the exact output size computed by Fit and is used as the builder's capacity.
        StringBuilder text = new StringBuilder(length);
        for (int i = 0; i < take; i++)
        {
            if (i > 0) text.Append(Separator);
            text.Append(items[i]);
        }

        if (rest > 0)
        {
            text.Append(Separator).Append('+')
                .Append(rest.ToString(CultureInfo.InvariantCulture)).Append(More);
        }

        return text.ToString();
    }
    private static string Join(string[] items, int take)
    {
        return string.Join(Separator, items, 0, take);
    }
    private static int Digits(int value)
    {
        // Counts the decimal digits of the counter. Digits(12) is 2, and any value below 10,
        // including 0, gives 1.
        int digits = 1;
        while (value >= 10)
        {
            value /= 10;
            digits++;
        }
        return digits;
    }
}
