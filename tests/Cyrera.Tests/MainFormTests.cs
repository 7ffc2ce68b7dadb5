/*
 * Drives the configuration form against a throwaway folder tree. Each test instance makes a temp
 * root with shopPayUI, shopPayer and shopPayMonitor folders and runs from shopPayUI, where open
 * writes the systemConfig.json that the form loads. MainForm's private controls and handlers are
 * reached by reflection. Every touch of the form goes through onUi to the single STA thread and
 * blocks the test until it is done. Dispose undoes the per-test state: the working directory, the
 * form and the process-wide settings.
 */
using IxneVik;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Cyrera.Tests
{
    /// <summary>
    /// The configuration tool's buttons, through MainForm's own handlers on one UI thread (under
    /// Xvfb), checked by what they change. A message box a handler shows is closed from another
    /// thread so that the test does not hang.
    /// </summary>
    [Collection("service")]
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The queue is static, so every test instance feeds the same one UI thread, and each form
        /// is created, used and disposed on that thread.
        /// </summary>
        private static readonly BlockingCollection<Action> _ui = new BlockingCollection<Action>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ui" + Guid.NewGuid().ToString("N"));
        private readonly string _cwd = Environment.CurrentDirectory;
        private MainForm _form;

        static MainFormTests()
        {
            // The thread loops for as long as the process lives; IsBackground lets the test host
            // exit while it still waits for work.
            var thread = new Thread(() => { foreach (var action in _ui.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public MainFormTests(ServiceFixture service)
        {
            Directory.CreateDirectory(Path.Combine(_root, "shopPayUI"));
            Directory.CreateDirectory(Path.Combine(_root, "shopPayer"));
            Directory.CreateDirectory(Path.Combine(_root, "shopPayMonitor"));
            // The working directory is process-wide, so this only works because the "service"
            // collection runs these tests one at a time; Dispose puts it back.
            Environment.CurrentDirectory = Path.Combine(_root, "shopPayUI");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _cwd;
            if (_form != null) onUi(() => _form.Dispose());
            // Resets the process-wide options to the fixture's settings, so a later test does not
            // see what this form loaded or saved.
            CyreraOption.SetValue(ServiceFixture.Settings);
        }

        private static void onUi(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // done is set in finally, so Wait returns even when the action throws; the
                // captured exception is then rethrown on the test's thread.
                _ui.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                // Blocks until the UI thread has run the action, so calling onUi from inside an
                // action on the UI thread would wait forever.
                done.Wait();
            }
            if (error != null) throw error;
        }

        private void open(bool withSettings = true)
        {
            if (withSettings)
            {
                var settings = ServiceFixture.Settings;
                // Pointing ServiceFolder at the temp root, with a trailing slash, keeps the files
                // the Save and Install handlers write inside this test's tree.
                settings.ServiceFolder = _root + "/";
                File.WriteAllText(Path.Combine(_root, "shopPayUI", "systemConfig.json"), JsonConvert.SerializeObject(settings));
            }
            // The form is created on the UI thread so that its handlers and controls are used on
            // the thread that owns them.
            onUi(() => _form = new MainForm());
            // Runs the Load handler as the form would and requires that it shows no message box.
            Assert.Null(click("MainForm_Load"));
        }

        /// <summary>
        /// Looks the control up by the name of MainForm's private instance field, so renaming a
        /// field in the form breaks the test with a null reference.
        /// </summary>
        private T control<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        private string text(string name) { string value = null; onUi(() => value = control<Control>(name).Text); return value; }
        private void type(string name, string value) => onUi(() => control<Control>(name).Text = value);

        /// <summary>Runs a handler as a click does and returns the message it shows, if any.</summary>
        private string click(string handler)
        {
            string shown = null;
            var closer = new Thread(() =>
            {
                // Polls every 50 ms for up to 300 tries, about 15 seconds, and stops as soon as a
                // box's message has been taken.
                for (int i = 0; i < 300 && shown == null; i++)
                {
                    Thread.Sleep(50);
                    Form box = null;
                    // Reading the open-form list from this thread can throw while the UI thread
                    // changes it, so such errors are ignored and the next poll tries again.
                    try { box = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.GetType().Name.Contains("MessageBox") && !x.IsDisposed && x.Visible); } catch (Exception) { }
                    if (box == null) continue;
                    // The message is taken from a private msgbox_text field when the box type has
                    // one; without it the box's own Text is used instead.
                    var field = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // The handler is blocked inside the modal box on the UI thread, so Invoke runs
                    // through the box's message loop, and closing it lets the handler continue.
                    try { box.Invoke(new Action(() => { shown = (string)field?.GetValue(box) ?? box.Text; box.Close(); })); } catch (Exception e) { Console.WriteLine("closer: " + e.Message); }
                }
            });
            closer.Start();
            // Handlers are called by name through reflection with a null sender and
            // EventArgs.Empty, just as a click would pass them.
            onUi(() => typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { null, EventArgs.Empty }));
            // Waits at most 500 ms after the handler returns, so a box that is still pending by
            // then is missed and shown stays null.
            closer.Join(500);
            return shown;
        }

        [Fact]
        public void LoadShowsTheSettingsAndTheVersions()
        {
            open();
            // These values come from the fixture's settings, which open wrote into
            // systemConfig.json.
            Assert.Equal("127.0.0.1,14330", text("txt_DBAddress"));
            Assert.Equal("18888", text("txt_ShopPayPort"));
            Assert.Equal("当前版本：1,最新版本：1", text("lbl_Version"));
        }

        [Fact]
        public void LoadKeepsTheSettingsWhenTheVersionLookupFails()
        {
            var settings = ServiceFixture.Settings;
            settings.ServiceFolder = _root + "/";
            // The lookup URL now points at a page that is not the expected JSON, so the assertions
            // check that the settings still show when the version lookup fails.
            settings.PlatformUrl += "shopauth/wanip?"; // answers with a plain text page, not the platform's JSON
            File.WriteAllText(Path.Combine(_root, "shopPayUI", "systemConfig.json"), JsonConvert.SerializeObject(settings));
            open(false);
            Assert.Equal("127.0.0.1,14330", text("txt_DBAddress"));
            Assert.Equal("18888", text("txt_ShopPayPort"));
        }

        [Fact]
        public void LoadWithoutSettingsShowsTheDefaults()
        {
            open(false);
            // Without a systemConfig.json, the form falls back to its built-in defaults.
            Assert.Equal(".", text("txt_DBAddress"));
            Assert.Equal("sa", text("txt_DBAccount"));
            Assert.Equal("BraroNor", text("txt_ServiceName"));
        }

        [Fact]
        public void TestDatabaseMakesTheTablesOrClearsAWrongPassword()
        {
            open();
            click("btn_TestDB_Click");
            // After a successful test the password stays as typed; the two asserted tables must
            // then exist in the database.
            Assert.Equal("StandIn2026", text("txt_DBPassword"));
            using (var con = new System.Data.SqlClient.SqlConnection(CyreraOption.DBConnStr()))
                Assert.Equal(2, Dapper.SqlMapper.ExecuteScalar<int>(con, "select count(*) from sysobjects where id in (OBJECT_ID('ShopPayLog'), OBJECT_ID('ShopRefundLog'))"));
            type("txt_DBPassword", "wrong");
            click("btn_TestDB_Click");
            // A failed connection clears the password box.
            Assert.Equal("", text("txt_DBPassword"));
        }

        [Fact]
        public void TestPortTellsFreeUsedAndInvalidPorts()
        {
            open();
            // Port 0 lets the system choose a free port; the listener keeps it busy for the
            // used-port case.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                type("txt_ShopPayPort", "18999");
                click("btn_ShopPay_Click");
                // A free port is kept in the box, while a port in use and a non-numeric value are
                // both cleared.
                Assert.Equal("18999", text("txt_ShopPayPort"));
                type("txt_ShopPayPort", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                click("btn_ShopPay_Click");
                Assert.Equal("", text("txt_ShopPayPort"));
                type("txt_ShopPayPort", "abc");
                click("btn_ShopPay_Click");
                Assert.Equal("", text("txt_ShopPayPort"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SaveWritesTheSettingsToTheThreeFolders()
        {
            open();
            type("txt_ShopPayPort", "9999");
            click("btn_SaveConfig_Click");
            // One save must write the same settings into all three service folders.
            foreach (var folder in new[] { "shopPayUI", "shopPayer", "shopPayMonitor" })
                Assert.Equal(9999, JsonConvert.DeserializeObject<CyreraOptionInfo>(File.ReadAllText(Path.Combine(_root, folder, "systemConfig.json"))).PayPort);
        }

        [Fact]
        public void InstallWritesTheBatchFilesAndRefusesAnUnsafeName()
        {
            open();
            click("btn_ServiceInstall_Click");
            var install = File.ReadAllText(Path.Combine(_root, "Install.bat"));
            // Install.bat is written to the ServiceFolder, that is the temp root, and registers
            // both services.
            Assert.Contains("sc create BraroNor binpath= \"" + _root, install);
            Assert.Contains("shopPayer\\BraroNor.exe\" start= AUTO", install);
            Assert.Contains("sc create SylaRel", install);
            click("btn_ServiceUnInstall_Click");
            Assert.Equal("sc delete BraroNor", File.ReadAllText(Path.Combine(_root, "UnInstall.bat")).Trim());

            File.Delete(Path.Combine(_root, "Install.bat"));
            // A name containing & must make both handlers refuse; a new Install.bat being absent
            // is what proves the refusal, since the earlier one was deleted.
            type("txt_ServiceName", "BraroNor&del");
            click("btn_ServiceInstall_Click");
            click("btn_ServiceUnInstall_Click");
            Assert.False(File.Exists(Path.Combine(_root, "Install.bat")));
        }
    }
}
