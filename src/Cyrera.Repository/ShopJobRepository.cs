/*
 * Maps the ShopPayLog and ShopRefundLog tables for payment and refund records and reads and writes
 * them through the inherited BaseRepository command methods. Lookups fetch one log by order
 * number, or poll up to 100 logs in ascending id order after a given id. The polls are limited to
 * the last 30 days and to rows whose UploadState is above 0. Saving is an upsert keyed on
 * ShopOrderNo or ShopRefundNo. Marking logs sets UploadState to 0 for a list of ids, which removes
 * them from later polls, and every write method turns any exception into false instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using Cyrera.Core;
using Cyrera.Core.Extensions;
namespace Cyrera.Repository
{
    /// <summary>
    /// 商城定时任务数据层
    /// </summary>
    [InjectionService]
    public class ShopJobRepository : BaseRepository, IShopJobRepository
    {
        public ShopJobRepository()
            : base()
        {
        }
    }
    /// <summary>
    /// UploadState above 0 makes a row eligible for GetShopPayLogs, and UpdateShopPayLog sets it to
    /// 0 once the row has been handled.
    /// </summary>
    [Table("ShopPayLog")]
    public class ShopPayLog
    {
        /// <summary>
        /// 自增ID
        /// </summary>
        [Key]
        public long ShopPayId { get; set; }
        /// <summary>
        /// 下单时间
        /// </summary>
        public DateTime ShopOrderTime { get; set; }
        /// <summary>
        /// 支付方式编号
        /// </summary>
        public string PaymentCode { get; set; }
        /// <summary>
        /// 支付单号
        /// </summary>
        public string ShopOrderNo { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal PayMoney { get; set; }
        /// <summary>
        /// 支付交易号
        /// </summary>
        public string BankOrderNo { get; set; }
        /// <summary>
        /// 支付单号
        /// </summary>
        public string PayOrderNo { get; set; }
        /// <summary>
        /// 支付时间
        /// </summary>
        public DateTime PayTime { get; set; }
        /// <summary>
        /// 支付结果
        /// </summary>
        public bool PayResult { get; set; }
        /// <summary>
        /// 支付状态
        /// </summary>
        public short PayState { get; set; }

        /// <summary>
        /// http状态码
        /// </summary>
        public short HttpStatusCode { get;set; }
        /// <summary>
        /// 访问的的restful方法名
        /// </summary>
        public string RestfulName { get;set; }
        /// <summary>
        /// http访问时间
        /// </summary>
        public long HttpElapsedSeconds { get; set; }
        /// <summary>
        /// 上传商家状态
        /// </summary>
        public short UploadState { get; set; }
        /// <summary>
        /// Written by both branches of SaveShopPayLog along with the other result fields.
        /// </summary>
        public string HashCode { get; set; }
    }
    /// <summary>
    /// Follows the same UploadState rules as ShopPayLog, but is polled by GetShopRefundLogs and
    /// cleared by UpdateShopRefundLog.
    /// </summary>
    [Table("ShopRefundLog")]
    public class ShopRefundLog
    {
        /// <summary>
        /// 自增ID
        /// </summary>
        [Key]
        public long ShopRefundId { get; set; }
        /// <summary>
        ///退单时间
        /// </summary>
        public DateTime ShopRefundTime { get; set; }
        /// <summary>
        ///退单号
        /// </summary>
        public string ShopRefundNo { get; set; }
        /// <summary>
        /// 下单单号
        /// </summary>
        public string ShopOrderNo { get; set; }
        /// <summary>
        /// 退款金额
        /// </summary>
        public decimal RefundMoney { get; set; }
        /// <summary>
        /// 退单单号
        /// </summary>
        public string RefundOrderNo { get; set; }
        /// <summary>
        /// 原支付单号
        /// </summary>
        public string PayOrderNo { get; set; }
        /// <summary>
        /// 原交易单号
        /// </summary>
        public string BankOrderNo { get; set; }

        /// <summary>
        /// 原支付时间
        /// </summary>
        public DateTime PayTime { get; set; }
        /// <summary>
        /// 退款时间
        /// </summary>
        public DateTime RefundTime { get; set; }
        /// <summary>
        /// 退款结果
        /// </summary>
        public bool RefundResult { get; set; }
        /// <summary>
        /// 退款状态
        /// </summary>
        public short RefundState { get; set; }
        /// <summary>
        /// http状态码
        /// </summary>
        public short HttpStatusCode { get; set; }
        /// <summary>
        /// 访问的的restful方法名
        /// </summary>
        public string RestfulName { get; set; }
        /// <summary>
        /// http访问时间
        /// </summary>
        public long HttpElapsedSeconds { get; set; }

        /// <summary>
        /// 上传商家状态
        /// </summary>
        public short UploadState { get; set; }
        public string HashCode { get; set; }
    }
    [InjectionService]
    public class ShopPayLogRepository : BaseRepository, IShopPayLogRepository
    {
        public ShopPayLogRepository()
        {
        }

        /// <summary>
        /// 根据支付单号查询支付日志
        /// </summary>
        /// <param name="shopOrderNo"></param>
        public async System.Threading.Tasks.Task<ShopPayLog> GetShopPayLog(string shopOrderNo)
        {
            // with(nolock) reads without shared locks, so uncommitted rows can be returned; the
            // result is null when no log exists for the order number, and more than one match
            // throws.
            string query = "select * from ShopPayLog with(nolock) where ShopOrderNo=@ShopOrderNo";
            var comm = new CommandDefinition(query, new { ShopOrderNo = shopOrderNo });
            return await QuerySingleOrDefaultAsync<ShopPayLog>(comm);

        }
        /// <summary>
        /// 查询退款日志
        /// </summary>
        /// <param name="shopOrderNo"></param>
        /// <param name="shopRefundNo"></param>
        public async System.Threading.Tasks.Task<ShopRefundLog> GetShopRefundLog(string shopOrderNo, string shopRefundNo)
        {
            // Both the order number and the refund number must match, while SaveShopRefundLog
            // looks rows up by ShopRefundNo alone.
            string query = "select * from ShopRefundLog with(nolock) where ShopOrderNo=@ShopOrderNo and ShopRefundNo=@ShopRefundNo";
            var comm = new CommandDefinition(query, new { ShopOrderNo = shopOrderNo, ShopRefundNo = shopRefundNo });
            return await QuerySingleOrDefaultAsync<ShopRefundLog>(comm);
        }
        /// <summary>
        /// 查询支付日志
        /// </summary>
        /// <param name="payId"></param>
        public async System.Threading.Tasks.Task<IEnumerable<ShopPayLog>> GetShopPayLogs(long payId)
        {
            // Keyset paging: rows come back in ascending ShopPayId and only ids above payId
            // qualify. Passing 0 gives the first 100 pending logs, and passing that batch's last
            // id, say 1250, continues from 1251. The 30-day window uses the server clock, so older
            // logs are left out even if they are still pending.
            string query = "select top 100 * from ShopPayLog with(nolock) where ShopPayId>@ShopPayId and ShopOrderTime>DATEADD(day,-30, GETDATE()) and UploadState>0 order by ShopPayId asc";
            var comm = new CommandDefinition(query, new { ShopPayId = payId });
            return await QueryAsync<ShopPayLog>(comm);

        }

        /// <summary>
        /// 查询退款日志
        /// </summary>
        /// <param name="refundId"></param>
        public async System.Threading.Tasks.Task<IEnumerable<ShopRefundLog>> GetShopRefundLogs(long refundId)
        {
            // Same paging as GetShopPayLogs, keyed on ShopRefundId and filtered on ShopRefundTime.
            string query = "select top 100 * from ShopRefundLog with(nolock) where ShopRefundId>@ShopRefundId and ShopRefundTime >DATEADD(day,-30, GETDATE()) and UploadState>0 order by ShopRefundId asc";
            var comm = new CommandDefinition(query, new { ShopRefundId = refundId });
            return await QueryAsync<ShopRefundLog>(comm);
        }

        /// <summary>
        /// 保存支付日志
        /// </summary>
        /// <param name="log"></param>
        public bool SaveShopPayLog(ShopPayLog log)
        {
            // The update branch leaves ShopPayId, ShopOrderTime, PaymentCode and
            // HttpElapsedSeconds as they were first inserted; only the insert branch writes them,
            // with ShopPayId supplied from the log.
            String sql = @"if exists(select top 1 1 from ShopPayLog where ShopOrderNo=@ShopOrderNo)
begin
	UPDATE ShopPayLog SET PayMoney=@PayMoney,BankOrderNo=@BankOrderNo,PayOrderNo=@PayOrderNo,PayTime=@PayTime,PayResult=@PayResult,PayState=@PayState,HttpStatusCode=@HttpStatusCode,RestfulName=@RestfulName,UploadState=@UploadState,HashCode=@HashCode where ShopOrderNo=@ShopOrderNo;
end 
else 
begin
	INSERT ShopPayLog(ShopPayId,ShopOrderTime,PaymentCode,ShopOrderNo,PayMoney,BankOrderNo,PayOrderNo,PayTime,PayResult,PayState,HttpStatusCode,RestfulName,HttpElapsedSeconds,UploadState,HashCode) 
	VALUES(@ShopPayId,@ShopOrderTime,@PaymentCode,@ShopOrderNo,@PayMoney,@BankOrderNo,@PayOrderNo,@PayTime,@PayResult,@PayState,@HttpStatusCode,@RestfulName,@HttpElapsedSeconds,@UploadState,@HashCode);
end";

            try
            {
                CommandDefinition comm = new CommandDefinition(sql, log);
                // With a single argument, overload resolution picks
                // NowExecuteCommand(CommandDefinition), which returns a long rather than a list.
                var result = NowExecuteCommand(comm);

                // True only when ExcuteSQL reports a positive value; the catch below turns every
                // exception, including those rethrown by HandleException, into false.
                return result > 0;
            }
            catch (Exception)
            {
                return false;
            }

        }
        /// <summary>
        /// 保存退款日志
        /// </summary>
        /// <param name="log"></param>
        public bool SaveShopRefundLog(ShopRefundLog log)
        {
            // The update branch leaves ShopRefundId, ShopRefundTime, ShopOrderNo, PayTime and
            // HttpElapsedSeconds untouched; only the insert branch writes them.
            String sql = @"if exists(select top 1 1 from ShopRefundLog where ShopRefundNo=@ShopRefundNo)
begin
	UPDATE ShopRefundLog SET RefundMoney= @RefundMoney,RefundOrderNo= @RefundOrderNo,PayOrderNo= @PayOrderNo,BankOrderNo= @BankOrderNo,RefundTime= @RefundTime,RefundResult= @RefundResult,RefundState=@RefundState,HttpStatusCode= @HttpStatusCode,RestfulName= @RestfulName,UploadState= @UploadState,HashCode=@HashCode where ShopRefundNo=@ShopRefundNo;
end 
else 
begin
	INSERT ShopRefundLog(ShopRefundId,ShopRefundTime,ShopRefundNo,ShopOrderNo,RefundMoney,RefundOrderNo,PayOrderNo,BankOrderNo,PayTime,RefundTime,RefundResult,RefundState,HttpStatusCode,RestfulName,HttpElapsedSeconds,UploadState,HashCode) 
	VALUES(@ShopRefundId,@ShopRefundTime,@ShopRefundNo,@ShopOrderNo,@RefundMoney,@RefundOrderNo,@PayOrderNo,@BankOrderNo,@PayTime,@RefundTime,@RefundResult,@RefundState,@HttpStatusCode,@RestfulName,@HttpElapsedSeconds,@UploadState,@HashCode);
end";

            try
            {
                CommandDefinition comm = new CommandDefinition(sql, log);
                var result = NowExecuteCommand(comm);

                return result > 0;
            }
            catch (Exception)
            {
                return false;
            }

        }
        /// <summary>
        /// 修改支付日志 UploadState=0 为已上传
        /// </summary>
        /// <param name="logIds"></param>
        public bool UpdateShopPayLog(long[] logIds)
        {
            // A null or empty list returns true without any database call, since there is nothing
            // to mark.
            if (logIds == null || logIds.Length < 1) return true;
            try
            {
                // The ids are formatted into the IN list as text, so [5, 9, 12] gives UPDATE
                // ShopPayLog SET UploadState=0 where ShopPayId in(5,9,12); and those rows then
                // fail GetShopPayLogs' UploadState>0 filter.
                CommandDefinition comm = new CommandDefinition(string.Format("UPDATE ShopPayLog SET UploadState=0 where ShopPayId in({0});", string.Join(",", logIds)));
                var result = NowExecuteCommand(comm);

                return result > 0;
            }
            catch (Exception)
            {
                return false;
            }

        }
        /// <summary>
        /// 修改退款日志 UploadState=0 为已上传
        /// </summary>
        /// <param name="logIds"></param>
        public bool UpdateShopRefundLog(long[] logIds)
        {
            if (logIds == null || logIds.Length < 1) return true;
            try
            {
                // Same as UpdateShopPayLog for refund ids, so the marked rows drop out of
                // GetShopRefundLogs.
                CommandDefinition comm = new CommandDefinition(string.Format("UPDATE ShopRefundLog SET UploadState=0 where ShopRefundId in({0});", string.Join(",", logIds)));
                var result = NowExecuteCommand(comm);

                return result > 0;
            }
            catch (Exception)
            {
                return false;
            }

        }
    }
}
