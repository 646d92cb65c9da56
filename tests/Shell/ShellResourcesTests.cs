/*
 * Walks the Shell's source tree and the assemblies in the test output folder, collects every
 * resource key, default style and resource path that is referred to but not found, and fails with
 * that list. Regular expressions pull definitions and references out of the XAML and C# texts.
 * Keys maps each x:Key to its first offset, BuiltResources maps each assembly name to the names in
 * its WPF resources, and CheckResource matches a path or pattern against those names.
 * RepositoryRoot climbs to the folder holding the solution file, and paths in the messages are
 * relative to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Shell
{
    /// <summary>
    /// The Shell's screens look their styles, templates and images up by key and by pack URI, which
    /// only fails when WPF runs. This reads the Shell's XAML and code, and the resources of the built
    /// assemblies, without starting WPF.
    /// </summary>
    public class ShellResourcesTests
    {
        /// <summary>
        /// Assembly assumed for a URI without a ;component part; its resources must have been found
        /// for the test to pass.
        /// </summary>
        private const string ApplicationAssembly = "RalmeVex";

        private static readonly Regex KeyDefinition = new Regex(@"x:Key=""([^""]+)""");
        /// <summary>
        /// Matches {StaticResource K} and {DynamicResource ResourceKey=K}; a key containing spaces,
        /// commas or braces, or followed by more arguments, does not match and so is not checked.
        /// </summary>
        private static readonly Regex XamlLookup = new Regex(@"\{(?:StaticResource|DynamicResource)\s+(?:ResourceKey=)?([^\s,{}]+)\s*\}");
        /// <summary>
        /// Only a string literal argument is checked, for both FindResource and TryFindResource.
        /// </summary>
        private static readonly Regex CodeLookup = new Regex(@"(?:Try)?FindResource\(\s*""([^""]+)""\s*\)");
        private static readonly Regex MergedSource = new Regex(@"<ResourceDictionary\s+Source=""([^""]+)""");
        private static readonly Regex DefaultStyleKey = new Regex(@"DefaultStyleKeyProperty\.OverrideMetadata\(\s*typeof\((\w+)\)");
        private static readonly Regex StyleTarget = new Regex(@"<Style\s+TargetType=""\{x:Type\s+\w+:(\w+)\}""");
        /// <summary>
        /// Group 1 is the optional assembly name before ;component/, group 2 the path up to the
        /// next quote.
        /// </summary>
        private static readonly Regex PackUri = new Regex(@"pack://application:,,,/(?:([^;/""]+);component/)?([^""]+)");
        /// <summary>
        /// The negative lookahead leaves out values starting with a brace (bindings, markup
        /// extensions) and pack: URIs, which PackUri handles.
        /// </summary>
        private static readonly Regex XamlUri = new Regex(@"\b(?:Source|IconSource|ImageSource)=""(?!\{|pack:)([^""]+)""");

        [Fact]
        public void EveryKeyAndPackUriThatTheShellNamesIsDefined()
        {
            var root = RepositoryRoot();
            var src = Path.Combine(root, "025_Shell", "src");
            var resources = BuiltResources();
            var missing = new List<string>();

            // Keys: a lookup sees the keys of its own file, defined before it, and those of the application.
            var appXaml = Path.Combine(src, "App.xaml");
            // Keys of App.xaml and of each dictionary it merges count for lookups in every file,
            // wherever they are defined.
            var global = new HashSet<string>(Keys(File.ReadAllText(appXaml)).Keys);
            foreach (Match source in MergedSource.Matches(File.ReadAllText(appXaml)))
            {
                // A dictionary that is not there is reported below, with the URIs.
                var merged = Path.Combine(src, source.Groups[1].Value);
                if (File.Exists(merged))
                {
                    global.UnionWith(Keys(File.ReadAllText(merged)).Keys);
                }
            }
            foreach (var xaml in Files(src, "*.xaml"))
            {
                var text = File.ReadAllText(xaml);
                var local = Keys(text);
                foreach (Match lookup in XamlLookup.Matches(text))
                {
                    var key = lookup.Groups[1].Value;
                    // A local key counts only if its first definition starts before the lookup's
                    // offset; a lookup that comes earlier in the file than the key is reported.
                    if (!global.Contains(key) && !(local.ContainsKey(key) && local[key] < lookup.Index))
                    {
                        missing.Add(string.Format("{0}: resource key {1}", Relative(root, xaml), key));
                    }
                }
                foreach (Match uri in XamlUri.Matches(text))
                {
                    var value = uri.Groups[1].Value;
                    // The XAML file's folder relative to src, with forward slashes: for
                    // src/Views/Main.xaml it is Views, so Source="icon.png" becomes
                    // Views/icon.png; a file directly in src gives an empty folder and the value
                    // is used as written.
                    var folder = Path.GetDirectoryName(xaml.Substring(src.Length + 1)).Replace('\\', '/');
                    // A value like /Asm;component/Images/a.png names assembly Asm and path
                    // Images/a.png; a value starting with / but without ;component is taken from
                    // the application's root.
                    var match = Regex.Match(value, @"^/([^;/]+);component/(.+)$");
                    var assembly = match.Success ? match.Groups[1].Value : ApplicationAssembly;
                    var path = match.Success ? match.Groups[2].Value
                        : value.StartsWith("/") ? value.Substring(1) : (folder.Length > 0 ? folder + "/" : "") + value;
                    // Escaped because the path is literal, while CheckResource treats it as a
                    // regular expression.
                    CheckResource(resources, assembly, Regex.Escape(path), Relative(root, xaml) + ": " + value, missing);
                }
            }
            foreach (var code in Files(src, "*.cs"))
            {
                // Main.xaml.cs is paired with Main.xaml, whose keys count for its lookups wherever
                // they are defined, with no order check as for XAML.
                var companion = code.EndsWith(".xaml.cs") ? code.Substring(0, code.Length - 3) : null;
                var local = companion != null && File.Exists(companion) ? Keys(File.ReadAllText(companion)) : new Dictionary<string, int>();
                foreach (Match lookup in CodeLookup.Matches(File.ReadAllText(code)))
                {
                    var key = lookup.Groups[1].Value;
                    if (!global.Contains(key) && !local.ContainsKey(key))
                    {
                        missing.Add(string.Format("{0}: resource key {1}", Relative(root, code), key));
                    }
                }
            }

            // Controls that take their default style from the theme dictionary.
            var themed = new HashSet<string>(StyleTarget.Matches(File.ReadAllText(Path.Combine(src, "Themes", "Generic.xaml"))).Cast<Match>().Select(m => m.Groups[1].Value));
            // Each class overriding DefaultStyleKeyProperty with typeof(X) needs a Style in
            // Generic.xaml targeting {x:Type prefix:X}; only the type name is compared, not the
            // prefix.
            foreach (var code in Files(src, "*.cs"))
            {
                foreach (Match control in DefaultStyleKey.Matches(File.ReadAllText(code)))
                {
                    if (!themed.Contains(control.Groups[1].Value))
                    {
                        missing.Add(string.Format("{0}: default style of {1}", Relative(root, code), control.Groups[1].Value));
                    }
                }
            }

            // Pack URIs, in the code and XAML of every part; a {0} stands for any name.
            foreach (var file in Files(root, "*.cs").Concat(Files(root, "*.xaml")).Where(f => !f.StartsWith(Path.Combine(root, "tests") + Path.DirectorySeparatorChar)))
            {
                foreach (Match uri in PackUri.Matches(File.ReadAllText(file)))
                {
                    var assembly = uri.Groups[1].Success ? uri.Groups[1].Value : ApplicationAssembly;
                    // Escaping turns {0} into \{0}, which is then replaced by [^/]+; for example,
                    // Images/{0}.png matches Images/any.png but not a name inside a further
                    // folder.
                    var pattern = Regex.Replace(Regex.Escape(uri.Groups[2].Value), @"\\\{\d+}", "[^/]+");
                    CheckResource(resources, assembly, pattern, Relative(root, file) + ": " + uri.Value, missing);
                }
            }

            // Required because CheckResource silently skips unknown assemblies; without this, a
            // build missing the application's resources would pass.
            Assert.True(resources.ContainsKey(ApplicationAssembly), "the Shell's resources were not found");
            Assert.True(missing.Count == 0, "Not defined:\n" + string.Join("\n", missing));
        }

        private static void CheckResource(Dictionary<string, HashSet<string>> resources, string assembly, string pattern, string where, List<string> missing)
        {
            HashSet<string> names;
            if (!resources.TryGetValue(assembly, out names))
            {
                // Not in the build.
                return;
            }
            // Compiled XAML is stored as BAML, so Views/Main.xaml is matched against
            // Views/Main.baml; matching also ignores case.
            pattern = Regex.Replace(pattern, @"\\\.xaml$", @"\.baml");
            // Anchored at both ends, so the whole resource name must match.
            if (!names.Any(name => Regex.IsMatch(name, "^" + pattern + "$", RegexOptions.IgnoreCase)))
            {
                missing.Add(where);
            }
        }

        /// <summary>The x:Key of each resource in a XAML text, with where it is defined first.</summary>
        private static Dictionary<string, int> Keys(string xaml)
        {
            var keys = new Dictionary<string, int>();
            foreach (Match key in KeyDefinition.Matches(xaml))
            {
                // Only the first definition is kept, and it is the one the order check in the test
                // compares against.
                if (!keys.ContainsKey(key.Groups[1].Value))
                {
                    keys.Add(key.Groups[1].Value, key.Index);
                }
            }
            return keys;
        }

        /// <summary>
        /// The WPF resources ({assembly}.g.resources) of each assembly built beside the tests,
        /// plug-ins in their folders included.
        /// </summary>
        private static Dictionary<string, HashSet<string>> BuiltResources()
        {
            var resources = new Dictionary<string, HashSet<string>>();
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Subfolders are searched too; for a name seen twice, the first file listed wins, and
            // all .dll files come before any .exe.
            foreach (var file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).Concat(Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories)))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (resources.ContainsKey(name))
                {
                    continue;
                }
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Added before the stream is opened, so an assembly without WPF resources keeps an
                // empty set and its URIs are reported rather than skipped.
                resources.Add(name, names);
                // Loaded for reflection only, so none of its code runs; the WPF resources are a
                // manifest resource named after the file.
                using (var stream = Assembly.ReflectionOnlyLoadFrom(file).GetManifestResourceStream(name + ".g.resources"))
                {
                    if (stream == null)
                    {
                        continue;
                    }
                    using (var reader = new ResourceReader(stream))
                    {
                        var entry = reader.GetEnumerator();
                        while (entry.MoveNext())
                        {
                            // Unescaped so that an escaped name, such as one with %20, compares
                            // equal to the path as written in the source.
                            names.Add(Uri.UnescapeDataString((string)entry.Key));
                        }
                    }
                }
            }
            return resources;
        }

        private static IEnumerable<string> Files(string folder, string pattern)
        {
            // Skips anything under a bin or obj folder, where build output would be scanned
            // alongside the sources.
            return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
                .Where(f => !Regex.IsMatch(f, @"[\\/](bin|obj)[\\/]"));
        }

        private static string Relative(string root, string path)
        {
            return path.Substring(root.Length + 1);
        }

        private static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent folders from the output folder until one holds RalmeVex.sln.
            while (!File.Exists(Path.Combine(folder.FullName, "RalmeVex.sln")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }
    }
}
