/*
 * Builds the main window of a local-network camera discovery tool. It runs several discovery
 * scanners in parallel and shows their merged results in a grid that can be filtered and grouped.
 * StartScan starts one background thread per source, and each thread hands devices to a callback
 * that posts them to the UI thread. There AddDevice merges reports by IP into the shared device
 * list, and RebuildGrid redraws the rows. A finisher thread joins all workers and then posts
 * FinishScan, which restores the controls; the copy, open and CSV export actions read the
 * DeviceInfo kept in each row's Tag or in the filtered list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace OnvifScanner
{
    /// <summary>
    /// The form owns the device list and every control; worker threads reach them only by posting
    /// delegates through BeginInvoke.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The scanner objects are created once and reused by every scan. Each worker thread calls
        /// one Scan with the wait in seconds, the adapter address, the report callback and the
        /// cancellation token.
        /// </summary>
        private readonly DiscoveryScanner onvifScanner;
        private readonly SadpScanner sadpScanner;
        private readonly DahuaScanner dahuaScanner;
        private readonly HttpFingerprintScanner httpScanner;
        /// <summary>
        /// Holds one entry per IP address for the current scan and is cleared when a scan starts.
        /// It is only read or changed on the UI thread, because scanner threads hand devices over
        /// through BeginInvoke, so no lock is taken.
        /// </summary>
        private readonly List<DeviceInfo> devices;

        /// <summary>
        /// FilteredDevices compares the brand and protocol selections as strings, while RebuildGrid
        /// reads the group selection by index, so the order of the group items added below is
        /// significant.
        /// </summary>
        private readonly ComboBox brandFilter;
        private readonly ComboBox protocolFilter;
        private readonly ComboBox groupFilter;
        private readonly TextBox searchBox;
        private readonly DataGridView grid;
        private readonly ComboBox interfaceBox;
        private readonly NumericUpDown timeoutBox;
        private readonly CheckBox httpBox;
        private readonly Button scanButton;
        private readonly Button stopButton;
        private readonly Button exportButton;
        private readonly Label statusLabel;
        private readonly Label countLabel;
        /// <summary>
        /// A Windows Forms timer, so its Tick handler runs on the UI thread and may write the
        /// status label directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer clock;
        /// <summary>
        /// Shared by every cell of the group rows.
        /// </summary>
        private readonly Font groupFont;

        /// <summary>
        /// StartScan replaces this source for each scan; StopScan and FormClosing cancel it, and
        /// every worker receives its token.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The threads of the running scan; the finisher thread joins each of them before it posts
        /// FinishScan.
        /// </summary>
        private List<Thread> workers;
        /// <summary>
        /// Set by StartScan and read by ElapsedText, both for the timer refresh and for the final
        /// status.
        /// </summary>
        private DateTime scanStarted;
        /// <summary>
        /// True from StartScan until FinishScan runs. It makes a second StartScan return at once,
        /// and it lets the timer refresh the status only while a scan is running.
        /// </summary>
        private bool scanning;

        public MainForm()
        {
            onvifScanner = new DiscoveryScanner();
            sadpScanner = new SadpScanner();
            dahuaScanner = new DahuaScanner();
            httpScanner = new HttpFingerprintScanner();
            devices = new List<DeviceInfo>();
            brandFilter = new ComboBox();
            protocolFilter = new ComboBox();
            groupFilter = new ComboBox();
            searchBox = new TextBox();
            grid = new DataGridView();
            interfaceBox = new ComboBox();
            timeoutBox = new NumericUpDown();
            httpBox = new CheckBox();
            scanButton = new Button();
            stopButton = new Button();
            exportButton = new Button();
            statusLabel = new Label();
            countLabel = new Label();
            clock = new System.Windows.Forms.Timer();
            groupFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            workers = new List<Thread>();

            Text = "局域网摄像头扫描工具";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1440, 780);
            MinimumSize = new Size(1100, 620);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(15, 23, 42);
            Font = new Font("Microsoft YaHei UI", 9f);

            // The icon is taken from the executable, and any failure keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel header = new Panel();
            header.Height = 96;
            header.BackColor = Color.White;

            Label title = new Label();
            title.Text = "局域网摄像头扫描工具";
            title.Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(15, 118, 110);
            title.AutoSize = true;
            title.Location = new Point(24, 14);
            header.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "海康 SADP  /  大华 DHDiscover  /  宇视  /  中维世纪  /  天地伟业  /  ONVIF";
            subtitle.ForeColor = Color.FromArgb(100, 116, 139);
            subtitle.AutoSize = true;
            subtitle.Location = new Point(27, 60);
            header.Controls.Add(subtitle);

            countLabel.Text = "发现 0 台";
            countLabel.ForeColor = Color.FromArgb(15, 118, 110);
            countLabel.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            countLabel.Dock = DockStyle.Right;
            countLabel.Width = 250;
            countLabel.TextAlign = ContentAlignment.MiddleCenter;
            header.Controls.Add(countLabel);

            Panel toolbar = new Panel();
            toolbar.Height = 62;
            toolbar.BackColor = Color.FromArgb(248, 250, 252);

            Label interfaceLabel = new Label();
            interfaceLabel.Text = "网卡";
            interfaceLabel.AutoSize = true;
            interfaceLabel.ForeColor = Color.FromArgb(71, 85, 105);
            interfaceLabel.Location = new Point(24, 22);
            toolbar.Controls.Add(interfaceLabel);

            interfaceBox.DropDownStyle = ComboBoxStyle.DropDownList;
            interfaceBox.Location = new Point(62, 18);
            interfaceBox.Width = 250;
            interfaceBox.FlatStyle = FlatStyle.Flat;
            interfaceBox.BackColor = Color.White;
            interfaceBox.ForeColor = Color.FromArgb(15, 23, 42);
            toolbar.Controls.Add(interfaceBox);

            Label timeoutLabel = new Label();
            timeoutLabel.Text = "等待";
            timeoutLabel.AutoSize = true;
            timeoutLabel.ForeColor = Color.FromArgb(71, 85, 105);
            timeoutLabel.Location = new Point(326, 22);
            toolbar.Controls.Add(timeoutLabel);

            // The wait is limited to 1 through 15 seconds and is read only once, when a scan
            // starts. Some workers raise it to a minimum of their own.
            timeoutBox.Minimum = 1;
            timeoutBox.Maximum = 15;
            timeoutBox.Value = 4;
            timeoutBox.Width = 54;
            timeoutBox.Location = new Point(366, 18);
            timeoutBox.BackColor = Color.White;
            timeoutBox.ForeColor = Color.FromArgb(15, 23, 42);
            timeoutBox.BorderStyle = BorderStyle.FixedSingle;
            toolbar.Controls.Add(timeoutBox);

            Label secondLabel = new Label();
            secondLabel.Text = "秒";
            secondLabel.AutoSize = true;
            secondLabel.ForeColor = Color.FromArgb(71, 85, 105);
            secondLabel.Location = new Point(424, 22);
            toolbar.Controls.Add(secondLabel);

            httpBox.Text = "HTTP 指纹补充";
            httpBox.AutoSize = true;
            // Checked by default. StartScan reads it to decide whether the HTTP worker is started
            // at all.
            httpBox.Checked = true;
            httpBox.ForeColor = Color.FromArgb(51, 65, 85);
            httpBox.Location = new Point(458, 20);
            toolbar.Controls.Add(httpBox);

            scanButton.Text = "开始扫描";
            scanButton.Location = new Point(600, 14);
            scanButton.Width = 112;
            scanButton.Height = 34;
            scanButton.FlatStyle = FlatStyle.Flat;
            scanButton.FlatAppearance.BorderSize = 0;
            scanButton.BackColor = Color.FromArgb(13, 148, 136);
            scanButton.ForeColor = Color.White;
            scanButton.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            scanButton.Click += delegate { StartScan(); };
            toolbar.Controls.Add(scanButton);

            stopButton.Text = "停止";
            stopButton.Location = new Point(720, 14);
            stopButton.Width = 76;
            stopButton.Height = 34;
            stopButton.FlatStyle = FlatStyle.Flat;
            stopButton.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            stopButton.BackColor = Color.White;
            stopButton.ForeColor = Color.FromArgb(51, 65, 85);
            // Stop is enabled only while a scan runs. StartScan and FinishScan switch it along
            // with the scan button.
            stopButton.Enabled = false;
            stopButton.Click += delegate { StopScan(); };
            toolbar.Controls.Add(stopButton);

            exportButton.Text = "导出 CSV";
            exportButton.Location = new Point(804, 14);
            exportButton.Width = 94;
            exportButton.Height = 34;
            exportButton.FlatStyle = FlatStyle.Flat;
            exportButton.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            exportButton.BackColor = Color.White;
            exportButton.ForeColor = Color.FromArgb(51, 65, 85);
            exportButton.Click += delegate { ExportCsv(); };
            toolbar.Controls.Add(exportButton);

            statusLabel.Text = "就绪";
            statusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            statusLabel.Dock = DockStyle.Right;
            statusLabel.Width = 190;
            statusLabel.TextAlign = ContentAlignment.MiddleRight;
            statusLabel.Padding = new Padding(0, 0, 10, 0);
            toolbar.Controls.Add(statusLabel);

            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            // Columns are added by hand and DataSource stays null, so AddDeviceRow fills rows by
            // position. DataPropertyName is used only by the tooltip handler below.
            grid.AutoGenerateColumns = false;
            grid.EnableHeadersVisualStyles = false;
            grid.GridColor = Color.FromArgb(226, 232, 240);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 241, 245);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(15, 23, 42);
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 241, 245);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            grid.ColumnHeadersHeight = 36;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(204, 251, 241);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
            grid.DefaultCellStyle.Font = new Font("Consolas", 9f);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            grid.RowTemplate.Height = 30;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            // Header cells report RowIndex -1, and group rows carry no DeviceInfo tag, so neither
            // one opens a browser.
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0)
                {
                    DeviceInfo device = DeviceFromRow(e.RowIndex);
                    if (device != null) OpenDevice(device);
                }
            };
            // The tooltip reads, through reflection, the DeviceInfo property named by the column's
            // DataPropertyName, so every column must name a public property of DeviceInfo. For the
            // serial column this is Serial alone, even when the cell shows the MAC instead. Group
            // rows return before any lookup.
            grid.CellToolTipTextNeeded += delegate(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                {
                    DeviceInfo device = DeviceFromRow(e.RowIndex);
                    if (device == null) return;
                    string property = grid.Columns[e.ColumnIndex].DataPropertyName;
                    object value = typeof(DeviceInfo).GetProperty(property).GetValue(device, null);
                    e.ToolTipText = value == null ? "" : value.ToString();
                }
            };

            // The order of these calls fixes the column order, and AddDeviceRow passes its values
            // in exactly this order, so the two must change together.
            AddColumn("Ip", "IP 地址", 105);
            AddColumn("Brand", "品牌", 90);
            AddColumn("WebUrl", "Web 地址", 150);
            AddColumn("OnvifUrl", "ONVIF 地址", 220);
            AddColumn("RtspMain", "RTSP 主码流", 285);
            AddColumn("RtspSub", "RTSP 子码流", 285);
            AddColumn("Name", "设备名称", 145);
            AddColumn("Model", "型号", 145);
            AddColumn("Protocol", "发现协议", 145);
            AddColumn("Serial", "序列号 / MAC", 125);
            AddColumn("LastSeenText", "最后响应", 75);
            grid.DataSource = null;
            if (grid.Columns.Count > 0)
            {
                // Scrolls the grid horizontally back to the first column; RebuildGrid, StartScan
                // and FinishScan repeat this call.
                grid.FirstDisplayedScrollingColumnIndex = 0;
            }

            // Each copy item passes a key string that CopyField matches. All items act on the
            // current row and do nothing when it is a group row or when no row is current.
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem copyIp = new ToolStripMenuItem("复制 IP");
            copyIp.Click += delegate { CopyField("ip"); };
            ToolStripMenuItem copyWeb = new ToolStripMenuItem("复制 Web 地址");
            copyWeb.Click += delegate { CopyField("web"); };
            ToolStripMenuItem copyOnvif = new ToolStripMenuItem("复制 ONVIF 地址");
            copyOnvif.Click += delegate { CopyField("onvif"); };
            ToolStripMenuItem copyMain = new ToolStripMenuItem("复制 RTSP 主码流");
            copyMain.Click += delegate { CopyField("main"); };
            ToolStripMenuItem copySub = new ToolStripMenuItem("复制 RTSP 子码流");
            copySub.Click += delegate { CopyField("sub"); };
            ToolStripMenuItem open = new ToolStripMenuItem("在浏览器中打开");
            open.Click += delegate { OpenSelected(); };
            ToolStripMenuItem copyAll = new ToolStripMenuItem("复制全部地址");
            copyAll.Click += delegate { CopyAll(); };
            menu.Items.Add(copyIp);
            menu.Items.Add(copyWeb);
            menu.Items.Add(copyOnvif);
            menu.Items.Add(copyMain);
            menu.Items.Add(copySub);
            menu.Items.Add(copyAll);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(open);
            grid.ContextMenuStrip = menu;

            StatusStrip statusStrip = new StatusStrip();
            statusStrip.BackColor = Color.FromArgb(241, 245, 249);
            statusStrip.ForeColor = Color.FromArgb(71, 85, 105);
            statusStrip.SizingGrip = false;
            ToolStripStatusLabel left = new ToolStripStatusLabel("无需登录 · 海康 / 大华 / 宇视 / 中维 / 天地 / ONVIF");
            left.Spring = true;
            left.TextAlign = ContentAlignment.MiddleLeft;
            statusStrip.Items.Add(left);
            ToolStripStatusLabel right = new ToolStripStatusLabel("版权：示例软件工作室");
            right.AutoSize = true;
            right.ForeColor = Color.FromArgb(100, 116, 139);
            right.Margin = new Padding(12, 0, 4, 0);
            statusStrip.Items.Add(right);

            Panel filterBar = new Panel();
            filterBar.Height = 52;
            filterBar.BackColor = Color.FromArgb(248, 250, 252);

            Label brandLabel = new Label();
            brandLabel.Text = "品牌";
            brandLabel.AutoSize = true;
            brandLabel.ForeColor = Color.FromArgb(71, 85, 105);
            brandLabel.Location = new Point(24, 17);
            filterBar.Controls.Add(brandLabel);

            brandFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            brandFilter.Location = new Point(62, 13);
            brandFilter.Width = 120;
            brandFilter.FlatStyle = FlatStyle.Flat;
            brandFilter.BackColor = Color.White;
            brandFilter.ForeColor = Color.FromArgb(15, 23, 42);
            // The first item turns the brand filter off; every other item must equal
            // DeviceInfo.Brand exactly to keep a device.
            brandFilter.Items.AddRange(new object[] { "全部品牌", CameraProfiles.Hikvision, CameraProfiles.Dahua, CameraProfiles.Uniview, CameraProfiles.TVT, CameraProfiles.Jovision, CameraProfiles.Tiandy, CameraProfiles.Generic });
            brandFilter.SelectedIndex = 0;
            filterBar.Controls.Add(brandFilter);

            Label protocolLabel = new Label();
            protocolLabel.Text = "协议";
            protocolLabel.AutoSize = true;
            protocolLabel.ForeColor = Color.FromArgb(71, 85, 105);
            protocolLabel.Location = new Point(200, 17);
            filterBar.Controls.Add(protocolLabel);

            protocolFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            protocolFilter.Location = new Point(238, 13);
            protocolFilter.Width = 150;
            protocolFilter.FlatStyle = FlatStyle.Flat;
            protocolFilter.BackColor = Color.White;
            protocolFilter.ForeColor = Color.FromArgb(15, 23, 42);
            // Apart from the first item, each entry is searched for as a case-insensitive
            // substring of DeviceInfo.Protocol, so it has to match the text the scanners write
            // there.
            protocolFilter.Items.AddRange(new object[] { "全部协议", "海康 SADP", "大华 DHDiscover", "ONVIF", "HTTP 指纹", "宇视 SDK", "中维 SDK" });
            protocolFilter.SelectedIndex = 0;
            filterBar.Controls.Add(protocolFilter);

            Label groupLabel = new Label();
            groupLabel.Text = "分组";
            groupLabel.AutoSize = true;
            groupLabel.ForeColor = Color.FromArgb(71, 85, 105);
            groupLabel.Location = new Point(406, 17);
            filterBar.Controls.Add(groupLabel);

            groupFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            groupFilter.Location = new Point(444, 13);
            groupFilter.Width = 128;
            groupFilter.FlatStyle = FlatStyle.Flat;
            groupFilter.BackColor = Color.White;
            groupFilter.ForeColor = Color.FromArgb(15, 23, 42);
            // RebuildGrid chooses the mode by index, not by text: 0 lists devices flat, 1 groups
            // them by brand, and any other index groups them by protocol.
            groupFilter.Items.AddRange(new object[] { "不分组", "按品牌分组", "按协议分组" });
            groupFilter.SelectedIndex = 0;
            filterBar.Controls.Add(groupFilter);

            Label searchLabel = new Label();
            searchLabel.Text = "搜索";
            searchLabel.AutoSize = true;
            searchLabel.ForeColor = Color.FromArgb(71, 85, 105);
            searchLabel.Location = new Point(590, 17);
            filterBar.Controls.Add(searchLabel);

            searchBox.Location = new Point(628, 13);
            searchBox.Width = 190;
            searchBox.BorderStyle = BorderStyle.FixedSingle;
            searchBox.BackColor = Color.White;
            searchBox.ForeColor = Color.FromArgb(15, 23, 42);
            filterBar.Controls.Add(searchBox);

            Button clearFilter = new Button();
            clearFilter.Text = "重置筛选";
            clearFilter.Location = new Point(834, 11);
            clearFilter.Width = 94;
            clearFilter.Height = 30;
            clearFilter.FlatStyle = FlatStyle.Flat;
            clearFilter.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            clearFilter.BackColor = Color.White;
            clearFilter.ForeColor = Color.FromArgb(51, 65, 85);
            // Each assignment raises its own change event, and so a rebuild, only when the value
            // actually changes. The final RebuildGrid also covers a reset when no filter was set.
            clearFilter.Click += delegate
            {
                brandFilter.SelectedIndex = 0;
                protocolFilter.SelectedIndex = 0;
                groupFilter.SelectedIndex = 0;
                searchBox.Text = "";
                RebuildGrid();
            };
            filterBar.Controls.Add(clearFilter);

            Label filterHint = new Label();
            filterHint.Text = "可按品牌/协议筛选，或按品牌/协议分组显示";
            filterHint.AutoSize = true;
            filterHint.ForeColor = Color.FromArgb(148, 163, 184);
            filterHint.Location = new Point(946, 18);
            filterBar.Controls.Add(filterHint);

            // The handlers are attached after the initial selections above, so those selections
            // trigger no rebuild. From here on, every filter, grouping or search change redraws
            // the grid.
            brandFilter.SelectedIndexChanged += delegate { RebuildGrid(); };
            protocolFilter.SelectedIndexChanged += delegate { RebuildGrid(); };
            groupFilter.SelectedIndexChanged += delegate { RebuildGrid(); };
            searchBox.TextChanged += delegate { RebuildGrid(); };

            // Every 500 ms the timer refreshes the elapsed time and device count while a scan
            // runs.
            clock.Interval = 500;
            clock.Tick += delegate { UpdateStatus(); };

            // Five stacked rows: the fixed heights match the panel heights set above, and the grid
            // row takes all remaining space.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 5;
            layout.BackColor = Color.White;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));

            header.Dock = DockStyle.Fill;
            toolbar.Dock = DockStyle.Fill;
            filterBar.Dock = DockStyle.Fill;
            grid.Dock = DockStyle.Fill;
            statusStrip.Dock = DockStyle.Fill;
            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(toolbar, 0, 1);
            layout.Controls.Add(filterBar, 0, 2);
            layout.Controls.Add(grid, 0, 3);
            layout.Controls.Add(statusStrip, 0, 4);
            Controls.Add(layout);

            // Environment variables can preselect the grouping, brand and protocol. A group value
            // other than the two recognised words keeps the default. A brand or protocol value
            // must equal an item's text exactly, or it is ignored.
            string env = Environment.GetEnvironmentVariable("MYNVR_SCANNER_GROUP");
            if (env == "brand") groupFilter.SelectedIndex = 1;
            else if (env == "protocol") groupFilter.SelectedIndex = 2;

            string envBrand = Environment.GetEnvironmentVariable("MYNVR_SCANNER_BRAND");
            if (!string.IsNullOrEmpty(envBrand))
            {
                int idx = brandFilter.Items.IndexOf(envBrand);
                if (idx >= 0) brandFilter.SelectedIndex = idx;
            }
            string envProtocol = Environment.GetEnvironmentVariable("MYNVR_SCANNER_PROTOCOL");
            if (!string.IsNullOrEmpty(envProtocol))
            {
                int idx = protocolFilter.Items.IndexOf(envProtocol);
                if (idx >= 0) protocolFilter.SelectedIndex = idx;
            }

            // Starting here rather than in the constructor means the window handle already exists
            // when workers begin posting results through BeginInvoke.
            Shown += delegate
            {
                PopulateInterfaces();
                StartScan();
            };
            // Closing only signals cancellation. The workers are background threads, so they do
            // not keep the process alive, and once the form is disposed their BeginInvoke calls
            // are skipped or their exceptions swallowed.
            FormClosing += delegate
            {
                if (cancellation != null) cancellation.Cancel();
            };
        }

        /// <summary>
        /// The minimum width equals the starting width, so a column can be widened but never made
        /// narrower than it starts. Sorting is off because RebuildGrid sets the row order, group
        /// rows included.
        /// </summary>
        private void AddColumn(string property, string header, int width)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = property;
            column.HeaderText = header;
            column.Width = width;
            column.MinimumWidth = width;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Rebuilds the adapter list. The first entry has an empty address and stands for all
        /// adapters; after it comes one entry per distinct IPv4 address on adapters that are up and
        /// not loopback. An address found on two adapters is listed once, under the first one. If
        /// enumeration throws, the entries gathered so far remain and the first entry is still
        /// selected.
        /// </summary>
        private void PopulateInterfaces()
        {
            interfaceBox.Items.Clear();
            InterfaceOption all = new InterfaceOption();
            all.Display = "全部网卡（自动）";
            all.Address = "";
            interfaceBox.Items.Add(all);
            HashSet<string> seen = new HashSet<string>();
            try
            {
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus != OperationalStatus.Up) continue;
                    if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string address = unicast.Address.ToString();
                        if (!seen.Add(address)) continue;
                        InterfaceOption item = new InterfaceOption();
                        item.Display = network.Name + "  ·  " + address;
                        item.Address = address;
                        interfaceBox.Items.Add(item);
                    }
                }
            }
            catch { }
            interfaceBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Resets the device list and the controls, then starts one background thread per discovery
        /// source plus a finisher thread. Workers report devices through a callback that posts
        /// AddDevice to the UI thread. Calls made while a scan is running return at once.
        /// </summary>
        private void StartScan()
        {
            if (scanning) return;
            if (interfaceBox.Items.Count == 0) PopulateInterfaces();
            devices.Clear();
            RebuildGrid();
            if (grid.Columns.Count > 0) grid.FirstDisplayedScrollingColumnIndex = 0;
            scanning = true;
            scanStarted = DateTime.Now;
            scanButton.Enabled = false;
            stopButton.Enabled = true;
            exportButton.Enabled = false;
            interfaceBox.Enabled = false;
            timeoutBox.Enabled = false;
            httpBox.Enabled = false;
            statusLabel.Text = "扫描中…";
            countLabel.Text = "发现 0 台";
            cancellation = new CancellationTokenSource();
            clock.Start();
            // The wait, adapter and token are copied into locals before any thread starts, so the
            // worker lambdas never read controls from other threads.
            int timeout = (int)timeoutBox.Value;
            InterfaceOption option = interfaceBox.SelectedItem as InterfaceOption;
            // An empty address comes from the all-adapters entry or from having no selection.
            string address = option == null ? "" : option.Address;
            CancellationToken token = cancellation.Token;
            // Runs on worker threads. IsDisposed is checked first, and the try catches the
            // exception BeginInvoke raises if the form is torn down between the check and the
            // call.
            Action<DeviceInfo> report = delegate(DeviceInfo device)
            {
                if (!IsDisposed)
                {
                    try { BeginInvoke(new Action<DeviceInfo>(AddDevice), device); } catch { }
                }
            };
            workers = new List<Thread>();
            workers.Add(NewWorker("ONVIF", () => onvifScanner.Scan(timeout, address, report, token)));
            workers.Add(NewWorker("海康 SADP", () => sadpScanner.Scan(timeout, address, report, token)));
            workers.Add(NewWorker("大华 DHDiscover", () => dahuaScanner.Scan(timeout, address, report, token)));
            if (httpBox.Checked)
            {
                // The box's maximum is 15, so Math.Max always gives this worker 15 seconds,
                // whatever wait is set. The worker exists only when the HTTP option is checked.
                workers.Add(NewWorker("HTTP 指纹", () => httpScanner.Scan(Math.Max(timeout, 15), address, report, token)));
            }
            // The two native helpers wait at least 6 seconds: a wait of 4 becomes 6, while a wait
            // of 10 stays 10. They receive no adapter address.
            workers.Add(NewWorker("宇视 SDK", () => NativeDiscovery.Scan("uniview", "UNVDiscovery.exe", CameraProfiles.Uniview, "宇视 SDK", Math.Max(timeout, 6), report, token)));
            workers.Add(NewWorker("中维 SDK", () => NativeDiscovery.Scan("jovision", "JovisionDiscovery.exe", CameraProfiles.Jovision, "中维 SDK", Math.Max(timeout, 6), report, token)));
            // Join returns only once each worker has ended, whether it finished, was cancelled or
            // threw. So FinishScan is posted once per scan, after the last worker ends.
            Thread finisher = new Thread(delegate()
            {
                foreach (Thread worker in workers)
                {
                    try { worker.Join(); } catch { }
                }
                if (!IsDisposed)
                {
                    try { BeginInvoke(new Action(FinishScan)); } catch { }
                }
            });
            finisher.IsBackground = true;
            finisher.Start();
        }

        /// <summary>
        /// Starts the thread before returning it. An exception from the scanner ends only that
        /// worker and writes its name and message to the status label, while the other workers keep
        /// running. Because the thread still ends, a failing source does not hold back FinishScan.
        /// </summary>
        private Thread NewWorker(string name, ThreadStart action)
        {
            Thread thread = new Thread(delegate()
            {
                try { action(); }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        try { BeginInvoke(new Action(delegate { statusLabel.Text = name + " 扫描异常：" + ex.Message; })); } catch { }
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. Devices are keyed by IP: the first report for
        /// an address is stored as it is, and later reports for the same address are merged into
        /// that stored object instead of adding a row.
        /// </summary>
        private void AddDevice(DeviceInfo device)
        {
            if (IsDisposed) return;
            DeviceInfo existing = null;
            for (int index = 0; index < devices.Count; index++)
            {
                if (devices[index].Ip == device.Ip)
                {
                    existing = devices[index];
                    break;
                }
            }
            if (existing == null)
            {
                devices.Add(device);
            }
            else
            {
                // 合并时把型号、序列号、MAC 等字段补进同一行，别把型号信息丢掉。
                if (!string.IsNullOrEmpty(device.Brand) && (string.IsNullOrEmpty(existing.Brand) || existing.Brand == CameraProfiles.Generic)) existing.Brand = device.Brand;
                // Name is replaced when it is empty or still holds the fixed placeholder device
                // name, so a real name from a later report wins over it.
                if (!string.IsNullOrEmpty(device.Name) && (string.IsNullOrEmpty(existing.Name) || existing.Name == "ONVIF 设备")) existing.Name = device.Name;
                // The remaining fields keep the first non-empty value: a later report fills a gap
                // but never overwrites a value already stored.
                if (string.IsNullOrEmpty(existing.Model) && !string.IsNullOrEmpty(device.Model)) existing.Model = device.Model;
                if (string.IsNullOrEmpty(existing.Serial) && !string.IsNullOrEmpty(device.Serial)) existing.Serial = device.Serial;
                if (string.IsNullOrEmpty(existing.Mac) && !string.IsNullOrEmpty(device.Mac)) existing.Mac = device.Mac;
                if (string.IsNullOrEmpty(existing.WebUrl) && !string.IsNullOrEmpty(device.WebUrl)) existing.WebUrl = device.WebUrl;
                if (string.IsNullOrEmpty(existing.OnvifUrl) && !string.IsNullOrEmpty(device.OnvifUrl)) existing.OnvifUrl = device.OnvifUrl;
                if (string.IsNullOrEmpty(existing.RtspMain) && !string.IsNullOrEmpty(device.RtspMain)) existing.RtspMain = device.RtspMain;
                if (string.IsNullOrEmpty(existing.RtspSub) && !string.IsNullOrEmpty(device.RtspSub)) existing.RtspSub = device.RtspSub;
                if (string.IsNullOrEmpty(existing.Endpoint) && !string.IsNullOrEmpty(device.Endpoint)) existing.Endpoint = device.Endpoint;
                // Each repeated report refreshes LastSeen and adds this report's protocol to the
                // stored entry.
                existing.LastSeen = DateTime.Now;
                CameraProfiles.AddProtocol(existing, device.Protocol);
            }
            // After every report the counts and the whole grid are rebuilt, so each arriving
            // device redraws all rows.
            UpdateCounts();
            RebuildGrid();
            statusLabel.Text = "扫描中 · " + devices.Count + " 台";
        }

        /// <summary>
        /// Applies the brand filter, then the protocol filter, then the search, and keeps devices
        /// in list order. A null selection, the first combo item or an empty keyword turns the
        /// matching filter off. The protocol test is a substring match on the combined protocol
        /// text, so a device reported by several sources passes for each of them. The trimmed
        /// keyword is searched for, ignoring case, across the joined fields, where string.Join
        /// treats a null field as empty.
        /// </summary>
        private List<DeviceInfo> FilteredDevices()
        {
            string brandChoice = brandFilter.SelectedItem as string;
            string protocolChoice = protocolFilter.SelectedItem as string;
            string keyword = searchBox.Text.Trim();
            List<DeviceInfo> result = new List<DeviceInfo>();
            foreach (DeviceInfo device in devices)
            {
                if (!string.IsNullOrEmpty(brandChoice) && brandChoice != "全部品牌" && device.Brand != brandChoice) continue;
                if (!string.IsNullOrEmpty(protocolChoice) && protocolChoice != "全部协议"
                    && (device.Protocol == null || device.Protocol.IndexOf(protocolChoice, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                if (keyword.Length > 0)
                {
                    string blob = string.Join(" ", new string[] { device.Ip, device.Brand, device.Name, device.Model, device.Serial, device.Mac, device.Protocol, device.WebUrl, device.OnvifUrl, device.RtspMain, device.RtspSub });
                    if (blob.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                result.Add(device);
            }
            return result;
        }

        /// <summary>
        /// Redraws every row from FilteredDevices and keeps the selection by IP. In the brand mode,
        /// devices with no brand fall under a placeholder key. Groups are ordered by SortedKeys,
        /// and each group starts with a header row that shows its device count; with nothing
        /// filtered in, no rows are written.
        /// </summary>
        private void RebuildGrid()
        {
            if (grid.Columns.Count == 0) return;
            DeviceInfo selected = SelectedDevice();
            string selectedIp = selected == null ? "" : selected.Ip;
            List<DeviceInfo> filtered = FilteredDevices();
            grid.Rows.Clear();
            int mode = groupFilter.SelectedIndex;
            if (mode == 0)
            {
                foreach (DeviceInfo device in filtered)
                {
                    AddDeviceRow(device);
                }
            }
            else if (mode == 1)
            {
                Dictionary<string, List<DeviceInfo>> groups = new Dictionary<string, List<DeviceInfo>>();
                foreach (DeviceInfo device in filtered)
                {
                    string key = string.IsNullOrEmpty(device.Brand) ? "未识别" : device.Brand;
                    if (!groups.ContainsKey(key)) groups[key] = new List<DeviceInfo>();
                    groups[key].Add(device);
                }
                foreach (string key in SortedKeys(groups))
                {
                    AddGroupRow("品牌：" + key, groups[key].Count);
                    foreach (DeviceInfo device in groups[key]) AddDeviceRow(device);
                }
            }
            else
            {
                Dictionary<string, List<DeviceInfo>> groups = new Dictionary<string, List<DeviceInfo>>();
                foreach (DeviceInfo device in filtered)
                {
                    string protocols = string.IsNullOrEmpty(device.Protocol) ? "未识别" : device.Protocol;
                    // The protocol text is split on " / ", so a device whose protocol reads "A /
                    // B" is listed under both group A and group B. The grid then holds more device
                    // rows than devices, while UpdateCounts still counts each device once. The
                    // Contains check stops a repeated part from listing a device twice in one
                    // group.
                    foreach (string part in protocols.Split(new string[] { " / " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string key = part.Trim();
                        if (key.Length == 0) key = "未识别";
                        if (!groups.ContainsKey(key)) groups[key] = new List<DeviceInfo>();
                        if (!groups[key].Contains(device)) groups[key].Add(device);
                    }
                }
                foreach (string key in SortedKeys(groups))
                {
                    AddGroupRow("协议：" + key, groups[key].Count);
                    foreach (DeviceInfo device in groups[key]) AddDeviceRow(device);
                }
            }
            UpdateCounts();
            if (grid.Columns.Count > 0)
            {
                grid.FirstDisplayedScrollingColumnIndex = 0;
            }
            // The selection goes back to the first row whose device has the saved IP; in protocol
            // mode that is the copy under the first group in sort order. If that device is now
            // filtered out, this loop selects nothing.
            if (selectedIp.Length > 0)
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    DeviceInfo device = row.Tag as DeviceInfo;
                    if (device != null && device.Ip == selectedIp)
                    {
                        grid.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the group keys with the current culture's string order.
        /// </summary>
        private static List<string> SortedKeys(Dictionary<string, List<DeviceInfo>> groups)
        {
            List<string> keys = new List<string>(groups.Keys);
            keys.Sort(StringComparer.CurrentCulture);
            return keys;
        }

        /// <summary>
        /// Adds a styled header row whose Tag is null, so DeviceFromRow and SelectedDevice return
        /// null for it. Only the first cell receives text: the title followed by the device count,
        /// for example the count 3 for a group of three devices.
        /// </summary>
        private void AddGroupRow(string title, int count)
        {
            int rowIndex = grid.Rows.Add();
            DataGridViewRow row = grid.Rows[rowIndex];
            row.ReadOnly = true;
            row.Height = 30;
            row.Tag = null;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                row.Cells[i].Style.BackColor = Color.FromArgb(232, 241, 245);
                row.Cells[i].Style.ForeColor = Color.FromArgb(15, 118, 110);
                row.Cells[i].Style.SelectionBackColor = Color.FromArgb(204, 251, 241);
                row.Cells[i].Style.SelectionForeColor = Color.FromArgb(15, 23, 42);
                row.Cells[i].Style.Font = groupFont;
            }
            row.Cells[0].Value = "  " + title + "  （" + count + " 台）";
        }

        /// <summary>
        /// Values go in by position and must follow the column order set in the constructor. The
        /// serial column falls back to the MAC when Serial is empty. The Tag links the row back to
        /// its DeviceInfo for the tooltip, copy and open actions.
        /// </summary>
        private void AddDeviceRow(DeviceInfo device)
        {
            int rowIndex = grid.Rows.Add(
                device.Ip,
                device.Brand,
                device.WebUrl,
                device.OnvifUrl,
                device.RtspMain,
                device.RtspSub,
                device.Name,
                device.Model,
                device.Protocol,
                string.IsNullOrEmpty(device.Serial) ? device.Mac : device.Serial,
                device.LastSeenText);
            grid.Rows[rowIndex].Tag = device;
        }

        /// <summary>
        /// Returns null for an index outside the rows and for group rows, whose Tag is null.
        /// </summary>
        private DeviceInfo DeviceFromRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return null;
            return grid.Rows[rowIndex].Tag as DeviceInfo;
        }

        /// <summary>
        /// Counts the devices that pass the filters rather than grid rows, so devices shown in two
        /// groups are not counted twice. When nothing is hidden the label shows only the total;
        /// otherwise it shows the total and the shown count, for example 12 found with 5 shown.
        /// Export becomes enabled as soon as one device is shown, even in the middle of a scan.
        /// </summary>
        private void UpdateCounts()
        {
            int shown = FilteredDevices().Count;
            countLabel.Text = shown == devices.Count ? "发现 " + devices.Count + " 台" : "发现 " + devices.Count + " 台 · 显示 " + shown + " 台";
            exportButton.Enabled = shown > 0;
        }

        /// <summary>
        /// Posted by the finisher thread after every worker has ended. It re-enables the controls
        /// that StartScan disabled, writes the final count and elapsed time, and scrolls the grid
        /// to its top-left cell.
        /// </summary>
        private void FinishScan()
        {
            scanning = false;
            clock.Stop();
            int shown = FilteredDevices().Count;
            scanButton.Enabled = true;
            stopButton.Enabled = false;
            exportButton.Enabled = shown > 0;
            interfaceBox.Enabled = true;
            timeoutBox.Enabled = true;
            httpBox.Enabled = true;
            statusLabel.Text = "完成 · " + devices.Count + " 台 · " + ElapsedText();
            if (grid.Columns.Count > 0)
            {
                grid.FirstDisplayedScrollingColumnIndex = 0;
            }
            if (grid.Rows.Count > 0)
            {
                grid.FirstDisplayedScrollingRowIndex = 0;
            }
        }

        /// <summary>
        /// Only signals cancellation. The controls stay disabled until every worker returns and
        /// FinishScan runs. Before the first scan there is no source, so only the status text
        /// changes.
        /// </summary>
        private void StopScan()
        {
            if (cancellation != null) cancellation.Cancel();
            statusLabel.Text = "正在停止…";
        }

        /// <summary>
        /// Called by the timer; once FinishScan clears scanning, the final status it wrote is left
        /// unchanged.
        /// </summary>
        private void UpdateStatus()
        {
            if (scanning)
            {
                statusLabel.Text = "扫描中 · " + devices.Count + " 台 · " + ElapsedText();
            }
        }

        /// <summary>
        /// Time since StartScan with one decimal place; for example, 3.46 seconds gives 3.5s.
        /// </summary>
        private string ElapsedText()
        {
            TimeSpan elapsed = DateTime.Now - scanStarted;
            return string.Format("{0:0.0}s", elapsed.TotalSeconds);
        }

        /// <summary>
        /// Uses the current row rather than the selection. A group row, or having no current row,
        /// gives null.
        /// </summary>
        private DeviceInfo SelectedDevice()
        {
            if (grid.CurrentRow == null || grid.CurrentRow.Index < 0) return null;
            return grid.CurrentRow.Tag as DeviceInfo;
        }

        /// <summary>
        /// The key chooses one field. An unknown key or an empty field copies nothing and leaves
        /// the status unchanged, and a clipboard failure is ignored.
        /// </summary>
        private void CopyField(string field)
        {
            DeviceInfo device = SelectedDevice();
            if (device == null) return;
            string value = "";
            if (field == "ip") value = device.Ip;
            else if (field == "web") value = device.WebUrl;
            else if (field == "onvif") value = device.OnvifUrl;
            else if (field == "main") value = device.RtspMain;
            else if (field == "sub") value = device.RtspSub;
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                Clipboard.SetText(value);
                statusLabel.Text = "已复制";
            }
            catch { }
        }

        /// <summary>
        /// Copies one labelled line per field, including empty ones, so the text always has seven
        /// lines.
        /// </summary>
        private void CopyAll()
        {
            DeviceInfo device = SelectedDevice();
            if (device == null) return;
            StringBuilder text = new StringBuilder();
            text.AppendLine("IP: " + device.Ip);
            text.AppendLine("品牌: " + device.Brand);
            text.AppendLine("设备名称: " + device.Name);
            text.AppendLine("Web: " + device.WebUrl);
            text.AppendLine("ONVIF: " + device.OnvifUrl);
            text.AppendLine("RTSP 主码流: " + device.RtspMain);
            text.AppendLine("RTSP 子码流: " + device.RtspSub);
            try
            {
                Clipboard.SetText(text.ToString());
                statusLabel.Text = "已复制全部地址";
            }
            catch { }
        }

        private void OpenSelected()
        {
            DeviceInfo device = SelectedDevice();
            if (device != null) OpenDevice(device);
        }

        private void OpenDevice(DeviceInfo device)
        {
            try
            {
                string target = string.IsNullOrEmpty(device.WebUrl) ? "http://" + device.Ip + "/" : device.WebUrl;
                Uri uri;
                if (!Uri.TryCreate(target, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
                try { System.Diagnostics.Process.Start(target); }
                // Mono on Linux does not hand a URL on to xdg-open by itself, so it is called by name.
                catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix) { System.Diagnostics.Process.Start("xdg-open", "\"" + target + "\""); }
            }
            catch { }
        }

        /// <summary>
        /// Exports the filtered devices once each and ignores grouping, so a device listed under
        /// two protocol groups gives one line. The column order here differs from the grid: name
        /// and model come before the URLs.
        /// </summary>
        private void ExportCsv()
        {
            List<DeviceInfo> rows = FilteredDevices();
            if (rows.Count == 0) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV 文件 (*.csv)|*.csv";
                // The suggested file name holds the local time down to seconds, so exports from
                // different scans get different default names.
                dialog.FileName = "camera-scan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                StringBuilder lines = new StringBuilder();
                lines.AppendLine("IP,品牌,设备名称,型号,发现协议,序列号/MAC,Web地址,ONVIF地址,RTSP主码流,RTSP子码流,最后响应");
                foreach (DeviceInfo device in rows)
                {
                    lines.AppendLine(string.Join(",", new string[]
                    {
                        Csv(device.Ip),
                        Csv(device.Brand),
                        Csv(device.Name),
                        Csv(device.Model),
                        Csv(device.Protocol),
                        Csv(string.IsNullOrEmpty(device.Serial) ? device.Mac : device.Serial),
                        Csv(device.WebUrl),
                        Csv(device.OnvifUrl),
                        Csv(device.RtspMain),
                        Csv(device.RtspSub),
                        Csv(device.LastSeenText)
                    }));
                }
                // UTF8Encoding(true) writes a byte order mark, which helps spreadsheet programs
                // read the Chinese headers as UTF-8.
                File.WriteAllText(dialog.FileName, lines.ToString(), new UTF8Encoding(true));
                statusLabel.Text = "已导出 " + rows.Count + " 台";
            }
        }

        /// <summary>
        /// Quotes every field and doubles any embedded quote, so commas and line breaks inside a
        /// value stay in one field, and null becomes an empty quoted field. For example, a"b
        /// becomes "a""b".
        /// </summary>
        private static string Csv(string value)
        {
            if (value == null) value = "";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
