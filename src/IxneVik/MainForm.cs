/*
 * A Windows Forms tool that configures a payment service. It loads a JSON settings file into the
 * form. It lets the user test the SQL Server login, the listening port and the shop credential. It
 * installs, starts, stops, updates or rolls back Windows services named by the typed values. Every
 * button handler first calls madeCyreraOption to copy the controls into the shared option field,
 * so the controls hold the current values while option keeps values that have no control, such as
 * the version numbers. Every handler catches all exceptions and reports them in a message box, and
 * everything runs on the UI thread, so waits on services freeze the window.
 */
using Dapper;
using ValraTra;
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace IxneVik
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shared settings object. MainForm_Load fills it from JSON, and madeCyreraOption
        /// overwrites its form-backed properties at the start of each click. It is serialized back
        /// to disk by save, update and rollback, and stays null if loading fails before
        /// deserialization.
        /// </summary>
        private CyreraOptionInfo option;

        /// <summary>
        /// Builds every control, places it at a fixed pixel position and wires each button's Click
        /// and the form's Load event to the handlers below. A new button needs both a field and a
        /// Click line here, or it will do nothing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.btn_TestDB = new System.Windows.Forms.Button();
            this.txt_DBAddress = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txt_DBAccount = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txt_DBPassword = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.txt_ShopPayPort = new System.Windows.Forms.TextBox();
            this.txt_ShopClientId = new System.Windows.Forms.TextBox();
            this.btn_ShopPay = new System.Windows.Forms.Button();
            this.btn_ServiceInstall = new System.Windows.Forms.Button();
            this.btn_ServiceStrat = new System.Windows.Forms.Button();
            this.btn_ServiceStop = new System.Windows.Forms.Button();
            this.btn_ServiceUnInstall = new System.Windows.Forms.Button();
            this.txt_ServiceFolder = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.btn_ShopClientId = new System.Windows.Forms.Button();
            this.btn_Update = new System.Windows.Forms.Button();
            this.btn_Rollback = new System.Windows.Forms.Button();
            this.cmb_IPAddress = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.txt_ServiceName = new System.Windows.Forms.TextBox();
            this.btn_SaveConfig = new System.Windows.Forms.Button();
            this.lbl_Version = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // btn_TestDB
            //
            this.btn_TestDB.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_TestDB.Location = new System.Drawing.Point(690, 28);
            this.btn_TestDB.Name = "btn_TestDB";
            this.btn_TestDB.Size = new System.Drawing.Size(75, 23);
            this.btn_TestDB.TabIndex = 0;
            this.btn_TestDB.Text = "测试数据库连接";
            this.btn_TestDB.UseVisualStyleBackColor = false;
            this.btn_TestDB.Click += new System.EventHandler(this.btn_TestDB_Click);
            //
            // txt_DBAddress
            //
            this.txt_DBAddress.Location = new System.Drawing.Point(98, 30);
            this.txt_DBAddress.Name = "txt_DBAddress";
            this.txt_DBAddress.Size = new System.Drawing.Size(141, 21);
            this.txt_DBAddress.TabIndex = 1;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 33);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "数据库地址*";
            //
            // txt_DBAccount
            //
            this.txt_DBAccount.Location = new System.Drawing.Point(308, 30);
            this.txt_DBAccount.Name = "txt_DBAccount";
            this.txt_DBAccount.Size = new System.Drawing.Size(131, 21);
            this.txt_DBAccount.TabIndex = 2;
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(258, 33);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(35, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "账号*";
            //
            // txt_DBPassword
            //
            this.txt_DBPassword.Location = new System.Drawing.Point(516, 30);
            this.txt_DBPassword.Name = "txt_DBPassword";
            this.txt_DBPassword.PasswordChar = '*';
            this.txt_DBPassword.Size = new System.Drawing.Size(149, 21);
            this.txt_DBPassword.TabIndex = 3;
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(466, 33);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(35, 12);
            this.label3.TabIndex = 2;
            this.label3.Text = "密码*";
            //
            // label4
            //
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(258, 93);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(35, 12);
            this.label4.TabIndex = 7;
            this.label4.Text = "端口*";
            //
            // label5
            //
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(41, 94);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(47, 12);
            this.label5.TabIndex = 8;
            this.label5.Text = "IP地址*";
            //
            // label6
            //
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(29, 151);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(59, 12);
            this.label6.TabIndex = 9;
            this.label6.Text = "门店密钥*";
            //
            // txt_ShopPayPort
            //
            this.txt_ShopPayPort.Location = new System.Drawing.Point(308, 90);
            this.txt_ShopPayPort.Name = "txt_ShopPayPort";
            this.txt_ShopPayPort.Size = new System.Drawing.Size(131, 21);
            this.txt_ShopPayPort.TabIndex = 5;
            //
            // txt_ShopClientId
            //
            this.txt_ShopClientId.Location = new System.Drawing.Point(98, 148);
            this.txt_ShopClientId.Name = "txt_ShopClientId";
            this.txt_ShopClientId.Size = new System.Drawing.Size(341, 21);
            this.txt_ShopClientId.TabIndex = 6;
            //
            // btn_ShopPay
            //
            this.btn_ShopPay.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_ShopPay.Location = new System.Drawing.Point(477, 89);
            this.btn_ShopPay.Name = "btn_ShopPay";
            this.btn_ShopPay.Size = new System.Drawing.Size(75, 23);
            this.btn_ShopPay.TabIndex = 3;
            this.btn_ShopPay.Text = "测试端口";
            this.btn_ShopPay.UseVisualStyleBackColor = false;
            this.btn_ShopPay.Click += new System.EventHandler(this.btn_ShopPay_Click);
            //
            // btn_ServiceInstall
            //
            this.btn_ServiceInstall.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_ServiceInstall.Location = new System.Drawing.Point(260, 243);
            this.btn_ServiceInstall.Name = "btn_ServiceInstall";
            this.btn_ServiceInstall.Size = new System.Drawing.Size(75, 23);
            this.btn_ServiceInstall.TabIndex = 10;
            this.btn_ServiceInstall.Text = "安装";
            this.btn_ServiceInstall.UseVisualStyleBackColor = false;
            this.btn_ServiceInstall.Click += new System.EventHandler(this.btn_ServiceInstall_Click);
            //
            // btn_ServiceStrat
            //
            this.btn_ServiceStrat.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_ServiceStrat.Location = new System.Drawing.Point(477, 243);
            this.btn_ServiceStrat.Name = "btn_ServiceStrat";
            this.btn_ServiceStrat.Size = new System.Drawing.Size(75, 23);
            this.btn_ServiceStrat.TabIndex = 10;
            this.btn_ServiceStrat.Text = "启动";
            this.btn_ServiceStrat.UseVisualStyleBackColor = false;
            this.btn_ServiceStrat.Click += new System.EventHandler(this.btn_ServiceStrat_Click);
            //
            // btn_ServiceStop
            //
            this.btn_ServiceStop.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_ServiceStop.Location = new System.Drawing.Point(590, 243);
            this.btn_ServiceStop.Name = "btn_ServiceStop";
            this.btn_ServiceStop.Size = new System.Drawing.Size(75, 23);
            this.btn_ServiceStop.TabIndex = 10;
            this.btn_ServiceStop.Text = "停止";
            this.btn_ServiceStop.UseVisualStyleBackColor = false;
            this.btn_ServiceStop.Click += new System.EventHandler(this.btn_ServiceStop_Click);
            //
            // btn_ServiceUnInstall
            //
            this.btn_ServiceUnInstall.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_ServiceUnInstall.Location = new System.Drawing.Point(364, 243);
            this.btn_ServiceUnInstall.Name = "btn_ServiceUnInstall";
            this.btn_ServiceUnInstall.Size = new System.Drawing.Size(75, 23);
            this.btn_ServiceUnInstall.TabIndex = 10;
            this.btn_ServiceUnInstall.Text = "卸载";
            this.btn_ServiceUnInstall.UseVisualStyleBackColor = false;
            this.btn_ServiceUnInstall.Click += new System.EventHandler(this.btn_ServiceUnInstall_Click);
            //
            // txt_ServiceFolder
            //
            this.txt_ServiceFolder.Location = new System.Drawing.Point(98, 201);
            this.txt_ServiceFolder.Name = "txt_ServiceFolder";
            this.txt_ServiceFolder.Size = new System.Drawing.Size(567, 21);
            this.txt_ServiceFolder.TabIndex = 7;
            //
            // label7
            //
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(17, 206);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(71, 12);
            this.label7.TabIndex = 9;
            this.label7.Text = "服务文件夹*";
            //
            // label8
            //
            this.label8.AutoSize = true;
            this.label8.ForeColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.label8.Location = new System.Drawing.Point(21, 9);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(125, 12);
            this.label8.TabIndex = 11;
            this.label8.Text = "数据库的配置，很重要";
            //
            // label9
            //
            this.label9.AutoSize = true;
            this.label9.ForeColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.label9.Location = new System.Drawing.Point(23, 61);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(137, 12);
            this.label9.TabIndex = 12;
            this.label9.Text = "支付服务的配置，很重要";
            //
            // label10
            //
            this.label10.AutoSize = true;
            this.label10.ForeColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.label10.Location = new System.Drawing.Point(29, 123);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(125, 12);
            this.label10.TabIndex = 12;
            this.label10.Text = "您店铺的密钥，很重要";
            //
            // btn_ShopClientId
            //
            this.btn_ShopClientId.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_ShopClientId.Location = new System.Drawing.Point(477, 146);
            this.btn_ShopClientId.Name = "btn_ShopClientId";
            this.btn_ShopClientId.Size = new System.Drawing.Size(75, 23);
            this.btn_ShopClientId.TabIndex = 3;
            this.btn_ShopClientId.Text = "测试凭据";
            this.btn_ShopClientId.UseVisualStyleBackColor = false;
            this.btn_ShopClientId.Click += new System.EventHandler(this.btn_ShopClientId_Click);
            //
            // btn_Update
            //
            this.btn_Update.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_Update.Location = new System.Drawing.Point(88, 302);
            this.btn_Update.Name = "btn_Update";
            this.btn_Update.Size = new System.Drawing.Size(89, 38);
            this.btn_Update.TabIndex = 10;
            this.btn_Update.Text = "更新最新版";
            this.btn_Update.UseVisualStyleBackColor = false;
            this.btn_Update.Click += new System.EventHandler(this.btn_Update_Click);
            //
            // btn_Rollback
            //
            this.btn_Rollback.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
            this.btn_Rollback.Location = new System.Drawing.Point(211, 302);
            this.btn_Rollback.Name = "btn_Rollback";
            this.btn_Rollback.Size = new System.Drawing.Size(82, 38);
            this.btn_Rollback.TabIndex = 10;
            this.btn_Rollback.Text = "回滚稳定版";
            this.btn_Rollback.UseVisualStyleBackColor = false;
            this.btn_Rollback.Click += new System.EventHandler(this.btn_Rollback_Click);
            //
            // cmb_IPAddress
            //
            this.cmb_IPAddress.FormattingEnabled = true;
            this.cmb_IPAddress.Location = new System.Drawing.Point(94, 91);
            this.cmb_IPAddress.Name = "cmb_IPAddress";
            this.cmb_IPAddress.Size = new System.Drawing.Size(145, 20);
            this.cmb_IPAddress.TabIndex = 4;
            //
            // label11
            //
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(40, 248);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(47, 12);
            this.label11.TabIndex = 15;
            this.label11.Text = "服务名*";
            //
            // txt_ServiceName
            //
            this.txt_ServiceName.Location = new System.Drawing.Point(98, 245);
            this.txt_ServiceName.Name = "txt_ServiceName";
            this.txt_ServiceName.Size = new System.Drawing.Size(141, 21);
            this.txt_ServiceName.TabIndex = 8;
            //
            // btn_SaveConfig
            //
            this.btn_SaveConfig.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
            this.btn_SaveConfig.Location = new System.Drawing.Point(607, 76);
            this.btn_SaveConfig.Name = "btn_SaveConfig";
            this.btn_SaveConfig.Size = new System.Drawing.Size(158, 93);
            this.btn_SaveConfig.TabIndex = 10;
            this.btn_SaveConfig.Text = "保存配置";
            this.btn_SaveConfig.UseVisualStyleBackColor = false;
            this.btn_SaveConfig.Click += new System.EventHandler(this.btn_SaveConfig_Click);
            //
            // lbl_Version
            //
            this.lbl_Version.AutoSize = true;
            this.lbl_Version.ForeColor = System.Drawing.Color.Red;
            this.lbl_Version.Location = new System.Drawing.Point(539, 347);
            this.lbl_Version.Name = "lbl_Version";
            this.lbl_Version.Size = new System.Drawing.Size(53, 12);
            this.lbl_Version.TabIndex = 16;
            this.lbl_Version.Text = "版本信息";
            //
            // label12
            //
            this.label12.AutoSize = true;
            this.label12.ForeColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.label12.Location = new System.Drawing.Point(29, 183);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(125, 12);
            this.label12.TabIndex = 12;
            this.label12.Text = "服务安装地址，很重要";
            //
            // MainForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(0, 192, 192);
            this.ClientSize = new System.Drawing.Size(800, 368);
            this.Controls.Add(this.lbl_Version);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.txt_ServiceName);
            this.Controls.Add(this.cmb_IPAddress);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btn_ServiceUnInstall);
            this.Controls.Add(this.btn_ServiceStop);
            this.Controls.Add(this.btn_ServiceStrat);
            this.Controls.Add(this.btn_Rollback);
            this.Controls.Add(this.btn_SaveConfig);
            this.Controls.Add(this.btn_Update);
            this.Controls.Add(this.btn_ServiceInstall);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.txt_ShopPayPort);
            this.Controls.Add(this.txt_ServiceFolder);
            this.Controls.Add(this.txt_ShopClientId);
            this.Controls.Add(this.btn_ShopClientId);
            this.Controls.Add(this.btn_ShopPay);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txt_DBPassword);
            this.Controls.Add(this.txt_DBAccount);
            this.Controls.Add(this.txt_DBAddress);
            this.Controls.Add(this.btn_TestDB);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "微思付-支付配置";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region 页面初始化
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the IPv4 choices, then loads settings from the shopPayUI folder under the parent
        /// of the working directory. This is not the typed service folder that the save handlers
        /// write to, so the two agree only when that field names the same parent.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                #region 配置文件加载
                //本机IP
                string strHostName = Dns.GetHostName();
                // Only IPv4 entries are added to the combo box. Its text can still be typed freely
                // and is not checked against this list.
                IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
                for (int i = 0; i < ipEntry.AddressList.Length; i++)
                {
                    //从IP地址列表中筛选出IPv4类型的IP地址
                    //AddressFamily.InterNetwork表示此IP为IPv4,
                    //AddressFamily.InterNetworkV6表示此地址为IPv6类型
                    if (ipEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                        cmb_IPAddress.Items.Add(ipEntry.AddressList[i].ToString());
                }

                // For example, a working directory of D:\pay\shopPayUI gives D:\pay\, so the file
                // read is D:\pay\shopPayUI\systemConfig.json.
                string serviceFolder = Directory.GetParent(Directory.GetCurrentDirectory()).FullName + "\\";
                string systemConfig = FileHelper.ReadAll(serviceFolder + "shopPayUI\\systemConfig.json");
                option = Newtonsoft.Json.JsonConvert.DeserializeObject<CyreraOptionInfo>(systemConfig);
                CyreraOption.SetValue(option);

                // The controls are filled from CyreraOption after SetValue, not from the option
                // field directly.
                txt_DBAddress.Text = CyreraOption.DBAddress;
                txt_DBAccount.Text = CyreraOption.DBAccount;
                txt_DBPassword.Text = CyreraOption.DBPassword;
                cmb_IPAddress.Text = CyreraOption.PayAddress;
                txt_ShopPayPort.Text = CyreraOption.PayPort.ToString();
                txt_ShopClientId.Text = CyreraOption.ShopClientId;
                txt_ServiceFolder.Text = CyreraOption.ServiceFolder;
                txt_ServiceName.Text = CyreraOption.ServiceName;

                // The version lookup has its own try so that a failure there does not send control
                // to the outer catch, which would replace the loaded values with defaults.
                try
                {
                    loadVersion();
                }
                catch (Exception) {          //版本获取失败不影响已加载的配置
                }
                #endregion
            }
            catch (Exception)
            {
                // Any failure while reading or parsing the file lands here. The password, IP and
                // shop key are left as they were, and IP items added before the failure stay in
                // the list.
                try
                {
                    txt_DBAddress.Text = ".";
                    txt_DBAccount.Text = "sa";
                    txt_ShopPayPort.Text = "8888";
                    txt_ServiceFolder.Text = Directory.GetParent(Directory.GetCurrentDirectory()).FullName + "\\";
                    txt_ServiceName.Text = "BraroNor";
                }
                catch (Exception) {          //ignore
                }
            }
        }
        #endregion

        #region 控件事件
        /// <summary>
        /// Runs a trivial query against master with the typed login. Any returned date passes, and
        /// on success initDataBase creates the database and tables. Every failure path clears the
        /// password box.
        /// </summary>
        private void btn_TestDB_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                using (SqlConnection conn = new SqlConnection(option.DBConnStr("master")))
                {
                    DateTime data = conn.QueryFirst<DateTime>("select GETDATE() as data");
                    // GETDATE always returns a real date, so the else branch is reached only if
                    // the value comes back as MinValue.
                    if (data > DateTime.MinValue)
                    {
                        initDataBase();
                        MessageBox.Show("数据库配置正确");
                    }
                    else
                    {
                        txt_DBPassword.Text = "";
                        MessageBox.Show("数据库配置错误");
                    }
                }
            }
            catch (Exception)
            {
                txt_DBPassword.Text = "";
                MessageBox.Show("数据库配置错误");
            }
        }

        /// <summary>
        /// Checks only whether some local TCP listener already uses the typed port, on any address.
        /// It does not bind the port and does not look at the chosen IP.
        /// </summary>
        private void btn_ShopPay_Click(object sender, EventArgs e)
        {
            try
            {
                // Convert.ToInt32 inside madeCyreraOption throws on text such as "88a8" or an
                // empty box. That lands in the catch, which clears the port and shows the
                // invalid-port message.
                madeCyreraOption();
                #region TCP端口是否已经被占用
                IPEndPoint[] ipEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                IPEndPoint ipEndPoint = ipEndPoints?.FirstOrDefault(x => x.Port == option.PayPort);
                if (ipEndPoint != null && ipEndPoint.Port == option.PayPort)
                {
                    txt_ShopPayPort.Text = "";
                    MessageBox.Show("端口被占用");
                }
                else
                    MessageBox.Show("端口正常");
                #endregion
            }
            catch (Exception)
            {
                txt_ShopPayPort.Text = "";
                MessageBox.Show("端口被占用或无效");
            }
        }

        /// <summary>
        /// The shop key is reported as valid only when GetShopAuth returns a non-empty
        /// data.SecretKey. A null data counts as invalid, and any exception is shown as a network
        /// error.
        /// </summary>
        private void btn_ShopClientId_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                var result = ShopAuthFile.GetShopAuth(option.ShopClientId);
                if (string.IsNullOrEmpty(result.data?.SecretKey))
                    MessageBox.Show("店铺密钥错误");
                else
                    MessageBox.Show("店铺密钥正常");
            }
            catch (Exception)
            {
                MessageBox.Show("网络异常");
            }

        }

        /// <summary>
        /// The order is stop, fetch authorization, download, restart, then persist versions. If any
        /// step throws, the config file is not rewritten, and the service may be left stopped.
        /// </summary>
        private void btn_Update_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                #region 停止服务
                using (ServiceController sc = new ServiceController(option.ServiceName))
                {
                    if (sc.CanStop)
                    {
                        sc.Stop();
                        // This wait has no timeout, so the form blocks until the service reports
                        // Stopped.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
                #endregion
                ShopAuthFile.GetShopAuth(option.ShopClientId);

                // Passes 0 as the version argument, in contrast to the rollback handler, which
                // passes the stable version.
                ShopAuthFile.DownloadRestfulsFiles(option.ShopClientId, 0);

                #region 启动服务
                using (ServiceController sc = new ServiceController(option.ServiceName))
                {
                    // A service that cannot be stopped is taken as not running, so it is started
                    // here. The wait allows 10 seconds, and a timeout throws, which is shown with
                    // the exception text.
                    if (!sc.CanStop)
                    {
                        sc.Start();           
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    if (sc.CanStop)
                    {
                        MessageBox.Show("升级成功,已启动服务");
                    }
                }
                #endregion

                // Version numbers are copied from CyreraOption after the download, then the whole
                // option is written to the shopPayUI copy only.
                option.VersionStable = CyreraOption.VersionStable;
                option.VersionCurrent = CyreraOption.VersionCurrent;
                FileHelper.FileCreate(option.ServiceFolder + "shopPayUI\\systemConfig.json", Newtonsoft.Json.JsonConvert.SerializeObject(option));
            }
            catch (Exception ex)
            {
                MessageBox.Show("网络异常"+ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the update steps but downloads CyreraOption.VersionStable. After it, both the
        /// current and stable versions in the saved file equal that stable number.
        /// </summary>
        private void btn_Rollback_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                #region 停止服务
                using (ServiceController sc = new ServiceController(option.ServiceName))
                {
                    if (sc.CanStop)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
                #endregion

                ShopAuthFile.GetShopAuth(option.ShopClientId);

                ShopAuthFile.DownloadRestfulsFiles(option.ShopClientId, CyreraOption.VersionStable);

                #region 启动服务
                using (ServiceController sc = new ServiceController(option.ServiceName))
                {
                    if (!sc.CanStop)
                    {
                        sc.Start();
                        // Unlike the update handler, this start wait has no timeout.
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }
                #endregion

                option.VersionStable = CyreraOption.VersionStable;
                option.VersionCurrent = CyreraOption.VersionStable;
                FileHelper.FileCreate(option.ServiceFolder + "shopPayUI\\systemConfig.json", Newtonsoft.Json.JsonConvert.SerializeObject(option));
                MessageBox.Show("回滚成功");
            }
            catch (Exception)
            {
                MessageBox.Show("网络异常");
            }
        }

        /// <summary>
        /// Writes Install.bat into the service folder and runs it hidden, creating two auto-start
        /// services. For example, folder D:\pay\ and name BraroNor give the binary path
        /// D:\pay\shopPayer\BraroNor.exe, while the second service SylaRel always points at
        /// shopPayMonitor\SylaRel.exe.
        /// </summary>
        private void btn_ServiceInstall_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                // Both values are placed inside quoted sc arguments in a batch file, so text with
                // quotes or cmd control characters is refused before anything is written.
                if (!isSafeCommandArg(option.ServiceName) || !isSafeCommandArg(option.ServiceFolder))
                {
                    MessageBox.Show("服务名或文件夹包含非法字符");
                    return;
                }
                StringBuilder sbBat = new StringBuilder();
                sbBat.AppendLine(string.Format("sc create {0} binpath= \"{1}.exe\" start= AUTO displayname= \"{0}\"", option.ServiceName, option.ServiceFolder + "shopPayer\\" + option.ServiceName));
                sbBat.AppendLine(string.Format("sc create SylaRel binpath= \"{0}shopPayMonitor\\SylaRel.exe\" start= AUTO displayname= \"SylaRel\"", option.ServiceFolder));
                FileHelper.FileCreate(option.ServiceFolder + "Install.bat", sbBat.ToString());
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = option.ServiceFolder + "Install.bat";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.WaitForExit();
                    // Success is judged only by the process exit code. An existing service of the
                    // same name makes sc create fail.
                    MessageBox.Show(process.ExitCode == 0 ? "成功" : "服务安装出错");
                }
            }
            catch (Exception)
            {
                MessageBox.Show("服务安装出错");
            }
        }

        /// <summary>
        /// Deletes only the service named in the form. The SylaRel service created by the install
        /// batch is not removed here.
        /// </summary>
        private void btn_ServiceUnInstall_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                if (!isSafeCommandArg(option.ServiceName))
                {
                    MessageBox.Show("服务名包含非法字符");
                    return;
                }
                StringBuilder sbBat = new StringBuilder();
                sbBat.AppendLine(string.Format("sc delete {0}", option.ServiceName));
                FileHelper.FileCreate(option.ServiceFolder + "UnInstall.bat", sbBat.ToString());
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = option.ServiceFolder + "UnInstall.bat";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.WaitForExit();
                    MessageBox.Show(process.ExitCode == 0 ? "成功" : "服务卸载出错");
                }
            }
            catch (Exception)
            {
                MessageBox.Show("服务卸载出错");
            }
        }

        /// <summary>
        /// Starts the service only when it cannot be stopped, that is, when it is not already
        /// running. The success message is shown even when no start was needed.
        /// </summary>
        private void btn_ServiceStrat_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                using (ServiceController sc = new ServiceController(option.ServiceName))
                {
                    if (!sc.CanStop)
                    {
                        sc.Start();
                        // No timeout is given, so a service that never reaches Running hangs the
                        // form.
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }
                MessageBox.Show("成功");
            }
            catch (Exception)
            {
                MessageBox.Show("服务启动出错了");
            }

        }

        /// <summary>
        /// Stops only when the service accepts a stop. Otherwise it falls straight through to the
        /// success message.
        /// </summary>
        private void btn_ServiceStop_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                using (ServiceController sc = new ServiceController(option.ServiceName))
                {
                    if (sc.CanStop)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
                MessageBox.Show("成功");
            }
            catch (Exception)
            {
                MessageBox.Show("服务停止出错了");
            }
        }

        /// <summary>
        /// VersionStable is taken from CyreraOption before SetValue so that saving does not lose
        /// it. The same JSON then goes to the shopPayUI, shopPayer and shopPayMonitor folders. If
        /// one write throws, the later copies are skipped.
        /// </summary>
        private void btn_SaveConfig_Click(object sender, EventArgs e)
        {
            try
            {
                madeCyreraOption();
                option.VersionStable = CyreraOption.VersionStable;
                CyreraOption.SetValue(option);
                FileHelper.FileCreate(option.ServiceFolder + "shopPayUI\\systemConfig.json", Newtonsoft.Json.JsonConvert.SerializeObject(option));
                FileHelper.FileCreate(option.ServiceFolder + "shopPayer\\systemConfig.json", Newtonsoft.Json.JsonConvert.SerializeObject(option));
                FileHelper.FileCreate(option.ServiceFolder + "shopPayMonitor\\systemConfig.json", Newtonsoft.Json.JsonConvert.SerializeObject(option));
                MessageBox.Show("保存配置成功");
            }
            catch (Exception)
            {
                MessageBox.Show("保存配置出错，请检查文件夹路劲");
            }
        }
        #endregion

        #region private function
        /// <summary>
        /// The label shows the version stored in option beside CyreraOption.VersionCurrent, read
        /// after the GetShopAuth call. MainForm_Load swallows any failure of this method.
        /// </summary>
        private void loadVersion()
        {
            ShopAuthFile.GetShopAuth(CyreraOption.ShopClientId);
            lbl_Version.Text = string.Format("当前版本：{0},最新版本：{1}", option.VersionCurrent, CyreraOption.VersionCurrent);
        }

        /// <summary>
        /// Copies every trimmed control value into option, creating it with both versions at 1 when
        /// loading failed. The port conversion throws on non-numeric text, and callers rely on
        /// their own catch for that.
        /// </summary>
        private void madeCyreraOption()
        {
            if (option == null)
                option = new CyreraOptionInfo() { VersionCurrent = 1, VersionStable = 1 };
            option.ShopClientId = txt_ShopClientId.Text.Trim();
            // The blank check reads CyreraOption but writes option, so a default URL is set only
            // when the shared value is empty.
            if (string.IsNullOrWhiteSpace(CyreraOption.PlatformUrl))
                option.PlatformUrl = "http://203.0.113.10/payapi/";
            option.DBAddress = txt_DBAddress.Text.Trim();
            option.DBAccount = txt_DBAccount.Text.Trim();
            option.DBPassword = txt_DBPassword.Text.Trim();
            option.PayAddress = cmb_IPAddress.Text.Trim();
            option.PayPort = Convert.ToInt32(txt_ShopPayPort.Text.Trim());
            option.ServiceFolder = txt_ServiceFolder.Text.Trim();
            option.ServiceName = txt_ServiceName.Text.Trim();
            // A trailing backslash is forced because all later paths append subfolder names
            // directly. For example, D:\pay becomes D:\pay\, giving
            // D:\pay\shopPayUI\systemConfig.json.
            if (!option.ServiceFolder.EndsWith("\\"))
                option.ServiceFolder += "\\";
        }

        /// <summary>
        /// Returns false for null or for any value containing a double quote, &amp;, |, &lt;, &gt;,
        /// ^, %, CR or LF. An empty string passes.
        /// </summary>
        private bool isSafeCommandArg(string value)
        {
            return value != null && value.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// Creates the cyreraShopPay database and its two log tables only when they are missing.
        /// Repeated calls are harmless, and existing tables are never altered even if their columns
        /// differ.
        /// </summary>
        private void initDataBase()
        {
            #region 数据库连接
            using (SqlConnection conn = new SqlConnection(option.DBConnStr("master")))
            {
                conn.Execute("if DB_ID('cyreraShopPay') is null\r\n	create database cyreraShopPay;");
            }
            #endregion

            #region 支付表
            // A new connection is opened because the database may have been created only a moment
            // before, and this connection string names it directly instead of master.
            using (SqlConnection conn = new SqlConnection(option.DBConnStr("cyreraShopPay")))
            {
                conn.Execute("if not exists(select * from sysobjects where id=OBJECT_ID('ShopPayLog'))\r\n" +
                    "begin\r\n" +
	                    "\tCREATE TABLE [dbo].[ShopPayLog](\r\n" +
	                    "\t[ShopPayId] [bigint] NOT NULL,\r\n" +
	                    "\t[ShopOrderTime] [datetime] NULL,\r\n" +
	                    "\t[PaymentCode] [varchar](50) NULL,\r\n" +
	                    "\t[ShopOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[PayMoney] [numeric](18, 3) NULL,\r\n" +
	                    "\t[BankOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[PayOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[PayTime] [datetime] NULL,\r\n" +
	                    "\t[PayResult] [bit] NULL,\r\n" +
	                    "\t[PayState] [smallint] NULL,\r\n" +
	                    "\t[HttpStatusCode] [smallint] NULL,\r\n" +
	                    "\t[RestfulName] [varchar](50) NULL,\r\n" +
	                    "\t[HttpElapsedSeconds] [bigint] NULL,\r\n" +
	                    "\t[UploadState] [smallint] NULL,\r\n" +
	                    "\t[HashCode] [varchar](50) NULL\r\n" +
	                    "\t);\r\n" +
	                    "\tALTER TABLE [dbo].[ShopPayLog] ADD  CONSTRAINT [PK_ShopPayLogId] PRIMARY KEY CLUSTERED ([ShopPayId] ASC);\r\n" +
	                    "\tCREATE NONCLUSTERED INDEX [IX_ShopOrderTime] ON [dbo].[ShopPayLog] ([ShopOrderTime] DESC);\r\n" +
	                    "\tCREATE NONCLUSTERED INDEX [IX_ShopOrderNo] ON [dbo].[ShopPayLog] ([ShopOrderNo] ASC);\r\n" +
                    "end");
            }
            #endregion

            #region 退款表
            using (SqlConnection conn = new SqlConnection(option.DBConnStr("cyreraShopPay")))
            {
                // The index name IX_ShopOrderNo is also used on ShopPayLog. SQL Server scopes
                // index names to their table, so both CREATE statements succeed.
                conn.Execute("if not exists(select * from sysobjects where id=OBJECT_ID('ShopRefundLog'))\r\n" +
                    "begin\r\n" +
                    "CREATE TABLE [dbo].[ShopRefundLog](\r\n" +
	                    "\t[ShopRefundId] [bigint] NOT NULL,\r\n" +
	                    "\t[ShopRefundTime] [datetime] NULL,\r\n" +
	                    "\t[ShopRefundNo] [varchar](50) NULL,\r\n" +
	                    "\t[ShopOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[RefundMoney] [numeric](18, 3) NULL,\r\n" +
	                    "\t[RefundOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[PayOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[BankOrderNo] [varchar](50) NULL,\r\n" +
	                    "\t[PayTime] [datetime] NULL,\r\n" +
	                    "\t[RefundTime] [datetime] NULL,\r\n" +
	                    "\t[RefundResult] [bit] NULL,\r\n" +
	                    "\t[RefundState] [smallint] NULL,\r\n" +
	                    "\t[HttpStatusCode] [smallint] NULL,\r\n" +
	                    "\t[RestfulName] [varchar](50) NULL,\r\n" +
	                    "\t[HttpElapsedSeconds] [bigint] NULL,\r\n" +
	                    "\t[UploadState] [smallint] NULL,\r\n" +
	                    "\t[HashCode] [varchar](50) NULL\r\n" +
	                    "\t);\r\n" +
	                    "\tALTER TABLE [dbo].[ShopRefundLog] ADD  CONSTRAINT [PK__ShopRefuId] PRIMARY KEY CLUSTERED (\t[ShopRefundId] ASC);\r\n" +
	                    "\tCREATE NONCLUSTERED INDEX [IX_ShopRefundTime] ON [dbo].[ShopRefundLog] ([ShopRefundTime] DESC);\r\n" +
	                    "\tCREATE NONCLUSTERED INDEX [IX_ShopRefundNo] ON [dbo].[ShopRefundLog] (\t[ShopRefundNo] ASC);\r\n" +
	                    "\tCREATE NONCLUSTERED INDEX [IX_ShopOrderNo] ON [dbo].[ShopRefundLog] (\t[ShopOrderNo] ASC);\r\n" +
                    "end");
            }
            #endregion

        }
        #endregion

        #region UI控件定义        
        private Button btn_TestDB;
        private TextBox txt_DBAddress;
        private Label label1;
        private TextBox txt_DBAccount;
        private Label label2;
        private TextBox txt_DBPassword;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private TextBox txt_ShopPayPort;
        private TextBox txt_ShopClientId;
        private Button btn_ShopPay;
        private Button btn_ServiceInstall;
        private Button btn_ServiceStrat;
        private Button btn_ServiceStop;
        private Button btn_ServiceUnInstall;
        private TextBox txt_ServiceFolder;
        private Label label7;
        private Label label8;
        private Label label9;
        private Label label10;
        private Button btn_ShopClientId;
        private Button btn_Update;
        private Button btn_Rollback;
        private ComboBox cmb_IPAddress;
        private Label label11;
        private TextBox txt_ServiceName;
        private Button btn_SaveConfig;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the designer container when one exists, then lets the base Form release its
        /// controls and handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private Label lbl_Version;
        private Label label12;
        #endregion
    }
}
