using System.Globalization;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class WildCensus
{
    /// <summary>
    /// Sets the <c>Name=value</c> dials on the census's baseline rules: each name a
    /// <see cref="HomesteadRules"/> field (any case), each value read as the field reads - a whole
    /// number, a number, open/shut (true/false) or a border's name - and the whole set clamped.
    /// Returns what is wrong with the first word that cannot be set, with nothing changed; null
    /// when every word was set.
    /// </summary>
    private static string? SetDials(IReadOnlyList<string> words)
    {
        HomesteadRules next = Baseline with { };
        foreach (string word in words)
        {
            int eq = word.IndexOf('=');
            string name = word[..eq], text = word[(eq + 1)..];
            var property = typeof(HomesteadRules).GetProperty(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (property is null || !property.CanWrite)
                return $"no dial called {name}";
            object? value = property.PropertyType switch
            {
                var t when t == typeof(int) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null,
                var t when t == typeof(double) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null,
                var t when t == typeof(float) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : null,
                var t when t == typeof(bool) => text.ToLowerInvariant() switch
                {
                    "true" or "open" or "on" or "1" => true,
                    "false" or "shut" or "off" or "0" => false,
                    _ => null,
                },
                var t when t.IsEnum => Enum.TryParse(t, text, ignoreCase: true, out object? e) ? e : null,
                _ => null,
            };
            if (value is null)
                return $"{property.Name} cannot be set to {text}";
            property.SetValue(next, value);
        }
        Baseline = next.Clamped();
        return null;
    }
}
