/*
 * Parses text into a Module value ignoring case, returning null instead of throwing on failure.
 */
using RestNet.Core;

namespace RestNet.Helper;

using System;

public class EnumHelper
{
    public static Module? ParseModule(string input)
    {
        if (Enum.TryParse(typeof(Module), input, ignoreCase: true, out var result))
        {
            return (Module)result;
        }

        return null;
    }
}
