using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// A phone with the app on it, started as the Device program starts it (Device.Screen): the
    /// settings pointed at the backend fixture's server, MainActivity launched, the main loop
    /// running. Each phone lives in a load context of its own, as a new process would: its
    /// statics, main loop and data folder are its own, whatever ran before it.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public const string Chicago = "41.8781 -87.6298";

        readonly dynamic screen;

        public string DataFolder { get; }

        AppFixture(dynamic screen, string dataFolder)
        {
            this.screen = screen;
            DataFolder = dataFolder;
        }

        /// <summary>A fresh phone: an empty data folder, the app launched on it.</summary>
        public static AppFixture Launch(BackendFixture backend) =>
            Launch(backend, Path.Combine(backend.Folder, "phone-" + Guid.NewGuid().ToString("N")));

        /// <summary>The app launched in a new process on the phone whose data folder is given (as after the process died).</summary>
        public static AppFixture Launch(BackendFixture backend, string folder)
        {
            var context = new PhoneContext();
            Type type = context.LoadFromAssemblyName(new AssemblyName("Device")).GetType("Device.Screen", true);
            object screen = type.GetMethod("Launch").Invoke(null, new object[] { folder, BackendFixture.Url });
            return new AppFixture(screen, folder);
        }

        /// <summary>What the screen shows now.</summary>
        public string Read() => screen.Read();

        /// <summary>Waits until the screen shows the text; fails with what it shows instead.</summary>
        public string WaitFor(string text, double seconds = 30) => screen.WaitFor(text, seconds);

        /// <summary>Waits until the screen's text satisfies shown.</summary>
        public string WaitFor(Func<string, bool> shown, double seconds = 30) => screen.WaitFor(shown, TimeSpan.FromSeconds(seconds));

        /// <summary>Carries out a typed command of the Device program; it must be done.</summary>
        public void Do(string command)
        {
            string answer = screen.Run(command);
            Assert.True(answer == "", command + ": " + answer);
        }

        /// <summary>Signs the seed user in from the login page, at the seed's city.</summary>
        public string LogIn() => LogIn(BackendFixture.SeedEmail);

        /// <summary>Signs a seed user in (the seed password) from the login page, at the seed's city.</summary>
        public string LogIn(string email)
        {
            WaitFor("ENTER YOUR EMAIL TO BEGIN");
            Do("location " + Chicago);
            Do("type ENTER YOUR EMAIL TO BEGIN = " + email);
            Do("tap BEGIN");
            WaitFor("== Password Login ==");
            Do("type ENTER YOUR PASSWORD = " + BackendFixture.SeedPassword);
            Do("tap LOGIN");
            return WaitFor("(ProjectsPage)");
        }

        /// <summary>
        /// The Assigned tab, once it shows the text and a user's moment has passed: its appearing
        /// reloads the phone's responses, and a visit started before that load ends is lost when
        /// the loaded list replaces it.
        /// </summary>
        public string OpenAssigned(string shows)
        {
            Do("tap Assigned");
            string shown = WaitFor(shows);
            System.Threading.Thread.Sleep(1000);
            return shown;
        }

        /// <summary>What the phone did outside the app's screen so far (Android.Host.Events: services, alarms, notifications), oldest first.</summary>
        public IReadOnlyList<string> Events
        {
            get
            {
                Type host = AssemblyLoadContext.GetLoadContext(((object)screen).GetType().Assembly).LoadFromAssemblyName(new AssemblyName("Android")).GetType("Android.Host", true);
                var events = (List<string>)host.GetField("Events").GetValue(null);
                lock (events)
                    return events.ToArray();
            }
        }

        /// <summary>A static field's value of a type in the phone's own load context (an app or stand-in type).</summary>
        public object Static(string assembly, string type, string field)
        {
            Type owner = AssemblyLoadContext.GetLoadContext(((object)screen).GetType().Assembly).LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type, true);
            return owner.GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        /// <summary>The exceptions that escaped the app on its main loop.</summary>
        public IReadOnlyList<string> Crashes => screen.Crashes;

        public void Dispose() => screen.Quit();

        /// <summary>Loads the Device program and the app anew from the test's folder; the framework is shared.</summary>
        sealed class PhoneContext : AssemblyLoadContext
        {
            readonly AssemblyDependencyResolver resolver = new AssemblyDependencyResolver(typeof(PhoneContext).Assembly.Location);

            protected override Assembly Load(AssemblyName name)
            {
                string path = resolver.ResolveAssemblyToPath(name);
                return path == null ? null : LoadFromAssemblyPath(path);
            }

            protected override IntPtr LoadUnmanagedDll(string name)
            {
                string path = resolver.ResolveUnmanagedDllToPath(name);
                return path == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
            }
        }
    }
}
