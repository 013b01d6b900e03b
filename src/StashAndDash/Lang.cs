/*
 * Looks up interface text by key in an English or a French table and fills its placeholders with
 * string.Format. The language is chosen again on every call from the Language setting, and the
 * system language decides for "auto" or any unknown value. A key missing from the chosen table
 * falls back to English, and a key missing from both is shown as the key itself. Money formats
 * amounts with thousands separators for those messages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StashAndDash;

internal static class Lang
{
    internal static string M(string key, params object[] args)
    {
        // For example, an unknown key "xyz" returns "xyz", while "full" with 2 and 1 returns
        // "Stash full: 2 slots needed, 1 free".
        if (!(French ? FR : EN).TryGetValue(key, out var v) && !EN.TryGetValue(key, out v)) return key;
        // Formatting happens only when arguments are given; a template must get at least one more
        // argument than its highest placeholder index, or string.Format throws.
        return args.Length > 0 ? string.Format(v, args) : v;
    }

    /// <summary>
    /// The invariant culture keeps comma grouping in every locale: 1234567 gives "1,234,567", with
    /// no decimals.
    /// </summary>
    internal static string Money(int v)
        => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    private static bool French
    {
        get
        {
            // Because this is read on every call, a changed setting applies to the next message;
            // null counts as "auto", and " FR " matches after trimming.
            string l = (Plugin.CfgLanguage.Value ?? "auto").Trim().ToLowerInvariant();
            // Any value starting with "fran", such as "francais", selects French.
            if (l == "fr" || l.StartsWith("fran") || l == "french") return true;
            if (l == "en" || l == "english") return false;
            // Any other value, "auto" included, follows the system language.
            return Application.systemLanguage == SystemLanguage.French; // auto
        }
    }

    /// <summary>
    /// "info" takes eleven arguments, {0} to {10}, and "hud" takes four; the dollar sign is literal
    /// text, placed before the amount here and after it in French.
    /// </summary>
    private static readonly Dictionary<string, string> EN = new()
    {
        ["stashed"] = "STASHED: {0}  +${1}",
        ["dropped"] = "MONEY BAG: ${0}",
        ["deathdrop"] = "Your stash spilled: a ${0} bag where you fell",
        ["nothing"] = "Hold a valuable to stash it",
        ["notvaluable"] = "Only valuables go in the stash",
        ["isbag"] = "Already a money bag: carry it to extraction",
        ["toobig"] = "Too bulky for the stash",
        ["full"] = "Stash full: {0} slots needed, {1} free",
        ["blacklisted"] = "This one stays out of the stash",
        ["notlevel"] = "The stash only works in a level",
        ["empty"] = "Your stash is empty",
        ["nobags"] = "No money bags left this level",
        ["busy"] = "Someone else is holding it",
        ["toofar"] = "Too far away",
        ["gone"] = "It's gone",
        ["nohost"] = "The host doesn't have Stash & Dash",
        ["wait"] = "One moment...",
        ["remind"] = "Your stash holds ${0}: drop it here [{1}]",
        ["hud"] = "STASH {0}/{1}   ${2}   BAGS {3}",
        ["hudheld"] = "[{0}] stash {1}: ${2}, {3} slot(s)",
        ["hudhelddeny"] = "{0}: {1}",
        ["info"] = "STASH & DASH\n[{0}] stash the valuable you hold   [{1}] drop the stash as a money bag\nSlots: tiny {2}, small {3}, medium {4}, big {5} (0 = never). Wide and tall valuables never fit.\nYour stash: {6} slots ({7} + {8} per Strength upgrade, max {9}). Bags this level: {10} left.\nAt the end of the level, a stash that wasn't dropped is lost. If you die, it spills as a bag.",
        ["items"] = "In the stash:",
    };

    private static readonly Dictionary<string, string> FR = new()
    {
        ["stashed"] = "PLANQUÉ : {0}  +{1} $",
        ["dropped"] = "SAC D'ARGENT : {0} $",
        ["deathdrop"] = "Ta planque s'est renversée : un sac de {0} $ là où tu es tombé",
        ["nothing"] = "Tiens un objet de valeur pour le planquer",
        ["notvaluable"] = "Seuls les objets de valeur vont dans la planque",
        ["isbag"] = "C'est déjà un sac d'argent : porte-le à l'extraction",
        ["toobig"] = "Trop encombrant pour la planque",
        ["full"] = "Planque pleine : {0} places nécessaires, {1} libres",
        ["blacklisted"] = "Celui-là reste hors de la planque",
        ["notlevel"] = "La planque ne marche que dans un niveau",
        ["empty"] = "Ta planque est vide",
        ["nobags"] = "Plus de sacs d'argent pour ce niveau",
        ["busy"] = "Quelqu'un d'autre le tient",
        ["toofar"] = "Trop loin",
        ["gone"] = "Il n'existe plus",
        ["nohost"] = "L'hôte n'a pas Stash & Dash",
        ["wait"] = "Un instant...",
        ["remind"] = "Ta planque contient {0} $ : dépose-la ici [{1}]",
        ["hud"] = "PLANQUE {0}/{1}   {2} $   SACS {3}",
        ["hudheld"] = "[{0}] planquer {1} : {2} $, {3} place(s)",
        ["hudhelddeny"] = "{0} : {1}",
        ["info"] = "STASH & DASH\n[{0}] planquer l'objet tenu   [{1}] vider la planque en un sac d'argent\nPlaces : minuscule {2}, petit {3}, moyen {4}, grand {5} (0 = jamais). Les objets larges et hauts ne rentrent jamais.\nTa planque : {6} places ({7} + {8} par amélioration de Force, max {9}). Sacs pour ce niveau : {10}.\nÀ la fin du niveau, une planque non vidée est perdue. Si tu meurs, elle se renverse en un sac.",
        ["items"] = "Dans la planque :",
    };
}
