/*
 * Builds item description text with <style> tags, wrapping strings in named styles and formatting
 * numbers in the invariant culture. The Stack overloads add a " (… per stack)" suffix, or nothing
 * when the value lies within hideThreshold of zero. One overload can instead follow the user's
 * stacking-type template, read from StackFixPlugin settings. The Items helpers format several
 * values and join them with slashes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StackFix.Utils;

static class ItD
{
    public static string Damage(string desc) => $"<style=cIsDamage>{desc}</style>";
    public static string Healing(string desc) => $"<style=cIsHealing>{desc}</style>";
    /// <summary>
    /// Shares the cIsHealing style with Healing; Danger, Death and ItemRed below share cDeath, and
    /// ItemYellow shares cShrine with Shrine.
    /// </summary>
    public static string ItemGreen(string desc) => $"<style=cIsHealing>{desc}</style>";
    public static string Utility(string desc) => $"<style=cIsUtility>{desc}</style>";
    /// <summary>
    /// Formats through V and then wraps, so Utility(2.5f) gives
    /// "&lt;style=cIsUtility&gt;2.5&lt;/style&gt;".
    /// </summary>
    public static string Utility(float value) => Utility(V(value));
    public static string Health(string desc) => $"<style=cIsHealth>{desc}</style>";
    /// <summary>
    /// With the default format, 20 gives " &lt;style=cStack&gt;(+20 per stack)&lt;/style&gt;" and
    /// -5 gives "(-5 per stack)". A value such as 0.05 falls inside the 0.1 threshold and yields an
    /// empty string, so callers can always append the result.
    /// </summary>
    public static string Stack(float value, string format = "{0:+0;-0}", float hideThreshold = 0.1f) =>
        value.AboutEquals(0.0f, hideThreshold)
            ? ""
            : $" <style=cStack>({string.Format(CultureInfo.InvariantCulture, format, value)} per stack)</style>";
    public static string Stack(string desc) => $"<style=cStack>{desc}</style>";

    /// <summary>
    /// Like Stack above, unless "Display Non-Vanilla Stacking Types" is on and type differs from
    /// vanillaType (none means the game does not stack this value). Then the text follows the
    /// "Stacking Type Display Format" template: {N} is the formatted number, {TL}, {TU} and {TC}
    /// the type in lower case, upper case and capitalised, so "({N} per stack, {TL})" gives
    /// " (+20% per stack, linear)".
    /// </summary>
    public static string Stack(float value, ItemStacking.Type type, string format = "{0:+0;-0}", ItemStacking.Type? vanillaType = null, float hideThreshold = 0.1f)
    {
        // Falls back to the plain suffix when the display setting is off, when the type matches
        // the vanilla one, or when the value is hidden. A null vanillaType never equals type, so
        // in that case a non-zero value always shows its type.
        if (!StackFixPlugin.ShowStackingType.Value || type == vanillaType || value.AboutEquals(0.0f, hideThreshold))
        {
            return Stack(value, format, hideThreshold);
        }

        // The enum member name is used as written, so NEGATIVE_RECIPROCAL gives
        // "negative_reciprocal" for {TL}.
        string typeName = type.ToString();
        // Each placeholder is replaced wherever it occurs in the template. Placeholders that are
        // missing from the template are simply left out of the result.
        string text = StackFixPlugin.StackingFormat.Value
            .Replace("{N}", string.Format(CultureInfo.InvariantCulture, format, value))
            .Replace("{TL}", typeName.ToLower())
            .Replace("{TU}", typeName.ToUpper())
            .Replace("{TC}", typeName.ToCapital());
        return $" <style=cStack>{text}</style>";
    }

    /// <summary>
    /// Maps the setting's own enum to ItemStacking.Type by member name, then casts the result to
    /// the nullable form so it can be compared with type.
    /// </summary>
    public static string Stack<TEnum>(float value, ItemStacking.Type type, string format, TEnum vanillaType, float hideThreshold = 0.1f) where TEnum : struct, Enum =>
        Stack(value, type, format, (ItemStacking.Type?)ItemStacking.FromEnum(vanillaType), hideThreshold);
    public static string Mono(string desc) => $"<style=cMono>{desc}</style>";
    public static string Death(string desc) => $"<style=cDeath>{desc}</style>";
    public static string Danger(string desc) => $"<style=cDeath>{desc}</style>";
    public static string ItemRed(string desc) => $"<style=cDeath>{desc}</style>";
    public static string UserSetting(string desc) => $"<style=cUserSetting>{desc}</style>";
    public static string Artifact(string desc) => $"<style=cArtifact>{desc}</style>";
    public static string Sub(string desc) => $"<style=cSub>{desc}</style>";
    public static string Event(string desc) => $"<style=cEvent>{desc}</style>";
    public static string WorldEvent(string desc) => $"<style=cWorldEvent>{desc}</style>";
    public static string KeywordName(string desc) => $"<style=cKeywordName>{desc}</style>";
    public static string Shrine(string desc) => $"<style=cShrine>{desc}</style>";
    public static string ItemYellow(string desc) => $"<style=cShrine>{desc}</style>";

    /// <summary>
    /// The plain number, with no style tag, in invariant culture; a null format gives "{0}".
    /// </summary>
    public static string V<T>(T value, string? format = null) => string.Format(CultureInfo.InvariantCulture, format ?? "{0}", value);

    /// <summary>
    /// Values come in the order white, green, red, yellow, and any value within the threshold is
    /// dropped. When every value is dropped, the result is an empty string.
    /// </summary>
    public static string ItemsWGRY(float white, float green, float red, float yellow, string format = "{0:+0;-0}", float hideThreshold = 0.1f) =>
        string.Join("/", FilterAndFormatValues([white, green, red, yellow], format, hideThreshold));
    public static string ItemsWGR(float white, float green, float red, string format = "{0:+0;-0}", float hideThreshold = 0.1f) =>
        string.Join("/", FilterAndFormatValues([white, green, red], format, hideThreshold));
    public static string ItemsGRY(float green, float red, float yellow, string format = "{0:+0;-0}", float hideThreshold = 0.1f) =>
        string.Join("/", FilterAndFormatValues([green, red, yellow], format, hideThreshold));
    public static string ItemsGR(float green, float red, string format = "{0:+0;-0}", float hideThreshold = 0.1f) =>
        string.Join("/", FilterAndFormatValues([green, red], format, hideThreshold));

    /// <summary>
    /// Filters first and then formats, so ItemsWGR(10, 0, 30) gives "+10/+30" with no empty slot in
    /// the list.
    /// </summary>
    private static IEnumerable<string> FilterAndFormatValues(float[] values, string format, float hideThreshold) =>
        values.Where(v => !v.AboutEquals(0.0f, hideThreshold)).Select(v => string.Format(format, v));
}
