/*
 * Checks MainForm by reaching its private fields and methods through reflection, building and
 * using each window inside TestLan.OnSta. Most tests start from WithDevices, which adds three
 * devices through AddDevice. They then change filters, grouping, the current cell or the
 * environment, and read back the labels and the grid rows, whose Tag holds each DeviceInfo. Get
 * and Call look members up by name, so renaming one in MainForm fails only when a test runs.
 * Environment variables and PATH are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OnvifScanner.Tests
{
    /// <summary>
    /// The window's jobs, through MainForm as Program creates it; run under Xvfb.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// An unknown field name makes GetField return null and GetValue throw; a field of another
        /// type throws InvalidCastException.
        /// </summary>
        private static T Get<T>(MainForm form, string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Matches by name alone, instance or static, so an overloaded name raises
        /// AmbiguousMatchException; exceptions from the method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static object Call(MainForm form, string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(form, args);
        }

        /// <summary>
        /// Ip, Name and Protocol are set first because Apply fills only empty fields, so the brand
        /// profile adds just the missing addresses.
        /// </summary>
        private static DeviceInfo Device(string ip, string brand, string name, string protocol)
        {
            DeviceInfo device = new DeviceInfo();
            device.Ip = ip;
            device.Name = name;
            device.Protocol = protocol;
            CameraProfiles.Apply(device, brand, 80, "", 80);
            return device;
        }

        /// <summary>
        /// A window with three devices: Hikvision by ONVIF and SADP, Dahua, and a generic camera.
        /// </summary>
        private static void WithDevices(Action<MainForm> body)
        {
            TestLan.OnSta(delegate
            {
                using (MainForm form = new MainForm())
                {
                    form.CreateControl();
                    Call(form, "AddDevice", Device("198.51.100.10", CameraProfiles.Hikvision, "Front Door", "ONVIF / 海康 SADP"));
                    Call(form, "AddDevice", Device("198.51.100.11", CameraProfiles.Dahua, "Parking Lot", "大华 DHDiscover"));
                    Call(form, "AddDevice", Device("198.51.100.15", CameraProfiles.Generic, "Office", "ONVIF"));
                    body(form);
                }
            });
        }

        /// <summary>
        /// Group title rows have a null Tag, so with grouping on, the list holds nulls.
        /// </summary>
        private static List<DeviceInfo> Rows(MainForm form)
        {
            return Get<DataGridView>(form, "grid").Rows.Cast<DataGridViewRow>().Select(r => r.Tag as DeviceInfo).ToList();
        }

        [Fact]
        public void ReportsForOneIpMergeIntoOneRow()
        {
            TestLan.OnSta(delegate
            {
                using (MainForm form = new MainForm())
                {
                    DeviceInfo onvif = Device("198.51.100.10", CameraProfiles.Generic, "ONVIF 设备", "ONVIF");
                    DeviceInfo sadp = Device("198.51.100.10", CameraProfiles.Hikvision, "Front Door", "海康 SADP");
                    sadp.Model = "DS-2CD2042WD-I";
                    sadp.Serial = "SN1";
                    Call(form, "AddDevice", onvif);
                    Call(form, "AddDevice", sadp);
                    Call(form, "AddDevice", Device("198.51.100.10", CameraProfiles.Dahua, "Other", "HTTP 指纹"));
                    Call(form, "AddDevice", Device("198.51.100.11", CameraProfiles.Dahua, "Parking Lot", "大华 DHDiscover"));

                    DeviceInfo row = Assert.Single(Get<List<DeviceInfo>>(form, "devices"), d => d.Ip == "198.51.100.10");
                    Assert.Same(onvif, row);
                    Assert.Equal(CameraProfiles.Hikvision, row.Brand);
                    Assert.Equal("Front Door", row.Name);
                    Assert.Equal("DS-2CD2042WD-I", row.Model);
                    Assert.Equal("SN1", row.Serial);
                    Assert.Equal("rtsp://198.51.100.10:554/Streaming/Channels/101", sadp.RtspMain);
                    Assert.Equal("ONVIF / 海康 SADP / HTTP 指纹", row.Protocol);
                    Assert.Equal(2, Rows(form).Count);
                    Assert.Equal("发现 2 台", Get<Label>(form, "countLabel").Text);
                }
            });
        }

        [Fact]
        public void FiltersNarrowTheRowsAndResetClearsThem()
        {
            WithDevices(form =>
            {
                ComboBox brand = Get<ComboBox>(form, "brandFilter");
                ComboBox protocol = Get<ComboBox>(form, "protocolFilter");
                TextBox search = Get<TextBox>(form, "searchBox");
                Label count = Get<Label>(form, "countLabel");

                brand.SelectedItem = CameraProfiles.Hikvision;
                Assert.Equal(new string[] { "198.51.100.10" }, Rows(form).Select(d => d.Ip));
                Assert.Equal("发现 3 台 · 显示 1 台", count.Text);

                brand.SelectedIndex = 0;
                protocol.SelectedItem = "ONVIF";
                Assert.Equal(new string[] { "198.51.100.10", "198.51.100.15" }, Rows(form).Select(d => d.Ip));

                search.Text = "office";
                Assert.Equal(new string[] { "198.51.100.15" }, Rows(form).Select(d => d.Ip));
                search.Text = "nothing";
                Assert.Empty(Rows(form));
                Assert.False(Get<Button>(form, "exportButton").Enabled);

                // OnClick is invoked by reflection because PerformClick does nothing on a button
                // that cannot be selected, as on a form never shown.
                Button reset = AllControls(form).OfType<Button>().Single(b => b.Text == "重置筛选");
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(reset, new object[] { EventArgs.Empty });
                // Reset clears the search and puts the protocol filter back to index 0; with every
                // row visible, the label drops the shown count.
                Assert.Equal(3, Rows(form).Count);
                Assert.Equal("", search.Text);
                Assert.Equal(0, protocol.SelectedIndex);
                Assert.Equal("发现 3 台", count.Text);
            });
        }

        /// <summary>
        /// Depth first, each control before its children, so controls nested in panels and in the
        /// save dialog are found.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in AllControls(child)) yield return inner;
            }
        }

        [Fact]
        public void GroupsByBrandAndByEachProtocol()
        {
            WithDevices(form =>
            {
                DataGridView grid = Get<DataGridView>(form, "grid");
                ComboBox group = Get<ComboBox>(form, "groupFilter");

                group.SelectedIndex = 1;
                List<string> titles = grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag == null).Select(r => (string)r.Cells[0].Value).ToList();
                Assert.Equal(3, titles.Count);
                Assert.Contains("  品牌：海康威视  （1 台）", titles);
                Assert.Equal(6, grid.Rows.Count);

                group.SelectedIndex = 2;
                titles = grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag == null).Select(r => (string)r.Cells[0].Value).ToList();
                Assert.Contains("  协议：ONVIF  （2 台）", titles);
                Assert.Contains("  协议：海康 SADP  （1 台）", titles);
                Assert.Equal(2, Rows(form).Count(d => d != null && d.Ip == "198.51.100.10"));
                Assert.Equal(3 + 4, grid.Rows.Count);
            });
        }

        /// <summary>
        /// MainForm reads these variables when constructed, so each is set before the window is
        /// created. Group values protocol and brand select indices 2 and 1. Brand and protocol
        /// values select the equal item, and 中维 SDK is offered though no device reports it. The
        /// English name Dahua matches no brand item, so index 0 stays. Setting null removes the
        /// variables for later tests.
        /// </summary>
        [Fact]
        public void EnvironmentPreselectsGroupingBrandAndProtocol()
        {
            string[] names = { "MYNVR_SCANNER_GROUP", "MYNVR_SCANNER_BRAND", "MYNVR_SCANNER_PROTOCOL" };
            try
            {
                Environment.SetEnvironmentVariable(names[0], "protocol");
                Environment.SetEnvironmentVariable(names[1], CameraProfiles.Dahua);
                Environment.SetEnvironmentVariable(names[2], "中维 SDK");
                TestLan.OnSta(delegate
                {
                    using (MainForm form = new MainForm())
                    {
                        Assert.Equal(2, Get<ComboBox>(form, "groupFilter").SelectedIndex);
                        Assert.Equal(CameraProfiles.Dahua, Get<ComboBox>(form, "brandFilter").SelectedItem);
                        Assert.Equal("中维 SDK", Get<ComboBox>(form, "protocolFilter").SelectedItem);
                    }
                });
                Environment.SetEnvironmentVariable(names[0], "brand");
                Environment.SetEnvironmentVariable(names[1], "Dahua");
                TestLan.OnSta(delegate
                {
                    using (MainForm form = new MainForm())
                    {
                        Assert.Equal(1, Get<ComboBox>(form, "groupFilter").SelectedIndex);
                        Assert.Equal(0, Get<ComboBox>(form, "brandFilter").SelectedIndex);
                    }
                });
            }
            finally
            {
                foreach (string name in names) Environment.SetEnvironmentVariable(name, null);
            }
        }

        [Fact]
        public void CopiesAFieldAllAddressesAndNothingForAnEmptyField()
        {
            WithDevices(form =>
            {
                DataGridView grid = Get<DataGridView>(form, "grid");
                grid.CurrentCell = grid.Rows[0].Cells[0];
                DeviceInfo device = (DeviceInfo)grid.Rows[0].Tag;

                Call(form, "CopyField", "web");
                Assert.Equal(device.WebUrl, Clipboard.GetText());

                grid.CurrentCell = grid.Rows[2].Cells[0];
                Assert.Null(((DeviceInfo)grid.Rows[2].Tag).RtspMain);
                Call(form, "CopyField", "main");
                Assert.Equal(device.WebUrl, Clipboard.GetText());

                Call(form, "CopyAll");
                string[] lines = Clipboard.GetText().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new string[] { "IP: 198.51.100.15", "品牌: 通用 ONVIF", "设备名称: Office", "Web: http://198.51.100.15/",
                    "ONVIF: http://198.51.100.15/onvif/device_service", "RTSP 主码流: ", "RTSP 子码流: " }, lines);
            });
        }

        /// <summary>
        /// A script named xdg-open, put first on PATH with the Unix separator, appends its first
        /// argument to a log. OpenDevice gets an ftp address, then the first row, and only the
        /// row's http address may reach the log. The loop waits up to five seconds for the log,
        /// then 300 ms more for a late second launch.
        /// </summary>
        [Fact]
        public void OpensTheWebPageWithTheSystemBrowser()
        {
            string dir = Path.Combine(Path.GetTempPath(), "open-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "opened");
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + log + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                WithDevices(form =>
                {
                    DeviceInfo ftp = Device("198.51.100.20", CameraProfiles.Generic, "x", "ONVIF");
                    ftp.WebUrl = "ftp://198.51.100.20/";
                    Call(form, "OpenDevice", ftp);
                    Call(form, "OpenDevice", Rows(form)[0]);
                });
                for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
                Thread.Sleep(300);
                Assert.Equal(new string[] { "http://198.51.100.10/" }, File.ReadAllLines(log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// ExportCsv blocks in the modal save dialog, so a WinForms timer drives it, ticking on
        /// this thread inside the dialog's message loop. It takes the visible open form other than
        /// the hidden main window, types the path into the file name box, whose default text starts
        /// with camera-scan-, and clicks accept. The file must start with the UTF-8 byte order mark
        /// and hold the header and the two ONVIF rows.
        /// </summary>
        [Fact]
        public void ExportsTheFilteredDevicesAsCsv()
        {
            string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                WithDevices(form =>
                {
                    Get<ComboBox>(form, "protocolFilter").SelectedItem = "ONVIF";
                    DeviceInfo office = Rows(form)[1];
                    office.Name = "Office \"A\", 2F";
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                    timer.Interval = 200;
                    timer.Tick += delegate
                    {
                        // Fills in the save dialog's file name and accepts it.
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                        if (dialog == null) return;
                        timer.Stop();
                        AllControls(dialog).OfType<ComboBox>().First(c => c.Text.StartsWith("camera-scan-")).Text = file;
                        ((Button)dialog.AcceptButton).PerformClick();
                    };
                    timer.Start();
                    Call(form, "ExportCsv");
                    timer.Dispose();

                    byte[] bytes = File.ReadAllBytes(file);
                    Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                    string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                    Assert.Equal(3, lines.Length);
                    Assert.Equal("IP,品牌,设备名称,型号,发现协议,序列号/MAC,Web地址,ONVIF地址,RTSP主码流,RTSP子码流,最后响应", lines[0]);
                    Assert.StartsWith("\"198.51.100.10\",\"海康威视\",\"Front Door\",", lines[1]);
                    Assert.Equal("\"198.51.100.15\",\"通用 ONVIF\",\"Office \"\"A\"\", 2F\",\"\",\"ONVIF\",\"\",\"http://198.51.100.15/\","
                        + "\"http://198.51.100.15/onvif/device_service\",\"\",\"\",\"" + office.LastSeenText + "\"", lines[2]);
                });
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Two real scans run on the test LAN with the form shown. Every 200 ms the timer checks
        /// the status. At the first status starting with 完成, it saves the device list and status,
        /// clears the HTTP box and scans again; at the next, it closes the form. Past 90 s it
        /// closes the form anyway, leaving first null. The second scan holds six devices, none with
        /// HTTP 指纹, so a new scan replaces the list instead of merging into old rows.
        /// </summary>
        [Fact]
        public void ScansTheTestLanByItselfIntoOneMergedRowPerCamera()
        {
            Dictionary<string, string> vendorProtocols = new Dictionary<string, string>
            {
                { "hikvision", "海康 SADP" }, { "dahua", "大华 DHDiscover" }, { "uniview", "宇视 SDK" }, { "jovision", "中维 SDK" }
            };
            TestLan.OnSta(delegate
            {
                using (MainForm form = new MainForm())
                {
                    Label status = Get<Label>(form, "statusLabel");
                    List<DeviceInfo> devices = Get<List<DeviceInfo>>(form, "devices");
                    List<DeviceInfo> first = null;
                    string firstStatus = null;
                    DateTime deadline = DateTime.Now.AddSeconds(90);
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                    timer.Interval = 200;
                    timer.Tick += delegate
                    {
                        if (DateTime.Now > deadline) form.Close();
                        if (!status.Text.StartsWith("完成")) return;
                        if (first != null)
                        {
                            form.Close();
                            return;
                        }
                        first = new List<DeviceInfo>(devices);
                        firstStatus = status.Text;
                        // The second scan runs without the HTTP sweep.
                        Get<CheckBox>(form, "httpBox").Checked = false;
                        Get<Button>(form, "scanButton").PerformClick();
                    };
                    timer.Start();
                    Application.Run(form);
                    timer.Dispose();

                    Assert.Contains(Get<ComboBox>(form, "interfaceBox").Items.Cast<InterfaceOption>(), o => o.Address == "198.51.100.1" && o.Display.EndsWith("  ·  198.51.100.1"));
                    Assert.NotNull(first);
                    Assert.StartsWith("完成 · 6 台", firstStatus);
                    foreach (Camera camera in TestLan.Cameras().Where(c => c.Vendor != "web"))
                    {
                        DeviceInfo row = Assert.Single(first, d => d.Ip == camera.Ip);
                        Assert.Equal(camera.Brand, row.Brand);
                        Assert.Equal(camera.Model, row.Model);
                        // Each camera except web ones must be one row with ONVIF, plus HTTP 指纹
                        // unless generic, plus its vendor's protocol if mapped. Sorting both lists
                        // makes the order of replies irrelevant.
                        List<string> expected = new List<string> { "ONVIF" };
                        if (camera.Vendor != "generic") expected.Add("HTTP 指纹");
                        if (vendorProtocols.ContainsKey(camera.Vendor)) expected.Add(vendorProtocols[camera.Vendor]);
                        Assert.Equal(expected.OrderBy(p => p), row.Protocol.Split(new string[] { " / " }, StringSplitOptions.None).OrderBy(p => p));
                    }
                    Assert.Equal(6, first.Count);
                    Assert.Equal(6, devices.Count);
                    Assert.DoesNotContain(devices, d => d.Protocol.Contains("HTTP 指纹"));
                }
            });
        }
    }
}
