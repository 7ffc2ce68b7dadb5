/*
 * Tests the repositories straight against the SQL Server database: ShopPayLogRepository's save,
 * lookup, paging and mark-as-sent calls for pay and refund logs, and ShopJobRepository's generic
 * calls for entities, batches and stored procedures. PayLog and RefundLog build rows with a new
 * IDGenerator id, and tests give them GUID order numbers, so rows of different tests never
 * collide. Most tests leave their rows in the tables, so assertions look for the test's own ids
 * instead of exact totals.
 */
using Cyrera.Core;
using Cyrera.Repository;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace Cyrera.Tests
{
    [Collection("service")]
    public class RepositoryTests
    {
        private readonly ShopPayLogRepository _logs = new ShopPayLogRepository();
        private readonly ShopJobRepository _jobs = new ShopJobRepository();

        public RepositoryTests(ServiceFixture service) { }

        /// <summary>
        /// UploadState is 1 and the order time defaults to now; passing an older time builds a log
        /// outside the unsent window.
        /// </summary>
        public static ShopPayLog PayLog(string orderNo, DateTime? orderTime = null) => new ShopPayLog
        {
            ShopPayId = IDGenerator.NextId(), ShopOrderNo = orderNo, ShopOrderTime = orderTime ?? DateTime.Now, PaymentCode = "134",
            PayMoney = 10.5m, PayTime = DateTime.Now, RestfulName = "StandInBankPay", UploadState = 1, HashCode = "h"
        };

        public static ShopRefundLog RefundLog(string orderNo, string refundNo) => new ShopRefundLog
        {
            ShopRefundId = IDGenerator.NextId(), ShopOrderNo = orderNo, ShopRefundNo = refundNo, ShopRefundTime = DateTime.Now,
            RefundMoney = 3m, PayTime = DateTime.Now, RefundTime = DateTime.Now, RestfulName = "StandInBankPay", UploadState = 1, HashCode = "h"
        };

        [Fact]
        public void DatabaseSetUpMakesBothTablesAndASecondRunChangesNothing()
        {
            // A row saved before the set-up reruns must survive it, and both tables must be found
            // afterwards.
            var kept = PayLog("setup-" + Guid.NewGuid());
            Assert.True(_logs.SaveShopPayLog(kept));
            ServiceFixture.RunDatabaseSetUp();
            using (var con = new SqlConnection(CyreraOption.DBConnStr()))
                Assert.Equal(2, con.ExecuteScalar<int>("select count(*) from sysobjects where id in (OBJECT_ID('ShopPayLog'), OBJECT_ID('ShopRefundLog'))"));
            Assert.Equal(kept.ShopPayId, _logs.GetShopPayLog(kept.ShopOrderNo).Result.ShopPayId);
        }

        [Fact]
        public void SavePayLogInsertsThenUpdatesTheSameOrder()
        {
            var log = PayLog("save-" + Guid.NewGuid());
            Assert.True(_logs.SaveShopPayLog(log));
            var id = log.ShopPayId;
            // A second save with a new id but the same order number updates the existing row: the
            // first id is kept, while PayMoney (20.125, kept to three decimals) and PayResult
            // change.
            log.ShopPayId = IDGenerator.NextId();
            log.PayMoney = 20.125m;
            log.PayResult = true;
            Assert.True(_logs.SaveShopPayLog(log));
            var saved = _logs.GetShopPayLog(log.ShopOrderNo).Result;
            Assert.Equal(id, saved.ShopPayId);
            Assert.Equal(20.125m, saved.PayMoney);
            Assert.True(saved.PayResult);
            // An unknown order number reads back as null.
            Assert.Null(_logs.GetShopPayLog("none-" + Guid.NewGuid()).Result);
        }

        [Fact]
        public void UnsentPayLogsArePagedByIdAndMarkingThemSentTakesThemOut()
        {
            // 130 rows exceed one page of at most 100, so the loop needs at least two pages to see
            // them all.
            var mine = Enumerable.Range(0, 130).Select(i => PayLog("page-" + Guid.NewGuid())).ToList();
            mine.ForEach(x => _logs.SaveShopPayLog(x));
            // An order time 31 days back keeps this log out of every page.
            var old = PayLog("old-" + Guid.NewGuid(), DateTime.Now.AddDays(-31));
            _logs.SaveShopPayLog(old);

            var seen = new List<long>();
            long last = 0;
            // Each call returns ids above last in ascending order; last moves to the page's
            // largest id until an empty page ends the loop.
            while (true)
            {
                var page = _logs.GetShopPayLogs(last).Result.ToList();
                if (page.Count == 0) break;
                Assert.True(page.Count <= 100);
                Assert.Equal(page.Select(x => x.ShopPayId).OrderBy(x => x), page.Select(x => x.ShopPayId));
                Assert.All(page, x => Assert.True(x.ShopPayId > last));
                seen.AddRange(page.Select(x => x.ShopPayId));
                last = page.Max(x => x.ShopPayId);
            }
            // Every id of this test is seen, though pages also hold unsent rows from other tests.
            Assert.Subset(new HashSet<long>(seen), new HashSet<long>(mine.Select(x => x.ShopPayId)));
            Assert.DoesNotContain(old.ShopPayId, seen);

            Assert.True(_logs.UpdateShopPayLog(mine.Select(x => x.ShopPayId).ToArray()));
            // An empty id array is accepted and reports true; the marked rows then no longer
            // appear when paging from 0.
            Assert.True(_logs.UpdateShopPayLog(new long[0]));
            var after = _logs.GetShopPayLogs(0).Result.Select(x => x.ShopPayId).ToList();
            Assert.Empty(after.Intersect(mine.Select(x => x.ShopPayId)));
        }

        [Fact]
        public void RefundLogsSaveByRefundNumberPageAndAreMarkedSent()
        {
            var order = "refund-" + Guid.NewGuid();
            var log = RefundLog(order, "r" + order);
            Assert.True(_logs.SaveShopRefundLog(log));
            var id = log.ShopRefundId;
            // Saving the same order and refund number with a new id updates in place, so the first
            // id is kept.
            log.ShopRefundId = IDGenerator.NextId();
            log.RefundResult = true;
            Assert.True(_logs.SaveShopRefundLog(log));
            var saved = _logs.GetShopRefundLog(order, "r" + order).Result;
            Assert.Equal(id, saved.ShopRefundId);
            Assert.True(saved.RefundResult);
            // Starting just below the id returns it, since the list holds ids above the one given;
            // once marked sent it drops out.
            Assert.Contains(id, _logs.GetShopRefundLogs(id - 1).Result.Select(x => x.ShopRefundId));
            Assert.True(_logs.UpdateShopRefundLog(new[] { id }));
            Assert.DoesNotContain(id, _logs.GetShopRefundLogs(id - 1).Result.Select(x => x.ShopRefundId));
        }

        [Fact]
        public void BaseRepositoryReadsAndWritesEntities()
        {
            var order = "base-" + Guid.NewGuid();
            var log = PayLog(order);
            log.BankOrderNo = "bank";
            _jobs.Insert(log);
            Assert.Equal(order, _jobs.GetById<ShopPayLog>(log.ShopPayId).ShopOrderNo);
            Assert.Contains(_jobs.Get<ShopPayLog>(), x => x.ShopPayId == log.ShopPayId);
            // The predicate captures a local and mixes &&, || and !, so all three must translate:
            // 10.5 is above 10 and PayResult is false, so one row matches the first and none the
            // second.
            var money = 10m;
            Assert.Single(_jobs.Get<ShopPayLog>(x => x.ShopOrderNo == order && x.PayMoney > money && !x.PayResult));
            Assert.Empty(_jobs.Get<ShopPayLog>(x => x.ShopOrderNo == order && (x.PayMoney < money || x.PayResult)));
            var second = PayLog(order + "-2");
            _jobs.Insert(second);
            // Sorted by ShopPayId, the first log comes before the second, which was given a later
            // id.
            var sorted = _jobs.Get<ShopPayLog>(x => x.ShopOrderNo == order || x.ShopOrderNo == second.ShopOrderNo, x => x.ShopPayId).ToList();
            Assert.Equal(new[] { log.ShopPayId, second.ShopPayId }, sorted.Select(x => x.ShopPayId));
            Assert.Equal(2, _jobs.Count<ShopPayLog>(x => x.ShopOrderNo == order || x.ShopOrderNo == second.ShopOrderNo));
            Assert.True(_jobs.Count<ShopPayLog>() >= 2);

            log.BankOrderNo = null;
            log.PayMoney = 11m;
            // Update with the default argument leaves the null BankOrderNo unwritten, so "bank"
            // stays while PayMoney becomes 11; Update(log, false) writes the null too.
            _jobs.Update(log);
            var updated = _jobs.GetById<ShopPayLog>(log.ShopPayId);
            Assert.Equal("bank", updated.BankOrderNo);
            Assert.Equal(11m, updated.PayMoney);
            _jobs.Update(log, false);
            Assert.Null(_jobs.GetById<ShopPayLog>(log.ShopPayId).BankOrderNo);

            // Raw SQL works through a CommandDefinition and through QueryDataTable; Delete then
            // removes the row so GetById returns null.
            Assert.Single(_jobs.Query<ShopPayLog>(new CommandDefinition("select * from ShopPayLog where ShopOrderNo=@o", new { o = order })));
            Assert.Equal(1, _jobs.QueryDataTable("select * from ShopPayLog where ShopPayId=" + log.ShopPayId).Rows.Count);
            _jobs.Delete(log);
            Assert.Null(_jobs.GetById<ShopPayLog>(log.ShopPayId));
        }

        [Fact]
        public void BatchCommitsTogetherAndRollsBackTogether()
        {
            var a = PayLog("batch-" + Guid.NewGuid());
            var b = PayLog("batch-" + Guid.NewGuid());
            // NowExecuteCommand runs the commands as one batch and returns a count per command, 1
            // for each insert here.
            var results = _jobs.NowExecuteCommand(_jobs.CreateInsertCommandDefinition(a), _jobs.CreateInsertCommandDefinition(b));
            Assert.Equal(new long[] { 1, 1 }, results.Select(x => x.Count));
            Assert.NotNull(_jobs.GetById<ShopPayLog>(b.ShopPayId));

            var c = PayLog("batch-" + Guid.NewGuid());
            // When the second command fails, a DataAccessException is thrown and the insert of c
            // before it is rolled back.
            Assert.Throws<DataAccessException>(() => _jobs.NowExecuteCommand(_jobs.CreateInsertCommandDefinition(c), new CommandDefinition("UPDATE NoSuchTable SET x=1")));
            Assert.Null(_jobs.GetById<ShopPayLog>(c.ShopPayId));
            // Inserting a again, whose id is already stored, also throws.
            Assert.Throws<DataAccessException>(() => _jobs.NowExecuteCommand(_jobs.CreateInsertCommandDefinition(a)));
        }

        [Fact]
        public void StoredProcedureIsCalledByNameThroughEveryCommandDefinitionCall()
        {
            var order = "proc-" + Guid.NewGuid();
            _logs.SaveShopPayLog(PayLog(order));
            // Procedure names carry a GUID so reruns against the same database never hit an
            // existing procedure.
            var name = "GetPayLog" + Guid.NewGuid().ToString("N");
            _jobs.NowExecuteCommand(new CommandDefinition("CREATE PROCEDURE " + name + " @ShopOrderNo varchar(50) AS select * from ShopPayLog where ShopOrderNo=@ShopOrderNo"));
            var found = _jobs.GetByStoredProcedure<ShopPayLog>(name, new { ShopOrderNo = order }, 60).ToList();
            Assert.Equal(order, Assert.Single(found).ShopOrderNo);

            // The same procedure reached through a CommandDefinition with
            // CommandType.StoredProcedure must work for Query, QueryAsync and
            // QuerySingleOrDefaultAsync alike, and Execute must run the second procedure the same
            // way.
            var byName = new CommandDefinition(name, new { ShopOrderNo = order }, commandTimeout: 60, commandType: System.Data.CommandType.StoredProcedure);
            Assert.Equal(order, Assert.Single(_jobs.Query<ShopPayLog>(byName)).ShopOrderNo);
            Assert.Equal(order, _jobs.QueryAsync<ShopPayLog>(byName).Result.Single().ShopOrderNo);
            Assert.Equal(order, _jobs.QuerySingleOrDefaultAsync<ShopPayLog>(byName).Result.ShopOrderNo);
            var setBank = "SetBank" + Guid.NewGuid().ToString("N");
            _jobs.NowExecuteCommand(new CommandDefinition("CREATE PROCEDURE " + setBank + " @ShopOrderNo varchar(50), @BankOrderNo varchar(50) AS update ShopPayLog set BankOrderNo=@BankOrderNo where ShopOrderNo=@ShopOrderNo"));
            _jobs.Execute(new CommandDefinition(setBank, new { ShopOrderNo = order, BankOrderNo = "bank-proc" }, commandType: System.Data.CommandType.StoredProcedure));
            Assert.Equal("bank-proc", _logs.GetShopPayLog(order).Result.BankOrderNo);
        }
    }
}
