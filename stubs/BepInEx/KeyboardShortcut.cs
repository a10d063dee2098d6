// Stand-in for BepInEx's KeyboardShortcut: a main key plus held modifier keys, read from the
// engine stand-in's Input and stored in the .cfg file as text such as "LeftShift + F9".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers only mean something next to a main key, and repeating one changes nothing.
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? Array.Empty<KeyCode>()
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public static KeyboardShortcut Empty { get { return default(KeyboardShortcut); } }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? Array.Empty<KeyCode>(); } }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", Modifiers.Append(MainKey));
        }

        /// <summary>Reads the text ToString writes. Text naming an unknown key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                string name = part.Trim();
                // Numbers are refused, so only key names written by ToString are accepted.
                if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-'
                    || !Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                    return Empty;
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
        }
    }
}
