/*
 * Infers a country label for an entry by joining its group title, name and tvg id, reducing that
 * text to lowercase ASCII letters and digits separated by single spaces with a space at each end,
 * then returning the first rule whose space-padded marker occurs in it. The padding lets markers
 * match only whole tokens, so " us " hits "us open" but not "russia".
 */
using System.Globalization;
using System.Text;
using PelvaDex.Core.Api;

namespace PelvaDex.Core.Domain;

/// <summary>
/// Best-effort country inference for an item, used to group Live/VOD titles by country when the API
/// exposes no explicit country field. <c>null</c> means the item could not be classified.
/// </summary>
public static class CountryClassifier
{
    // Ordered: the first rule whose marker appears in the padded, accent-stripped lowercase text wins.
    private static readonly (string Country, string[] Markers)[] Rules =
    {
        ("Brazil", new[] { " brazil ", " brasil ", " globo ", " sportv ", " sbt ", " record ", " telecine ", " premiere ", " canal do boi ", " futura ", " brasileirao " }),
        ("Portugal", new[] { " portugal ", " portuguese ", " portugues ", " rtp ", " sic ", " tvi " }),
        ("USA", new[] { " united states ", " usa ", " us ", " american ", " abc ", " nbc ", " cbs ", " fox news ", " cnn us ", " espn us " }),
        ("UK", new[] { " united kingdom ", " uk ", " britain ", " england ", " bbc ", " itv ", " sky uk " }),
        ("Spain", new[] { " spain ", " espana ", " telecinco ", " antena 3 ", " tve " }),
        ("France", new[] { " france ", " francais ", " tf1 ", " france 2 ", " canal plus " }),
        ("Germany", new[] { " germany ", " deutschland ", " zdf ", " ard ", " prosieben " }),
        ("Italy", new[] { " italy ", " italia ", " rai ", " mediaset " }),
        ("Turkey", new[] { " turkey ", " turkiye ", " turkish ", " trt ", " show tv ", " atv " }),
        ("Romania", new[] { " romania ", " romania tv ", " romanian ", " pro tv ", " antena 1 ", " digi 24 " }),
        ("Arabic", new[] { " arab ", " arabic ", " mbc ", " rotana " }),
        ("Latino", new[] { " latino ", " latina ", " latin ", " hispanic " }),
    };

    /// <summary>The inferred country for <paramref name="entry"/>, or <c>null</c> when no rule matches.</summary>
    public static string? LabelFor(EntryItem entry)
    {
        // Example: group "Globo HD|BR" becomes " globo hd br ", which the Brazil rule matches.
        var text = Normalize(string.Join(' ', new[] { entry.GroupTitle, entry.Name, entry.TvgId }.Where(s => !string.IsNullOrEmpty(s))));
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        foreach (var (country, markers) in Rules)
        {
            // Rule order breaks ties. For instance, " rtp usa " yields Portugal, because Portugal
            // is checked before USA.
            if (markers.Any(text.Contains))
            {
                return country;
            }
        }

        return null;
    }

    internal static string Normalize(string value)
    {
        var stripped = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, so dropping the
        // marks turns "Brasileirão" into "brasileirao".
        foreach (var ch in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                stripped.Append(char.ToLowerInvariant(ch));
            }
        }

        // The leading space makes the builder[^1] check below safe and pads the first token.
        var builder = new StringBuilder(" ");
        foreach (var ch in stripped.ToString())
        {
            // Anything else, including non-Latin letters, acts as a separator, so Arabic or
            // Cyrillic text contributes no tokens.
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9'))
            {
                builder.Append(ch);
            }
            else if (builder[^1] != ' ')
            {
                // Only one space is added per run of separators, so "a -- b" becomes " a b ".
                builder.Append(' ');
            }
        }

        // Empty input yields " ", which LabelFor treats as blank and returns null.
        if (builder[^1] != ' ')
        {
            builder.Append(' ');
        }

        return builder.ToString();
    }
}
