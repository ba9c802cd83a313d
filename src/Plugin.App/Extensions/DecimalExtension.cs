/*
 * Converts a money amount to whole hundredths via text parsing.
 */
using System;

namespace Plugin.App.Extensions;

public static class DecimalExtension
{
    public static long toTiins(this decimal value) => (Math.Round(value, 2) * 100m).TryToUInt32Parse();
}
