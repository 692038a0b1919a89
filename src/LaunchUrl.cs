/*
 * Turns a launch URL string into a place id, ticket, year and job id, with year defaulting to
 * "2020" and the others to empty strings. It removes surrounding quotes and one of two scheme
 * prefixes, unescapes the rest, and then reads it either as key=value pairs or as plus-separated
 * positional fields.
 */
namespace BriveLix;

internal readonly record struct LaunchUrl(string PlaceId, string Ticket, string Year, string JobId)
{
    public static LaunchUrl Parse(string url)
    {
        var placeId = "";
        var ticket = "";
        var year = "2020";
        var jobId = "";
        if (string.IsNullOrWhiteSpace(url))
        {
            return new LaunchUrl(placeId, ticket, year, jobId);
        }
        try
        {
            var s = url.Trim();
            // The length check means a lone '"' is left as it is; only a matching pair of outer
            // quotes is removed.
            if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            {
                s = s[1..^1];
            }
            if (s.StartsWith("dalratra://", StringComparison.OrdinalIgnoreCase))
            {
                s = s["dalratra://".Length..];
            }
            else if (s.StartsWith("bbclient://", StringComparison.OrdinalIgnoreCase))
            {
                s = s["bbclient://".Length..];
            }
            // Unescaping happens after the prefix is removed, so an encoded "%3D" turns into '='
            // and pushes the input into the key=value branch below.
            s = Uri.UnescapeDataString(s);
            if (s.Contains('?') || s.Contains('=') || s.Contains('&'))
            {
                var q = s.IndexOf('?');
                // With no '?', the whole string is treated as the query, so "placeid=1&ticket=x"
                // parses the same as "?placeid=1&ticket=x".
                var qs = q < 0 ? s : s[(q + 1)..];
                foreach (var pair in qs.Split('&'))
                {
                    // Splitting into at most 2 parts keeps any later '=' inside the value. Pairs
                    // with no '=' at all are skipped.
                    var kv = pair.Split('=', 2);
                    if (kv.Length != 2)
                    {
                        continue;
                    }
                    var key = kv[0].Trim().ToLowerInvariant();
                    var value = kv[1].Trim();
                    // Keys are compared in lower case, and a repeated key keeps its last value.
                    if (key is "place" or "placeid")
                    {
                        placeId = value;
                    }
                    else if (key == "ticket")
                    {
                        ticket = value;
                    }
                    else if (key == "year")
                    {
                        year = value;
                    }
                    else if (key is "jobid" or "gameid" or "guid")
                    {
                        jobId = value;
                    }
                }
            }
            else
            {
                // For example, "123+abc+2021+xyz" gives place 123, ticket abc, year 2021 and job
                // xyz, and any fifth part is ignored. Empty entries are dropped, so "123++2021"
                // puts 2021 into the ticket.
                var parts = s.Split('+', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 1)
                {
                    placeId = parts[0].Trim();
                }
                if (parts.Length >= 2)
                {
                    ticket = parts[1].Trim();
                }
                if (parts.Length >= 3)
                {
                    year = parts[2].Trim();
                }
                if (parts.Length >= 4)
                {
                    jobId = parts[3].Trim();
                }
            }
        }
        catch
        {
        }
        // If an exception is thrown, the fields already assigned are kept and the rest keep their
        // defaults.
        return new LaunchUrl(placeId, ticket, year, jobId);
    }
}
