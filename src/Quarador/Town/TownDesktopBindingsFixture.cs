/*
 * Checks the default key bindings at runtime by calling TownPrototype's private static
 * DefaultBindings through reflection. It reads the public string-array fields actions and keys
 * from the returned object and throws on the first failed rule. The rules are matching lengths, no
 * key reused, and at least 14 actions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Quarador.Town
{
    public static class TownDesktopBindingsFixture
    {
        public static void Validate()
        {
            MethodInfo method = typeof(TownPrototype).GetMethod("DefaultBindings", BindingFlags.NonPublic | BindingFlags.Static);
            if (method == null)
            {
                throw new Exception("DefaultBindings missing");
            }
            // DefaultBindings is invoked as a static method with no arguments, and its result must
            // have public fields named actions and keys holding string arrays.
            object value = method.Invoke(null, null);
            string[] actions = (string[])value.GetType().GetField("actions").GetValue(value);
            string[] keys = (string[])value.GetType().GetField("keys").GetValue(value);
            if (actions.Length != keys.Length)
            {
                throw new Exception("Binding action/key length mismatch");
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One keys entry can hold several comma-separated keys, so each piece is trimmed and
            // checked against every key seen so far, across all actions.
            foreach (string group in keys)
            {
                foreach (string key in group.Split(','))
                {
                    // Matching ignores case, so "Q" and "q" collide, and a blank piece counts as a
                    // key too, so two empty entries also collide.
                    if (!seen.Add(key.Trim()))
                    {
                        throw new Exception("Duplicate default binding: " + key);
                    }
                }
            }
            if (actions.Length < 14)
            {
                throw new Exception("Expected full desktop binding set");
            }
        }
    }
}
