/*
 * Hosts a WPF window that lists machine records page by page and lets the user filter them,
 * register a new MAC address with its plant code, and save a dated activation code for a row.
 * MachineAuth holds all list and paging state; each handler calls it, then reassigns the grid's
 * ItemsSource and rebinds DataContext so the page label and counts are read again. The same two
 * text boxes serve as filter input and as import input. A successful import builds a fresh
 * MachineAuth through LoadData, which drops any filter and paging position.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Windows.Controls;

namespace CNAS_Authorize
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced on every LoadData call, so holding a reference across an import gives a stale
        /// copy.
        /// </summary>
        private MachineAuth m_machines;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();            
        }

        /// <summary>
        /// 窗口加载事件中加载数据
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        /// <summary>
        /// 数据加载函数
        /// </summary>
        private void LoadData()
        {
            //1. 加载数据
            m_machines = new MachineAuth();
            // Runs before binding so Page and the counts are already filled when the grid and the
            // DataContext first read them.
            m_machines.Load();

            //2.绑定数据
            dataGrid.ItemsSource = m_machines.Page;
            // Bindings that use the window's data context read CurrentPage, TotalCount and
            // PageSize from this object.
            this.DataContext = m_machines;

        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below this width the layout is left as it is, which stops the first column's
            // remaining width from going negative.
            if (this.Width < 500) return;

            // 主表格窗体大小变化
            dataGrid.Width = this.Width - 48;
            dataGrid.Height = centerPanel.Height;

            // 动态调整第一列的宽度
            double total = this.Width - 60;
            for (int i = 1; i < dataGrid.Columns.Count; i++)
            {
                // Width.Value is the fixed width of each other column; at a window width of 1000
                // with two other columns of 100 and 200, column 0 gets 940 - 300 = 640.
                total -= dataGrid.Columns[i].Width.Value;
            }
            if(total>0) dataGrid.Columns[0].Width = total;

            // 设置输入框宽度
            edtMachine.Width = this.Width - lbMachine.Width - btnQuery.Width - 48;
            edtFactory.Width = edtMachine.Width;
        }

        /// <summary>
        /// 上一页函数
        /// </summary>
        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            bool ok;
            // At the first page this returns null with ok false, and the grid keeps its current
            // page.
            List<Machine> pData = m_machines.PrevPage(out ok);
            if (ok)
            {
                dataGrid.ItemsSource = pData;
                // MachineAuth sends no change notifications, so the page label only updates after
                // the data context is reset.
                refreshBind();
            }
        }

        /// <summary>
        /// 下一页函数
        /// </summary>
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            bool ok;
            List<Machine> pData = m_machines.NextPage(out ok);
            if (ok)
            {
                dataGrid.ItemsSource = pData;
                refreshBind();
            }
        }

        /// <summary>
        /// 查询按键点击事件
        /// </summary>
        private void Query_Click(object sender, RoutedEventArgs e)
        {
            // 查询过滤数据
            m_machines.ChangeFilter(edtMachine.Text.Trim(), edtFactory.Text.Trim());

            // ChangeFilter has already built a new Page list starting at page 1; the grid still
            // holds the old list until it is reassigned.
            dataGrid.ItemsSource = m_machines.Page;
            refreshBind();
        }

        private void ConfirmImport_Click(object sender, RoutedEventArgs e)
        {
            // 获取输入框的值并去除前后空格  
            string macAddress = edtMachine.Text.Trim();
            // The machine box holds the MAC address and the factory box the plant code, the same
            // boxes the query reads.
            string plantCode = edtFactory.Text.Trim();

            // 检查输入是否为空  
            if (string.IsNullOrEmpty(macAddress) || string.IsNullOrEmpty(plantCode))
            {
                MessageBox.Show("MAC地址和工厂代码不能为空！", "提示");
                return;
            }

            string connectionString = "Data Source=|DataDirectory|\\CNAS.db;Version=3;";
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    // 检查是否存在相同的MAC地址  
                    string checkQuery = "SELECT COUNT(*) FROM macaddress WHERE MAC_ADDRESS = @mac";
                    using (SQLiteCommand checkCommand = new SQLiteCommand(checkQuery, connection))
                    {
                        checkCommand.Parameters.AddWithValue("@mac", macAddress);
                        // The match is exact and case-sensitive on the trimmed text, so a MAC
                        // typed with different case or separators counts as new.
                        int existingCount = Convert.ToInt32(checkCommand.ExecuteScalar());

                        if (existingCount > 0)
                        {
                            MessageBox.Show("已经导入!", "提示");
                            // Returning here leaves the using block, which closes the connection.
                            return;
                        }
                    }
                    // 执行INSERT操作  
                    string insertQuery = @"
                            INSERT INTO macaddress (
                                MAC_ADDRESS,
                                PLANTCODE,
                                CREATETIME,
                                FACILITY_STYLE
                            ) VALUES (
                                @mac,
                                @plant,
                                @time,
                                @style
                            )";
                    using (SQLiteCommand command = new SQLiteCommand(insertQuery, connection))
                    {
                        command.Parameters.AddWithValue("@mac", macAddress);
                        command.Parameters.AddWithValue("@plant", plantCode);
                        command.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        // The style column always receives this fixed value for imported rows.
                        command.Parameters.AddWithValue("@style", "999");
                        command.ExecuteNonQuery();
                        MessageBox.Show("导入成功...", "提示");
                        // Rebuilds the whole list from the database and rebinds the grid, dropping
                        // any filter and returning to page 1 even though the text boxes keep their
                        // text.
                        LoadData();
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"导入失败: {ex.Message}", "提示");
                }
            }
        }

        /// <summary>
        /// The sender is a button inside a grid row, so its inherited DataContext is that row's
        /// Machine; any other sender type does nothing.
        /// </summary>
        private void DownloadActivationCode_Click(object sender, RoutedEventArgs e)
        {
            // 获取点击事件对应的Button控件  
            Button button = sender as Button;

            // 从Button控件的DataContext中，强制转换回Machine对象  
            Machine machine = button.DataContext as Machine;
            if (machine != null)
            {
                try
                {
                    // The code is computed before the dialog opens, from the same day's date that
                    // goes into the suggested file name.
                    string activationCode = GenerateActivationCode(machine.MachineCode);
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.FileName = $"激活码_{machine.MachineCode}_{DateTime.Now:yyyyMMdd}";
                    saveFileDialog.DefaultExt = ".txt";
                    saveFileDialog.Filter = "文本文件|*.txt";

                    if (saveFileDialog.ShowDialog() == true)
                    {
                        File.WriteAllText(saveFileDialog.FileName, activationCode);
                        MessageBox.Show("激活码已成功保存！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The flag is set only after the file is written; cancelling the dialog
                        // leaves it unchanged.
                        machine.IsGenerated = true;
                        refreshBind();
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"下载激活码失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Returns an uppercase hex MD5 of the machine code followed by today's date as yyyyMMdd,
        /// so the same machine gets the same code all day and a different one on the next day.
        /// </summary>
        private string GenerateActivationCode(string machineCode)
        {
            // 创建MD5哈希对象  
            using (MD5 md5 = MD5.Create())
            {
                // 组合MAC地址和当前日期时间  
                string activationString = machineCode + DateTime.Now.ToString("yyyyMMdd");

                // 将组合字符串转换为字节数组进行哈希计算  
                byte[] inputBytes = Encoding.UTF8.GetBytes(activationString);
                // MD5 yields 16 bytes, which the loop below turns into 32 hex digits.
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // 将哈希结果转换为16进制字符串  
                StringBuilder hashString = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    hashString.Append(hashBytes[i].ToString("X2"));

                    // 每4个字符添加一个分隔符
                    if ((i + 1) % 4 == 0 && i != hashBytes.Length - 1)
                    {
                        // The counter counts bytes, not characters, so a hyphen follows every 8
                        // hex digits and none follows the last group, giving four groups such as
                        // XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX.
                        hashString.Append("-");
                    }
                }
                
                // 返回哈希字符串  
                return hashString.ToString();
            }
        }

        private void refreshBind()
        {
            // Setting the context to null first forces every binding to read the properties again,
            // because assigning the same object would not refresh them.
            this.DataContext = null;
            this.DataContext = m_machines;
        }
    }
}
