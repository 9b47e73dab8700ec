/*
 * Tests licensing through both the L01 component and LicenseManager's static state. Each test
 * arranges state by writing the licence file and the InitVal registry value, then calls Start to
 * make the manager read them again. Dialogs run on the Eto headless platform: WhenShown hooks a
 * window by its title and clicks its buttons, and tests read HeadlessPlatform.Messages from a
 * count taken beforehand, so older messages are ignored. The constructor saves the file and the
 * registry value; Dispose restores both and restarts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DalviZo.Components;
using DalviZo.Licensing;
using Eto.Forms;
using Eto.Headless;
using Grasshopper.Kernel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalviZo.Tests.Licensing
{
    /// <summary>
    /// L01 and LicenseManager's rules, on the licence file (%APPDATA%/DalviZo/license.json) and registry values that
    /// LicenseManager keeps; each test puts them back and reloads them as the plug-in's start does, so the other tests
    /// keep seeing the trial.
    /// </summary>
    [Collection("Global")]
    public class LicenseTests : IDisposable
    {
        private static readonly string LicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalviZo", "license.json");
        private const string RegistryPath = @"Software\DalviZo\System";

        private readonly string _savedFile;
        /// <summary>
        /// Null when the key or the value is absent, and Dispose then deletes the value instead of
        /// writing one.
        /// </summary>
        private readonly object _savedInstall;

        public LicenseTests()
        {
            // The headless platform must be set up before any dialog or message box is shown.
            HeadlessPlatform.Setup();
            // Null records that no file existed, so Dispose deletes whatever the test left behind.
            _savedFile = File.Exists(LicenseFile) ? File.ReadAllText(LicenseFile) : null;
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                _savedInstall = key?.GetValue("InitVal");
        }

        public void Dispose()
        {
            if (_savedFile != null) File.WriteAllText(LicenseFile, _savedFile);
            else File.Delete(LicenseFile);
            SetInstall(_savedInstall as long?);
            Start();
        }

        /// <summary>The plug-in's start (DalviZoInfo) in a new session: LicenseManager loads the file again.</summary>
        private static void Start()
        {
            // Clearing the private static flag lets InitializeAsync load the file again, as a
            // fresh session would.
            typeof(LicenseManager).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Blocks until loading completes, so the assertions that follow see the new state.
            LicenseManager.InitializeAsync().Wait();
        }

        private static void SetInstall(long? binaryDate)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                // DateTime.ToBinary values are stored as a QWord and read back as a long in the
                // constructor.
                if (binaryDate.HasValue) key.SetValue("InitVal", binaryDate.Value, RegistryValueKind.QWord);
                else key.DeleteValue("InitVal", false);
            }
        }

        /// <summary>An install made days ago whose licence file is gone: the start writes a new one.</summary>
        private static void InstalledDaysAgo(int days)
        {
            File.Delete(LicenseFile);
            SetInstall(DateTime.Now.AddDays(-days).ToBinary());
            Start();
        }

        /// <summary>Changes fields of the licence file (dates kept as written), then starts again.</summary>
        private static void EditFile(Action<JObject> edit)
        {
            // DateParseHandling.None keeps date strings as written; otherwise they would be parsed
            // and written back in another format.
            var json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(LicenseFile),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            edit(json);
            File.WriteAllText(LicenseFile, json.ToString());
            Start();
        }

        /// <summary>A licence activated earlier, as activation records it in the file, last checked days ago.</summary>
        private static void ActivatedEarlier(int lastCheckedDaysAgo, DateTime? expires = null) => EditFile(j =>
        {
            j["HasValidLicense"] = true;
            j["LicenseKey"] = "EARLIER-KEY";
            // The "O" round-trip format keeps the full date and time.
            j["LastChecked"] = DateTime.Now.AddDays(-lastCheckedDaysAgo).ToString("O");
            // A null expiry is written as a JSON null.
            j["ExpiresAt"] = expires?.ToString("O");
        });

        private static string[] Outputs(GH_Component c) =>
            new[] { "IsPro", "Type", "Days", "Installed" }.Select(o => GhSolve.Out1(c, o).ToString()).ToArray();

        /// <summary>Acts on the window with this title when it is shown, through its own controls.</summary>
        private static void WhenShown(string title, Action<Window> act, Action run)
        {
            // Other windows may be shown during the run, so only the one with the matching title
            // is acted on.
            Action<Window> handler = w => { if (w.Title == title) act(w); };
            HeadlessPlatform.WindowShown += handler;
            // The handler is removed in finally so that a failing run cannot leave it hooked for
            // later tests.
            try { run(); }
            finally { HeadlessPlatform.WindowShown -= handler; }
        }

        private static Button Find(Window w, string text) => w.Children.OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void L01OutputsTheTrialOfANewInstall()
        {
            // Installed today, so the outputs show the full 14 trial days.
            InstalledDaysAgo(0);

            var c = GhSolve.Solve<Comp_L01_LicenseManager>();

            Assert.Equal(new[] { "True", "Trial", "14", DateTime.Now.ToString("yyyy-MM-dd") }, Outputs(c));
            Assert.Equal("Trial Period: 14 days remaining. Upgrade to Pro to keep all features.", GhSolve.Out1(c, "Status"));
        }

        [Fact]
        public void L01ActivateIsRefusedByTheLicenceServer()
        {
            InstalledDaysAgo(0);
            int before = HeadlessPlatform.Messages.Count;

            var c = default(Comp_L01_LicenseManager);
            WhenShown("DalviZo License Activation", w =>
            {
                w.Children.OfType<TextBox>().Single().Text = "ABCD-1234-EFGH-5678-IJKL";
                Find(w, "Activate").PerformClick();
                // Waits up to ten seconds for the failure message before cancelling, because the
                // reply arrives while the dialog stays open.
                Assert.True(SpinWait.SpinUntil(() => HeadlessPlatform.Messages.ToArray().Skip(before).Any(m => m.StartsWith("Activation Failed")), 10000));
                Find(w, "Cancel").PerformClick();
            }, () => c = GhSolve.Solve<Comp_L01_LicenseManager>(("Activate", true)));

            // Exactly one new message is expected, naming the invalid key.
            Assert.Contains("Invalid license key", HeadlessPlatform.Messages.Skip(before).Single());
            Assert.Equal("Trial", GhSolve.Out1(c, "Type"));
            Assert.False((bool)JObject.Parse(File.ReadAllText(LicenseFile))["HasValidLicense"]);
        }

        [Fact]
        public void L01DeactivateRemovesTheLocalLicenceFile()
        {
            InstalledDaysAgo(0);
            // Without an activation, Deactivate only reports that no licence exists and keeps the
            // file.
            GhSolve.Solve<Comp_L01_LicenseManager>(("Deactivate", true));
            Assert.StartsWith("No Active License", HeadlessPlatform.Messages.Last());
            Assert.True(File.Exists(LicenseFile));

            // The edited file now claims an activation checked yesterday, which makes the type
            // Pro.
            ActivatedEarlier(1);
            Assert.Equal(LicenseType.Pro, LicenseManager.CurrentLicenseType);
            int before = HeadlessPlatform.Messages.Count;
            var c = GhSolve.Solve<Comp_L01_LicenseManager>(("Deactivate", true));

            // Answered Yes; the recompute that follows (Deactivate still True) finds no licence left.
            Assert.Equal(new[] { "Deactivate License?", "Deactivation Complete", "No Active License" },
                HeadlessPlatform.Messages.Skip(before).Select(m => m.Substring(0, m.IndexOf(':'))));
            Assert.False(File.Exists(LicenseFile));
            Assert.Equal("Trial", GhSolve.Out1(c, "Type"));
        }

        [Fact]
        public void TrialDaysCountFromTheInstallDateAndTheFreeTierFollows()
        {
            // Installed 10 days ago, so 14 − 10 = 4 trial days remain and IsPro stays true.
            InstalledDaysAgo(10);
            var c = GhSolve.Solve<Comp_L01_LicenseManager>();
            Assert.Equal(new[] { "True", "Trial", "4", DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd") }, Outputs(c));
            // While IsPro is true, S03 gives four plan layers for the three-storey building.
            Assert.Equal(4, Plans().Length);

            // Fifteen days is past the 14-day trial, so the type falls to Free with zero days, and
            // S03 gives a single plan layer.
            InstalledDaysAgo(15);
            c = GhSolve.Solve<Comp_L01_LicenseManager>();
            Assert.Equal(new[] { "False", "Free", "0", DateTime.Now.AddDays(-15).ToString("yyyy-MM-dd") }, Outputs(c));
            Assert.Single(Plans());
        }

        /// <summary>S03's plans of a three-storey building: every floor while IsPro, the first one only in Free.</summary>
        private static object[] Plans()
        {
            var doc = new GH_Document();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", "Office, 3F, 2x2"));
            var plans = GhSolve.Add<Comp_S03_GeneratePlans>(doc);
            GhSolve.Wire(gen, "BuildingData", plans, "Data");
            doc.NewSolution(false);
            return GhSolve.Out(plans, "PlanLayers");
        }

        [Fact]
        public void ATamperedLicenceFileEndsTheTrial()
        {
            InstalledDaysAgo(0);

            // An install date in the future is treated as tampering.
            EditFile(j => j["InstallDate"] = DateTime.Now.AddDays(1).ToString("O"));

            Assert.Equal(LicenseType.Free, LicenseManager.CurrentLicenseType);
            Assert.False(LicenseManager.IsPro);
            // After tampering, the install date reads 15 days ago, one day past the trial, so the
            // trial counts as over.
            Assert.Equal(DateTime.Now.AddDays(-15).Date, LicenseManager.InstallDate.Date);
        }

        [Fact]
        public void AnActivatedLicenceHoldsOfflineFor30DaysAfterItsLastCheck()
        {
            // Installing 20 days ago ends the trial, so Pro can come only from the activation
            // written next.
            InstalledDaysAgo(20);

            ActivatedEarlier(20);
            Assert.Equal(LicenseType.Pro, LicenseManager.CurrentLicenseType);
            Assert.True(LicenseManager.IsPro);
            // Last checked 20 days ago, so 30 − 20 = 10 offline days remain.
            Assert.Equal(10, LicenseManager.DaysUntilOfflineExpiration);

            // Thirty-one days since the last check exceeds the 30-day offline window.
            ActivatedEarlier(31);
            Assert.Equal(LicenseType.Free, LicenseManager.CurrentLicenseType);

            // A past expiry date ends Pro even though the last check was recent.
            ActivatedEarlier(1, expires: DateTime.Now.AddDays(-1));
            Assert.Equal(LicenseType.Free, LicenseManager.CurrentLicenseType);
        }
    }
}
