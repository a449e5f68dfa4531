// Stand-in for Outlook with Add-in Express as the host of the add-in (not available here). Like Office, it finds the
// COM add-in by its ProgId, creates it, hands it the Outlook application and raises the Add-in Express events; it adds
// nothing of its own to what the add-in does. Options: --store <file>, --addin-dir <dir> (repeatable), --url <link>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    static class Host
    {
        public const string ProgId = "Obvirio.ProperSync";
        public static Outlook.Application App;
        public static ADXAddinModule Module;

        public static IEnumerable<object> Components => Module?.GetContainer()?.Components.Cast<object>() ?? new object[0];
        public static IEnumerable<ADXOutlookAppEvents> AppEvents => Components.OfType<ADXOutlookAppEvents>();
        public static IEnumerable<ADXOlFormsManager> FormsManagers => Components.OfType<ADXOlFormsManager>();

        [STAThread]
        static int Main(string[] args)
        {
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookHost", "store.dat");
            string url = null;
            var dirs = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i])
                {
                    case "--store": store = Path.GetFullPath(Next()); break;
                    case "--addin-dir": dirs.Add(Path.GetFullPath(Next())); break;
                    case "--url": url = Next(); break;
                    default:
                        Console.Error.WriteLine("usage: OutlookHost.exe [--store <file>] [--addin-dir <dir>]... [--url <link>]");
                        return 2;
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => Resolve(dirs, new AssemblyName(e.Name).Name);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report("unhandled exception", e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report("unhandled exception", e.Exception);

            App = new Outlook.Application(store);
            Console.Error.WriteLine("OutlookHost: store " + store);
            string status;
            var type = FindAddin(dirs);
            if (type == null)
                Console.Error.WriteLine(status = "OutlookHost: no add-in with ProgId " + ProgId + " found in " + string.Join(", ", dirs));
            else
            {
                status = "Add-in " + ProgId + " (" + type.FullName + ")";
                Guard("creating the add-in " + type.FullName, () =>
                {
                    var m = (ADXAddinModule)Activator.CreateInstance(type);
                    m.HostApplication = App;
                    App.COMAddIns.Add(ProgId, m);
                    Module = m;
                });
                if (Module == null) status += " could not be created";
            }

            var explorer = new ExplorerWindow(status);
            explorer.Shown += (s, e) =>
            {
                if (Module != null)
                {
                    Guard("AddinInitialize", Module.RaiseAddinInitialize);
                    explorer.LoadRibbon();
                }
                if (url != null) HandUrl(url);
            };
            Application.Run(explorer);
            Guard("disposing the add-in", () => Module?.Dispose());
            Environment.Exit(0);
            return 0;
        }

        // Office loads a COM add-in by ProgId; here the class carrying [ProgId] is looked up in the assemblies present.
        static Type FindAddin(List<string> dirs)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in dirs.Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(dir, "*.dll").OrderBy(f => f))
                {
                    if (!seen.Add(Path.GetFileNameWithoutExtension(file))) continue;
                    Type[] types;
                    try
                    {
                        var asm = Resolve(dirs, AssemblyName.GetAssemblyName(file).Name) ?? Assembly.LoadFrom(file);
                        try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                    }
                    catch (Exception) { continue; } // not a managed assembly, or one that cannot load here
                    var t = types.FirstOrDefault(x => x.IsClass && !x.IsAbstract && typeof(ADXAddinModule).IsAssignableFrom(x)
                        && x.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == ProgId));
                    if (t != null) return t;
                }
            return null;
        }

        // Dependencies are taken from the first folder holding them; a loaded assembly of that name is reused.
        static Assembly Resolve(List<string> dirs, string name)
        {
            if (name.EndsWith(".resources")) return null;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            foreach (var dir in dirs)
                foreach (var ext in new[] { ".dll", ".exe" })
                    if (File.Exists(Path.Combine(dir, name + ext))) return Assembly.LoadFrom(Path.Combine(dir, name + ext));
            return null;
        }

        // As the URL handler does it: late bound, COMAddIns.Item(ProgId).Object.HandleProtocolUrl(uri).
        static void HandUrl(string url)
        {
            object Invoke(object target, string name, BindingFlags flags, params object[] a) =>
                target.GetType().InvokeMember(name, flags | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase, null, target, a);
            Guard("handing over " + url, () =>
            {
                var addin = Invoke(Invoke(App, "COMAddIns", BindingFlags.GetProperty), "Item", BindingFlags.InvokeMethod, ProgId);
                var obj = Invoke(addin, "Object", BindingFlags.GetProperty);
                Invoke(obj, "HandleProtocolUrl", BindingFlags.InvokeMethod, Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null);
            });
        }

        public static void Report(string what, Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            Console.Error.WriteLine("OutlookHost: " + what + ": " + ex);
        }

        public static bool Guard(string what, Action a)
        {
            try { a(); return true; }
            catch (Exception ex) { Report(what, ex); return false; }
        }

        // Add-in Express inspector item types for an Outlook item type (only the named ones).
        public static int InspectorType(Outlook.OlItemType t) =>
            t == Outlook.OlItemType.olAppointmentItem ? (int)ADXOlInspectorItemTypes.olAppointment
            : t == Outlook.OlItemType.olContactItem ? (int)ADXOlInspectorItemTypes.olContact
            : t == Outlook.OlItemType.olTaskItem ? (int)ADXOlInspectorItemTypes.olTask : 0;

        public static Outlook.OlItemType ItemType(object item) =>
            item is Outlook.AppointmentItem ? Outlook.OlItemType.olAppointmentItem : item is Outlook.ContactItem ? Outlook.OlItemType.olContactItem
            : item is Outlook.TaskItem ? Outlook.OlItemType.olTaskItem : item is Outlook.PostItem ? Outlook.OlItemType.olPostItem : Outlook.OlItemType.olMailItem;

        // Creates a form of the collection item's FormClassName from the add-in's assembly and registers it.
        public static ADXOlForm CreateForm(ADXOlFormsCollectionItem item, object inspector, object explorer)
        {
            ADXOlForm form = null;
            if (item.FormsManager.RaiseBeforeFormInstanceCreate(item, inspector)) return null;
            Guard("creating form " + item.FormClassName, () =>
            {
                var type = Module.GetType().Assembly.GetType(item.FormClassName, true);
                form = (ADXOlForm)Activator.CreateInstance(type, true);
                form.TopLevel = false;
                form.FormBorderStyle = FormBorderStyle.None;
                form.AutoSize = false; // the region sizes the form; an AutoSize form fights the pane's docking (endless re-layout under Mono)
                item.RegisterForm(form, inspector, explorer);
            });
            return form;
        }

        // Shows an embedded form the way Add-in Express does: ADXBeforeFormShow (where the form may hide itself), then
        // ADXAfterFormShow and activation. False when the form stays hidden.
        public static bool ShowForm(ADXOlForm form)
        {
            Guard("showing " + form.GetType().Name, form.Show);
            Guard("ADXBeforeFormShow", form.RaiseBeforeFormShow);
            if (!form.Visible) return false;
            Guard("ADXAfterFormShow", form.RaiseAfterFormShow);
            Activate(form, true);
            return true;
        }

        // Embedded forms get no window activation of their own; Add-in Express forwards it to them.
        public static void Activate(Form form, bool on) => Guard(on ? "Activated" : "Deactivate", () =>
            typeof(Form).GetMethod(on ? "OnActivated" : "OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty }));
    }
}
