/*
 * Tests MachineAuth against a real SQLite file in the test binary directory, deleting it at the
 * start of each scenario so every test begins from a known set of rows. LoadWith builds the
 * fixture: a first MachineAuth.Load creates the empty database, numbered rows are inserted
 * directly, and a second freshly loaded MachineAuth is returned. The tests then check ten-row
 * paging, filtering on MAC and plant substrings, and the "page / pages" label, which is empty when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace CNAS_Authorize.Tests
{
    /// <summary>
    /// MachineAuth 读取程序目录下的 CNAS.db, 所有测试共用这个文件, 因此放在同一个类里顺序执行
    /// </summary>
    public class MachineAuthTests
    {
        private static readonly string dataBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CNAS.db");

        /// <summary>
        /// 新建数据库, 按 MainWindow.ConfirmImport_Click 的 INSERT 导入 count 台设备, 再像 MainWindow.LoadData 一样加载
        /// </summary>
        private static MachineAuth LoadWith(int count, Func<int, string> plantCode)
        {
            // Pooled connections could keep the file open, which would make the following
            // File.Delete fail.
            SQLiteConnection.ClearAllPools();
            File.Delete(dataBasePath);
            // Loading with no file is relied on to create the database and the macaddress table
            // before the inserts; this instance is discarded.
            new MachineAuth().Load();

            using (SQLiteConnection connection = new SQLiteConnection($"Data Source={dataBasePath};Version=3;"))
            {
                connection.Open();
                for (int i = 0; i < count; i++)
                {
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
                        // D2 pads the index, so row 7 becomes 00:11:22:33:44:07; counts above 99
                        // would give three-digit suffixes.
                        command.Parameters.AddWithValue("@mac", $"00:11:22:33:44:{i:D2}");
                        command.Parameters.AddWithValue("@plant", plantCode(i));
                        command.Parameters.AddWithValue("@time", $"2026-12-01 08:00:{i:D2}");
                        command.Parameters.AddWithValue("@style", "999");
                        command.ExecuteNonQuery();
                    }
                }
            }

            // A new instance is loaded so it reads the rows inserted after the first load.
            MachineAuth machines = new MachineAuth();
            machines.Load();
            return machines;
        }

        [Fact]
        public void LoadOnFirstStartCreatesEmptyDatabase()
        {
            SQLiteConnection.ClearAllPools();
            File.Delete(dataBasePath);

            MachineAuth machines = new MachineAuth();
            machines.Load();

            Assert.True(File.Exists(dataBasePath));
            Assert.Equal(0, machines.TotalCount);
            Assert.Empty(machines.Page);
            Assert.Equal("", machines.CurrentPage);
        }

        [Fact]
        public void LoadReadsImportedMachinesIntoFirstPage()
        {
            // Eleven rows at ten per page give two pages, the first holding rows 0 to 9.
            MachineAuth machines = LoadWith(11, i => "PLANT" + i);

            Assert.Equal(11, machines.TotalCount);
            Assert.Equal(10, machines.Page.Count);
            Assert.Equal("1 / 2", machines.CurrentPage);
            Machine first = machines.Page[0];
            Assert.Equal("00:11:22:33:44:00", first.MachineCode);
            Assert.Equal("PLANT0", first.FactoryName);
            Assert.Equal("2026-12-01 08:00:00", first.ImportTime);
        }

        [Fact]
        public void ChangeFilterKeepsMachinesMatchingMacAndFactory()
        {
            MachineAuth machines = LoadWith(11, i => i % 2 == 0 ? "PLANT-A" : "PLANT-B");
            bool ok;
            // Moving to page 2 first lets the next assertions show that ChangeFilter returns to
            // page 1.
            machines.NextPage(out ok);

            // "44:0" matches suffixes 00 to 09 and "-A" keeps the even indices, leaving 00, 02,
            // 04, 06 and 08 on one page.
            machines.ChangeFilter("44:0", "-A");
            Assert.Equal(new List<string> { "00:11:22:33:44:00", "00:11:22:33:44:02", "00:11:22:33:44:04", "00:11:22:33:44:06", "00:11:22:33:44:08" }, machines.Page.ConvertAll(machine => machine.MachineCode));
            Assert.Equal("1 / 1", machines.CurrentPage);

            machines.ChangeFilter("FF:FF", "");
            Assert.Empty(machines.Page);
            Assert.Equal("", machines.CurrentPage);

            // Empty filters restore all 11 rows.
            machines.ChangeFilter("", "");
            Assert.Equal(10, machines.Page.Count);
            Assert.Equal("1 / 2", machines.CurrentPage);
        }

        [Fact]
        public void PagingStopsAtBothEnds()
        {
            // Thirty rows give exactly three full pages, so the last starts at index 20.
            MachineAuth machines = LoadWith(30, i => "PLANT");
            bool ok;

            // On page 1 PrevPage returns null with ok false and stays put.
            Assert.Null(machines.PrevPage(out ok));
            Assert.False(ok);

            machines.NextPage(out ok);
            List<Machine> last = machines.NextPage(out ok);
            Assert.True(ok);
            Assert.Equal("3 / 3", machines.CurrentPage);
            Assert.Equal(10, last.Count);
            Assert.Equal("00:11:22:33:44:20", last[0].MachineCode);

            Assert.Null(machines.NextPage(out ok));
            Assert.False(ok);

            List<Machine> previous = machines.PrevPage(out ok);
            Assert.True(ok);
            Assert.Equal("00:11:22:33:44:10", previous[0].MachineCode);
            Assert.Equal("2 / 3", machines.CurrentPage);

            // Setting PageSize returns to page 1: 30 rows at 20 per page give two pages, the
            // second holding 10.
            machines.PageSize = 20;
            Assert.Equal(20, machines.Page.Count);
            Assert.Equal("1 / 2", machines.CurrentPage);
            Assert.Equal(10, machines.NextPage(out ok).Count);
        }
    }
}
