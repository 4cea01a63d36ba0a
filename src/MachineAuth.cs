/*
 * Loads the machine records from a local SQLite table into memory, then serves them a page at a
 * time, optionally narrowed by substring filters. Load creates the table if needed, reads every
 * row into m_machines, and resets the paging state. ChangeFilter and the PageSize setter rebuild
 * m_rangle from m_machines through updateView, so Load must run first. NextPage and PrevPage move
 * m_pageIndex within m_rangle, and getPageData cuts each page as a fresh list. All state lives in
 * one instance; nothing here raises change notifications, so callers must re-read Page and
 * CurrentPage after each call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using System.IO;

namespace CNAS_Authorize
{
    /// <summary>
    /// Keeps three layers of data: every loaded record, the filtered subset in m_rangle, and the
    /// current page cut from that subset.
    /// </summary>
    class MachineAuth
    {
        // 数据
        private List<Machine> m_machines;                     // 所有的锁线机数据

        // 查询过滤设置
        private string m_filter_code = null;
        /// <summary>
        /// Null or empty means no filter on that field; the two filters combine, so a record must
        /// match both.
        /// </summary>
        private string m_filter_factory = null;

        // 分页相关数据
        private List<Machine> m_rangle;                   // 当前范围内的数据
        /// <summary>
        /// Replaced by a new list on every page change, so a view must be rebound to the new list
        /// rather than watch the old one.
        /// </summary>
        private List<Machine> m_page;                     // 当前页数据
        private int m_pageSize;                           // 页尺寸
        private int m_pageIndex;                          // 页索引
        /// <summary>
        /// Zero when the filtered subset is empty, which blanks CurrentPage.
        /// </summary>
        private int m_pageCount;                          // 总共分页

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public MachineAuth() 
        { 
            m_pageSize = 10;
            m_pageIndex = 1;
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        public void Load()
        {
            // 确保数据库创建正确
            InitializeDatabase();

            // 读取数据 
            m_machines = new List<Machine>();

            // Resolves to the database file beside the executable, the same path
            // InitializeDatabase opens.
            string dataBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CNAS.db");
            string connectionString = $"Data Source={dataBasePath};Version=3;";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();

                    string query = "SELECT PLANTCODE, MAC_ADDRESS, CREATETIME FROM macaddress";
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            // Constructor order is name, code, time, so PLANTCODE becomes
                            // FactoryName and MAC_ADDRESS becomes MachineCode; every loaded row is
                            // marked as generated.
                            Machine machine = new Machine(
                                reader["PLANTCODE"].ToString()
                                ,  reader["MAC_ADDRESS"].ToString()
                                , reader["CREATETIME"].ToString()
                                , true
                                );

                            m_machines.Add(machine);
                        }
                    }
                }
            } 
            catch (Exception ex)
            {
                // Rows read before a failure stay in m_machines, and the paging reset below still
                // runs on that partial list.
                MessageBox.Show("加载数据失败: " + ex.Message, "错误");
            }

            // 重置到初始数据
            m_rangle = new List<Machine>();
            // Stored filters are not applied here; after Load the range holds every record until
            // updateView runs again.
            m_rangle.AddRange(m_machines);
            m_pageSize = 10;
            m_pageIndex = 1;
            // Ceiling division: 23 records at size 10 give 2 full pages plus 1 for the remainder,
            // so 3; 20 records give exactly 2; 0 records give 0.
            m_pageCount = m_rangle.Count / m_pageSize + ((m_rangle.Count % m_pageSize == 0) ? 0 : 1);
            m_page = getPageData(m_pageIndex);
        }

        #region 公共属性,API入口
        /// <summary>
        /// 当前分页的大小
        /// </summary>
        public int PageSize { get { return m_pageSize; } set { m_pageSize = value; updateView(); } }
        
        /// <summary>
        /// 当前页码
        /// </summary>
        public string CurrentPage { get { return (m_pageCount == 0) ? "" : $"{m_pageIndex} / {m_pageCount}"; } set {/** readonly **/} }

        /// <summary>
        /// 总个数
        /// </summary>
        public int TotalCount { get { return m_machines == null ? 0 : m_machines.Count; } set {/** readonly **/} }
        #endregion

        /// <summary>
        /// 调整数据量大小
        /// </summary>
        private void updateView()
        {
            List<Machine> rangle = new List<Machine>();
            // 调整工作范围
            if(!string.IsNullOrEmpty(m_filter_code) || !string.IsNullOrEmpty(m_filter_factory))
            {
                foreach (Machine machine in m_machines)
                {
                    bool ok = true;
                    // IndexOf(string) is a case-sensitive substring test, so "AB" matches "XABY"
                    // but not "xaby".
                    if (!string.IsNullOrEmpty(m_filter_code)) { if (machine.MachineCode.IndexOf(m_filter_code) == -1) { ok = false; } }
                    if (!string.IsNullOrEmpty(m_filter_factory)) { if (machine.FactoryName.IndexOf(m_filter_factory) == -1) { ok = false; } }
                    if (ok) { rangle.Add(machine); }
                }
            }
            else
            {
                 // 清空筛选
                rangle.AddRange(m_machines);
            }

            // 调整总个数，总页数
            m_rangle = rangle;
            // Any change of filter or page size returns to the first page, since the old index may
            // lie past the new range.
            m_pageIndex = 1;
            m_pageCount =  m_rangle.Count / m_pageSize + ((m_rangle.Count % m_pageSize == 0) ? 0 : 1);
            m_page = getPageData(m_pageIndex);
        }

        /// <summary>
        /// Both arguments replace the previous filters; passing empty strings restores the full
        /// list.
        /// </summary>
        public void ChangeFilter(string code, string factory)
        {
            m_filter_code = code;
            m_filter_factory = factory;

            updateView();
        }

        public List<Machine> Page { get { return m_page; } }

        /// <summary>
        /// 获取指定页码的数据
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        private List<Machine> getPageData(int pageIndex)
        {
            // Start index of the page: page 3 at size 10 starts at 20, and with 23 records the
            // loop copies items 20, 21 and 22, so the last page can be short.
            int i = (pageIndex - 1) * m_pageSize;

            List<Machine> page = new List<Machine>(m_pageSize);
            for (int j = 0; j < m_pageSize && i < m_rangle.Count; j++)
            {
                page.Add(m_rangle[i]);
                i++;
            }

            return page;
        }

        /// <summary>
        /// 下一页函数
        /// </summary>
        /// <returns></returns>
        public List<Machine> NextPage(out bool ok)
        {
            // This is the start index of the following page; on page 3 of 23 records at size 10 it
            // is 30, which is past the end, so there is no next page.
            int i = m_pageIndex * m_pageSize;

            // On refusal ok is false, null is returned and the page index is left as it was.
            if (m_rangle == null || i >= m_rangle.Count) { ok = false; return null; }

            // 分页
            m_pageIndex += 1;
            m_page = getPageData(m_pageIndex);
            ok = true;
            return m_page;
        }

        /// <summary>
        /// 上一页函数
        /// </summary>
        /// <returns></returns>
        public List<Machine> PrevPage(out bool ok)
        {
            // The first page has no predecessor; state stays unchanged when ok is false.
            if(m_pageIndex == 1 || m_rangle == null) { ok = false; return null; }

            // 分页
            m_pageIndex  -= 1;
            m_page = getPageData(m_pageIndex);
            ok = true;
            return m_page;
        }

        // 初始化数据库
        private void InitializeDatabase()
        {
            try
            {
                // 计算数据库文件的绝对路径
                string dataBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CNAS.db");
                string connectionString = $"Data Source={dataBasePath};Version=3;";

                string dbDirectory = Path.GetDirectoryName(dataBasePath);
                // Creates the base directory if it is missing so that opening the file can create
                // the database there.
                if (!Directory.Exists(dbDirectory))
                {
                    Directory.CreateDirectory(dbDirectory);
                }

                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();

                    // 创建数据表
                    string createTableQuery = @"
                            CREATE TABLE IF NOT EXISTS macaddress (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                MAC_ADDRESS TEXT,
                                PLANTCODE TEXT,
                                CREATETIME TEXT,
                                FACILITY_STYLE TEXT
                            );";

                    using (SQLiteCommand command = new SQLiteCommand(createTableQuery, connection))
                    {
                        // IF NOT EXISTS makes this safe to repeat on every Load; the id and
                        // FACILITY_STYLE columns are never read back by Load.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is only reported, so Load still goes on to query the table.
                MessageBox.Show("初始化数据库失败: " + ex.Message, "错误");
            }
        }

        // 用于将测试数据插入数据库的函数  
        private void InsertTestData()
        {
            // Resolves the path through the |DataDirectory| substitution rather than through the
            // base directory.
            string connectionString = "Data Source=|DataDirectory|\\CNAS.db;Version=3;";
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // 插入测试数据  
                string insertDataQuery = @"
                        INSERT INTO macaddress (MAC_ADDRESS, PLANTCODE, CREATETIME, FACILITY_STYLE)
                        VALUES (@mac, @plant, @time, @style)";

                using (SQLiteCommand command = new SQLiteCommand(insertDataQuery, connection))
                {
                    // 添加参数值  
                    command.Parameters.AddWithValue("@mac", "00:11:22:33:44:55");
                    command.Parameters.AddWithValue("@plant", "PLANT001");
                    command.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Inserts one fixed row stamped with the current local time; the values are
                    // bound as parameters, not spliced into the SQL.
                    command.Parameters.AddWithValue("@style", "Style A");

                    // 执行插入操作  
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// 数据访问对象
    /// </summary>
    public class Machine
    {
        public string FactoryName { get; set; }
        public string MachineCode { get; set; }
        public string ImportTime { get; set; }
        public bool IsGenerated { get; set; }

        /// <summary>
        /// Name, code, time, flag: callers must pass the plant code first and the machine code
        /// second.
        /// </summary>
        public Machine(string name, string code, string time, bool isGen) 
        {
            this.FactoryName = name;
            this.MachineCode = code;
            this.ImportTime = time;
            this.IsGenerated = isGen;
        }
    }
}
