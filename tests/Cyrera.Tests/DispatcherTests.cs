/*
 * Tests SQL jobs against the shared database of the "service" collection: the TimingWheel
 * scheduling an interval job with its child jobs, and direct runs of the SQL actuator. Every test
 * writes into the one WheelRun table, which outlives the tests. Each test therefore tags its job
 * codes and row codes with a fresh piece of a GUID and counts only its own rows through scalar and
 * count.
 */
using Cyrera.Core;
using Cyrera.Dispatcher;
using Cyrera.Repository;
using Dapper;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Cyrera.Tests
{
    [Collection("service")]
    public class DispatcherTests
    {
        private readonly ShopJobRepository _jobs = new ShopJobRepository();

        public DispatcherTests(ServiceFixture service)
        {
            // WheelRun is created only when sysobjects has no object of that name, so all test
            // instances share one table and rows from earlier tests stay in it.
            _jobs.NowExecuteCommand(new CommandDefinition("if not exists(select * from sysobjects where id=OBJECT_ID('WheelRun')) CREATE TABLE WheelRun(seq int, code varchar(50))"));
        }

        /// <summary>
        /// Builds an enabled SQL job (StatusFlag 1) whose SysParam is JSON naming the SQL type and
        /// whose ExecuteParam is the statement; the children in these tests use the root's code as
        /// their group, and a root passes null.
        /// </summary>
        private static CyreraJobInfo sqlJob(string code, string group, string sqlType, string sql) => new CyreraJobInfo
        {
            JobCode = code, GroupCode = group, ClientType = CyreraClientType.Sql, StatusFlag = 1, SysParam = "{\"SqlType\":\"" + sqlType + "\"}", ExecuteParam = sql
        };

        private static int scalar(string sql, object param)
        {
            using (var con = new System.Data.SqlClient.SqlConnection(CyreraOption.DBConnStr()))
                return con.ExecuteScalar<int>(sql, param);
        }

        private static int count(string code) => scalar("select count(*) from WheelRun where code=@code", new { code });

        [Fact]
        public void IntervalJobRunsItsEnabledChildrenThenItselfAndComesBackOnTheWheelWhenAChildThrows()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Each tagged insert stores in seq how many tagged rows exist before it, so seq
            // records the order in which the jobs ran.
            var root = sqlJob("root" + tag, null, "write", "INSERT INTO WheelRun(seq, code) SELECT COUNT(1), 'root" + tag + "' FROM WheelRun where code like '%" + tag + "'");
            root.IntervalSeconds = 2;
            CyreraBusData.AddJob(root);
            var broken = sqlJob("broken" + tag, "root" + tag, "write", "INSERT INTO WheelRun(seq, code) VALUES (0, 'broken" + tag + "')");
            // Plain text in place of the JSON SysParam makes this child the failing one; the
            // assertions below need it to insert no row.
            broken.SysParam = "write";
            CyreraBusData.AddJob(broken);
            var disabled = sqlJob("disabled" + tag, "root" + tag, "write", "INSERT INTO WheelRun(seq, code) VALUES (0, 'disabled" + tag + "')");
            disabled.StatusFlag = 0;
            CyreraBusData.AddJob(disabled);
            CyreraBusData.AddJob(sqlJob("child" + tag, "root" + tag, "write", "INSERT INTO WheelRun(seq, code) SELECT COUNT(1), 'child" + tag + "' FROM WheelRun where code like '%" + tag + "'"));
            var started = DateTime.Now;
            AutoFacManager.Resolve<TimingWheel>().RunConfig();
            try
            {
                // With a 2-second interval, the root's next run must fall 1 to 3 seconds after the
                // start, which leaves a second of timing slack on each side.
                Assert.InRange(root.NextExecutTime, started.AddSeconds(1), started.AddSeconds(3));
                var until = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < until && count("root" + tag) == 0) Thread.Sleep(200);
                // Worked case: the child finds no tagged row (seq 0) and the root then finds
                // exactly one (seq 1), so the children ran before the root and neither the broken
                // nor the disabled child inserted a row.
                Assert.Equal(0, scalar("select min(seq) from WheelRun where code=@c", new { c = "child" + tag }));
                Assert.Equal(1, scalar("select min(seq) from WheelRun where code=@c", new { c = "root" + tag }));
                Assert.Equal(0, count("disabled" + tag));
                Thread.Sleep(300);
                // Even though a child threw, the root must be given a next run time in the future
                // again.
                Assert.True(root.NextExecutTime > DateTime.Now, "the root is back on the wheel");
            }
            finally
            {
                // The root stays registered after the test, so clearing StatusFlag marks it
                // disabled, the same state DisabledRootIsNotScheduled checks is kept off the
                // wheel.
                root.StatusFlag = 0;
            }
        }

        [Fact]
        public void DisabledRootIsNotScheduled()
        {
            var job = sqlJob("disabled" + Guid.NewGuid(), null, "write", "INSERT INTO WheelRun(seq, code) VALUES (0, 'disabled')");
            job.IntervalSeconds = 2;
            job.StatusFlag = 0;
            CyreraBusData.AddJob(job);
            AutoFacManager.Resolve<TimingWheel>().RunConfig();
            // A disabled root is never given a next run time and keeps DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, job.NextExecutTime);
        }

        [Fact]
        public void SqlActuatorReadsWritesAndIgnoresOtherTypes()
        {
            var actuator = AutoFacManager.Resolve<IBusActuator>("SqlActuator");
            Assert.IsType<SqlActuator>(actuator);
            var code = "direct" + Guid.NewGuid().ToString("N");
            actuator.Execute(sqlJob("w", null, "write", "INSERT INTO WheelRun(seq, code) VALUES (7, '" + code + "')"));
            Assert.Equal(1, count(code));
            // SqlType is matched case-sensitively: "Write" inserts nothing, so the count stays at
            // 1.
            actuator.Execute(sqlJob("w", null, "Write", "INSERT INTO WheelRun(seq, code) VALUES (8, '" + code + "')"));
            Assert.Equal(1, count(code));

            var output = new StringWriter();
            var console = Console.Out;
            // The actuator reports read results and failures on the console, so the output is
            // captured here and the console is restored in finally even if a run throws.
            Console.SetOut(output);
            try
            {
                actuator.Execute(sqlJob("readJob", null, "read", "select * from WheelRun where code='" + code + "'"));
                // A query on a missing table must be reported rather than thrown, because both
                // reports are asserted afterwards.
                actuator.Execute(sqlJob("badJob", null, "read", "select * from NoSuchTable"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("readJob读取1行", output.ToString());
            Assert.Contains("badJob异常", output.ToString());
        }
    }
}
