/*
 * Turns a typed line into an action on the current view model, or into a text picture of it.
 * Execute picks a handler by the first word, and every command except quit, help, show and screens
 * runs through Run. Paths are resolved by reflection, starting from CurrentViewModel or from
 * screens[N]. They pass through public properties and through [n] indexes into lists. Command
 * tries a public method before an ICommand property. Render walks the object graph within MaxDepth
 * and MaxItems. Messages from TakeMessages come before the text that is returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform.Platform;

namespace Host
{
    /// <summary>The screen as text, and the typed lines that act on it by property path (Tabs[1].Items[0].Title).</summary>
    public partial class HostSession
    {
        /// <summary>
        /// A segment is a name followed by any number of indexes. "Items[0][2]" gives group 1
        /// "Items" and group 2 "[0][2]". Spaces or negative indexes do not match.
        /// </summary>
        static readonly Regex Segment = new Regex(@"^(\w+)((?:\[\d+\])*)$");

        /// <summary>
        /// Counts property levels below the shown object. Entries of a list do not add a level.
        /// </summary>
        public int MaxDepth { get; set; } = 4;

        /// <summary>
        /// The number of entries of one collection printed before the rest is elided.
        /// </summary>
        public int MaxItems { get; set; } = 10;

        public const string Help = "<path> [argument | path of an item] (a path may begin with screens[N].) | place <latitude> <longitude> | enter <region> | network <on or off> | open <view model> | assistant program <name> | assistant mute <on or off> | push <gn-type> [tapped] [gn-rsr-id=<id>] [action=RFTRateNow|RFTRateLater] | watch [<key>[.<key>…] <value>] | set <path> <value> | show [path] | back | screens | quit";

        /// <summary>
        /// Answers one typed line: runs the command at a path (with the rest of the line as its
        /// argument), sets a property, goes back, lists the screens or shows the screen.
        /// </summary>
        public string Execute(string line)
        {
            // The line is split into at most two parts, so the argument keeps its inner spaces. An
            // empty line shows the whole screen.
            var words = (line ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = words.Length == 0 ? "show" : words[0];
            var rest = words.Length > 1 ? words[1].Trim() : null;
            switch (verb)
            {
                case "quit":
                case "exit":
                    Ended = true;
                    return "";
                case "help":
                    return Help;
                case "show":
                    return Render(rest);
                case "screens":
                    // These positions are the N that screens[N] in a path refers to.
                    return TakeMessages() + (Screens.Count == 0 ? "(no screen)" : string.Join(Environment.NewLine, Screens.Select((s, i) => i + " " + s.GetType().Name)));
                case "back":
                    return Run(() =>
                    {
                        if (CurrentViewModel == null)
                            Say("no screen to close");
                        else
                            ChangePresentation(new MvxClosePresentationHint(CurrentViewModel));
                    });
                case "place":
                case "enter":
                case "network":
                    return Run(() => Phone(verb, rest));
                case "open":
                case "assistant":
                case "push":
                case "watch":
                    return Run(() => Platform(verb, rest));
                case "set":
                    // "set Volume 5" gives the path Volume and the text "5". Without a value, the
                    // property is converted from the empty string.
                    var parts = (rest ?? "").Split(' ', 2);
                    return Run(() => Set(parts[0], parts.Length > 1 ? parts[1] : ""));
                default:
                    // Any other first word is taken as a path.
                    return Run(() => Command(verb, rest));
            }
        }

        void Command(string path, string argument)
        {
            object target, value;
            // The argument is first tried quietly as a path. "Select Items[2]" therefore passes
            // the item object, and otherwise the raw text is passed. A null argument means a call
            // without arguments.
            if (argument == null || !TryResolve(argument, out value, true))
                value = argument;
            // A method of that name takes precedence. A failed resolution has already been
            // reported by TryResolve.
            if (CallMethod(path, value) || !TryResolve(path, out target))
                return;
            if (target is ICommand command)
            {
                if (command.CanExecute(value))
                    command.Execute(value);
                else
                    Say(path + " is disabled");
            }
            else
                Say(path + " is not a command" + (target == null ? "" : " (" + Value(target) + ")"));
        }

        /// <summary>A path ending in a public method (with the argument, if any) runs it, as a view calls its model.</summary>
        bool CallMethod(string path, object argument)
        {
            // A path without a dot, or one that starts with a dot, looks for the method on
            // CurrentViewModel.
            var dot = path.LastIndexOf('.');
            object owner = CurrentViewModel;
            if (dot > 0 && !TryResolve(path.Substring(0, dot), out owner, true))
                return false;
            // Accessors and operators are excluded. The parameter count must be 0 without an
            // argument and 1 with one. The first overload that fits is used.
            var method = owner?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == path.Substring(dot + 1) && !m.IsSpecialName && m.GetParameters().Length == (argument == null ? 0 : 1));
            if (method == null)
                return false;
            var type = argument == null ? null : method.GetParameters()[0].ParameterType;
            // The argument is passed as it is if the parameter type accepts it. Otherwise it is
            // converted, so "3" becomes an int parameter. The method's return value goes to
            // ReportFault.
            ReportFault(method.Invoke(owner, type == null ? null : new[] { type.IsInstanceOfType(argument) ? argument : MvxSimpleValue.ConvertTo(argument, type) }));
            return true;
        }

        void Set(string path, string text)
        {
            var dot = path.LastIndexOf('.');
            object owner = CurrentViewModel;
            if (dot > 0 && !TryResolve(path.Substring(0, dot), out owner))
                return;
            var property = owner == null ? null : Property(owner.GetType(), path.Substring(dot + 1));
            // A private setter counts as not settable.
            if (property?.SetMethod == null || !property.SetMethod.IsPublic)
                Say("no settable property " + path);
            else
                property.SetValue(owner, MvxSimpleValue.ConvertTo(text, property.PropertyType));
        }

        /// <summary>
        /// Finds what a path names on the screen, or on a screen below it when the path begins with
        /// screens[N] (a page's frame around the page shown in it). A command's argument may name an item too.
        /// </summary>
        bool TryResolve(string path, out object value, bool quiet = false)
        {
            // "screens[0]" on its own names that screen. An index out of range yields null, so any
            // further segment fails, while a bare out-of-range screens[N] returns true with a null
            // value.
            var root = Regex.Match(path, @"^screens\[(\d+)\]\.?");
            value = root.Success ? Screens.ElementAtOrDefault(int.Parse(root.Groups[1].Value)) : CurrentViewModel;
            foreach (var name in path.Substring(root.Length).Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Segment.Match(name);
                // A null value partway along the path, or a malformed segment, ends the lookup as
                // unknown.
                var property = value == null || !match.Success ? null : Property(value.GetType(), match.Groups[1].Value);
                if (property == null)
                {
                    if (!quiet)
                        Say("unknown path: " + path);
                    return false;
                }
                value = property.GetValue(value);
                foreach (Match index in Regex.Matches(match.Groups[2].Value, @"\d+"))
                {
                    // Items are reached by enumeration. A list that is too short fails, so
                    // Items[3] on two items reports "no item 3". Strings are enumerable too, so
                    // Title[0] yields a char.
                    var item = value is IEnumerable list ? list.Cast<object>().Skip(int.Parse(index.Value)).Take(1).ToList() : null;
                    if (item == null || item.Count == 0)
                    {
                        if (!quiet)
                            Say("unknown path: " + path + " (no item " + index.Value + ")");
                        return false;
                    }
                    value = item[0];
                }
            }
            return true;
        }

        static PropertyInfo Property(Type type, string name)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod?.IsPublic == true).ToList();
            // An exact name wins, and after that a case-insensitive one, so "title" finds Title.
            return properties.FirstOrDefault(p => p.Name == name) ?? properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The current screen, or the part of it at a path: the type name, then one line per bindable property.</summary>
        public string Render(string path = null)
        {
            string text = null;
            try
            {
                // If the UI thread does not answer within MaxWait, the screen is rendered from the
                // calling thread and marked. After an exception, text stays null and only the
                // messages are returned.
                if (!Invoke(() => text = RenderNow(path), MaxWait))
                    text = "(UI thread busy) " + RenderNow(path);
            }
            catch (Exception e)
            {
                Report(e);
            }
            return TakeMessages() + text;
        }

        string RenderNow(string path)
        {
            object root = CurrentViewModel;
            if (root == null)
                return "(no screen)";
            // A bad path is reported, and then the whole screen is rendered instead.
            if (path != null && !TryResolve(path, out root))
                return RenderNow(null);
            var text = new StringBuilder("[" + (root?.GetType().Name ?? "null") + "]" + Environment.NewLine);
            // The other screens are seeded as already seen, so a view model that references
            // another screen does not print it. Reference equality keeps objects with an
            // overridden Equals apart.
            Item(text, path, root, 0, new HashSet<object>(Screens.Where(s => s != root), ReferenceEqualityComparer.Instance));
            return text.ToString().TrimEnd();
        }

        void Item(StringBuilder text, string path, object value, int depth, HashSet<object> seen)
        {
            if (value == null || value is Type || value is Delegate || value is Task || value is MemberInfo)
                return;
            if (value is ICommand command)
                text.AppendLine(path + "  (command" + (CanExecute(command) ? ")" : ", disabled)"));
            else if (value is string || MvxSimpleValue.IsSimple(value.GetType()))
                text.AppendLine(path + " = " + Value(value));
            else if (depth >= MaxDepth || !seen.Add(value))
                return;
            else if (value is IEnumerable list)
            {
                // One extra item is fetched to learn whether more exist without enumerating
                // everything. With 12 items and MaxItems 10, 11 are taken, 10 are shown, and "…"
                // follows.
                var items = list.Cast<object>().Take(MaxItems + 1).ToList();
                // All is true on an empty list, so that list prints as "path = []".
                if (items.All(i => i is string || (i != null && MvxSimpleValue.IsSimple(i.GetType()))))
                    text.AppendLine(path + " = [" + string.Join(", ", items.Take(MaxItems).Select(Value)) + (items.Count > MaxItems ? ", …" : "") + "]");
                else
                {
                    for (var i = 0; i < Math.Min(items.Count, MaxItems); i++)
                        Item(text, path + "[" + i + "]", items[i], depth, seen);
                    if (items.Count > MaxItems)
                        text.AppendLine(path + "[" + MaxItems + "…]" + (list is ICollection all ? " of " + all.Count : ""));
                }
            }
            else if (value is INotifyPropertyChanged || depth == 0)
                foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.GetIndexParameters().Length > 0 || property.GetMethod?.IsPublic != true)
                        continue;
                    var name = path == null ? property.Name : path + "." + property.Name;
                    object child;
                    try { child = property.GetValue(value); }
                    catch { text.AppendLine(name + " = !"); continue; }
                    Item(text, name, child, depth + 1, seen);
                }
        }

        static bool CanExecute(ICommand command)
        {
            // A command whose CanExecute throws is shown as disabled.
            try { return command.CanExecute(null); }
            catch { return false; }
        }

        static string Value(object value)
        {
            if (!(value is string text))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Line breaks become spaces so each value stays on one line. Texts over 60 characters
            // are cut at 60 and followed by "…".
            text = text.Replace('\r', ' ').Replace('\n', ' ');
            return "\"" + (text.Length > 60 ? text.Substring(0, 60) + "…" : text) + "\"";
        }
    }
}
