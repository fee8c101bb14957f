using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelveNia
{
    // Bahasa Melayu for the UI. English is the source language, and the pack maps exact English
    // texts to their Malay. A key containing {0}/{1} is a pattern.
    // `//` keys are reviewers' notes beside the text they are about.
    //
    // Delete a string and the same English comes back.
    public static class Loc
    {
        private static bool _active;

        public static readonly (string Code, string Name)[] Languages =
        {
            ("en", "English"),
            ("ms", "Bahasa Melayu"),
        };

        private static readonly string SettingFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveNia", "language.txt");

        public static string Current { get; private set; } = "en";

        public static string Saved
        {
            get
            {
                try
                {
                    // Anything other than "ms", or a read failure, means English.
                    return File.Exists(SettingFile) && File.ReadAllText(SettingFile).Trim() == "ms" ? "ms" : "en";
                }
                catch { return "en"; }
            }
        }

        public static void Save(string code)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingFile)!);
                File.WriteAllText(SettingFile, code == "ms" ? "ms" : "en");
            }
            catch { }
        }

        public static CultureInfo DateCulture => Current == "ms" ? CultureInfo.GetCultureInfo("ms-MY") : CultureInfo.CurrentCulture;

        private static readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<(string Key, Regex Re, string Format, int Literal)> Patterns = new List<(string, Regex, string, int)>();
        private static readonly DependencyPropertyDescriptor TextDescriptor =
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

        // Exempts a string that is data (an account name, a filename) from translation.
        public static readonly DependencyProperty NoTranslateProperty =
            DependencyProperty.RegisterAttached("NoTranslate", typeof(bool), typeof(Loc), new PropertyMetadata(false));

        public static void Init()
        {
            if (Saved != "ms") return;
            Load(Path.Combine(AppContext.BaseDirectory, "locales", "ms.json"));
        }

        // Loads a pack and switches to it for good.
        public static bool Load(string file)
        {
            if (_active) return true;   // already loaded; switching language takes a restart
            try
            {
                if (!File.Exists(file)) return false;
                var pairs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
                if (pairs == null) return false;

                foreach (var (en, ms) in pairs)
                {
                    // An empty Malay value leaves the English in place.
                    if (string.IsNullOrWhiteSpace(ms) || en.StartsWith("//", StringComparison.Ordinal)) continue;
                    // Only single-digit placeholders {0} to {9} make a key a pattern.
                    if (Regex.IsMatch(en, @"\{\d\}")) AddPattern(en, ms);
                    else Exact[en] = ms;
                }
                Patterns.Sort((a, b) => b.Literal.CompareTo(a.Literal));    // most literal text first, so a loose pattern never wins over a closer one
            }
            catch { return false; }

            // Set only after the pack parsed, so a failed load leaves the UI in English.
            Current = "ms";
            _active = true;

            // Every TextBlock as it loads or unloads, and every window's title.
            EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, (RoutedEventHandler)OnTextLoaded);
            EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.UnloadedEvent, (RoutedEventHandler)OnTextUnloaded);

            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                (RoutedEventHandler)((s, _) => { if (s is Window w && Translate(w.Title) is string t) w.Title = t; }));
            return true;
        }

        public static void ApplyTree(DependencyObject root)
        {
            if (!_active) return;
            // Hooks every TextBlock in a tree that was built before the pack was loaded.
            if (root is TextBlock local && !(bool)local.GetValue(HookedProperty))
            {
                local.SetValue(HookedProperty, true);
                TextDescriptor.AddValueChanged(local, OnTextChanged);
                Apply(local);
            }
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) ApplyTree(VisualTreeHelper.GetChild(root, i));
        }

        // The English becomes a regex with one capture per placeholder; the Malay placeholders are
        // renumbered to the order in which they occur in the English.
        private static void AddPattern(string en, string ms)
        {
            string[] parts = Regex.Split(en, @"\{\d\}");
            string regex = "^" + string.Join("(.*?)", parts.Select(Regex.Escape)) + "$";
            // The longest literal piece becomes a cheap substring filter in One, checked before
            // the regex runs. For "Deleted {0} files" the pieces are "Deleted " and " files", so
            // the filter is "Deleted ".
            string gap = parts.OrderByDescending(p => p.Length).First();

            // Captures arrive in the order the placeholders appear in the English. For English
            // "{1} of {0}", order is [1,0], so Malay "{0} daripada {1}" becomes "{1} daripada
            // {0}". A Malay placeholder missing from the English is dropped.
            int[] order = Regex.Matches(en, @"\{(\d)\}").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            string format = Regex.Replace(ms, @"\{(\d)\}", m =>
            {
                int rank = Array.IndexOf(order, int.Parse(m.Groups[1].Value));
                return rank >= 0 ? "{" + rank + "}" : "";
            });

            // Without Singleline, (.*?) would stop at a line break in a multi-line key.
            var options = RegexOptions.Compiled | RegexOptions.CultureInvariant | (en.Contains('\n') ? RegexOptions.Singleline : 0);
            // Literal is the total length of the fixed text; "Deleted {0} files" scores 14.
            Patterns.Add((gap, new Regex(regex, options), format, parts.Sum(p => p.Length)));
        }

        // Exact text first, then the trimmed text, then the patterns; captured parts are translated too.
        private static string One(string text)
        {
            if (Exact.TryGetValue(text, out string? o)) return o;

            // Trim-only difference: keep the surrounding whitespace.
            string core = text.Trim();
            // Only taken when the text has surrounding whitespace; "  Save " keeps its spaces
            // around the Malay.
            if (core.Length > 0 && core.Length != text.Length && Exact.TryGetValue(core, out string? c))
                return text.Replace(core, c);

            foreach (var (gap, re, format, _) in Patterns)
            {
                // A key made only of placeholders has an empty filter and is always tried.
                if (gap.Length > 0 && !text.Contains(gap, StringComparison.Ordinal)) continue;
                var m = re.Match(text);
                if (!m.Success) continue;

                // Each captured value is looked up in Exact, so a captured word with its own entry
                // comes out in Malay too.
                object[] args = m.Groups.Cast<Group>().Skip(1)
                    .Select(g => (object)(Exact.TryGetValue(g.Value, out string? r) ? r : g.Value))
                    .ToArray();
                // A Malay format that string.Format rejects counts as no translation, and the
                // English stays.
                try { return string.Format(format, args); } catch { return null!; }
            }
            return null!;
        }

        private static string Translate(string text)
        {
            // Null means no translation; Tx turns it back into the input.
            if (!_active || string.IsNullOrEmpty(text)) return null!;
            if (One(text) is string hit) return hit;
            if (!text.Contains('\n')) return null!;
            bool changed = false;
            // Lines are translated one by one; empty lines and lines without a match stay as they
            // are.
            var lines = text.Split('\n').Select(line => line.Length > 0 && One(line) is string h ? (changed = true, h).h : line).ToArray();
            return changed ? string.Join("\n", lines) : null!;
        }

        // Translates text set from code; text without a translation comes back unchanged.
        public static string Tx(string text) => Translate(text) ?? text;

        // Marks an element whose text is data, so it is never translated.
        public static T Keep<T>(T element) where T : DependencyObject
        {
            element.SetValue(NoTranslateProperty, true);
            return element;
        }

        private static void OnTextLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBlock tb) || (bool)tb.GetValue(HookedProperty)) return;
            tb.SetValue(HookedProperty, true);
            TextDescriptor.AddValueChanged(tb, OnTextChanged);
            Apply(tb);
        }

        private static void OnTextUnloaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBlock tb) || !(bool)tb.GetValue(HookedProperty)) return;
            // AddValueChanged keeps the TextBlock referenced until it is removed. Clearing Hooked
            // lets a reloaded block be hooked again.
            TextDescriptor.RemoveValueChanged(tb, OnTextChanged);
            tb.SetValue(HookedProperty, false);
        }

        private static void OnTextChanged(object? sender, EventArgs e)
        {
            if (sender is TextBlock tb) Apply(tb);
        }

        private static void Apply(TextBlock tb)
        {
            // With several inlines, setting Text would replace them with a single run and lose
            // their formatting.
            if (tb.Inlines.Count > 1 || (bool)tb.GetValue(NoTranslateProperty)) return;
            string translated = Translate(tb.Text);
            // SetCurrentValue keeps any binding on Text. Setting Text raises OnTextChanged again,
            // and this check ends the cycle when a text translates to itself.
            if (translated != null && translated != tb.Text)
                tb.SetCurrentValue(TextBlock.TextProperty, translated);
        }

        // One TextBlock is hooked once, however many times WPF fires Loaded on it.
        private static readonly DependencyProperty HookedProperty =
            DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(Loc), new PropertyMetadata(false));
    }
}
