/*
 * Runs the SQL text stored in a job's ExecuteParam through IShopJobRepository. The SqlType in the
 * job's SysParam JSON decides whether it runs as a query or a command. Both paths catch their own
 * exceptions, so a failing statement still makes Execute return 1.
 */
using Newtonsoft.Json;
using Cyrera.Core;
using Cyrera.Repository;
using System;

namespace Cyrera.Dispatcher
{
    [InjectionService]
    public class SqlActuator : IBusActuator
    {
        private readonly IShopJobRepository _jobRepository = null;

        public SqlActuator(IShopJobRepository jobRepository)
        {
            _jobRepository = jobRepository;
        }
        public short Execute(CyreraJobInfo job)
        {
            //读取系统参数
            SysParamInfo sysInfo = new SysParamInfo();
            // A blank SysParam leaves SqlType null. Any SqlType other than exactly "read" or
            // "write" (case-sensitive) runs nothing.
            if (!string.IsNullOrWhiteSpace(job.SysParam))
                sysInfo = JsonConvert.DeserializeObject<SysParamInfo>(job.SysParam);
            if (sysInfo.SqlType == "read")
                readExecute(job, sysInfo);
            else if (sysInfo.SqlType == "write")
                writeExecute(job, sysInfo);
            return 1;
        }

        /// <summary>
        /// 查询状态执行
        /// </summary>
        /// <param name="job"></param>
        /// <param name="sysParam"></param>
        private void readExecute(CyreraJobInfo job, SysParamInfo sysParam)
        {
            try
            {
                // Only the row count is used, and it is written to the console rather than
                // returned.
                var table = _jobRepository.QueryDataTable(job.ExecuteParam);
                Console.WriteLine(job.JobCode + "读取" + table.Rows.Count + "行");
            }
            catch (Exception)
            {
                Console.WriteLine(job.JobCode + "异常");
            }
            
        }

        /// <summary>
        /// 写执行
        /// </summary>
        /// <param name="job"></param>
        /// <param name="sysParam"></param>
        private void writeExecute(CyreraJobInfo job, SysParamInfo sysParam)
        {
            try
            {
                // ExecuteParam becomes the command text, and any failure is discarded without
                // output.
                _jobRepository.NowExecuteCommand(new Dapper.CommandDefinition(job.ExecuteParam));
            }
            catch (Exception)
            {
            }
            
        }
    }
}
