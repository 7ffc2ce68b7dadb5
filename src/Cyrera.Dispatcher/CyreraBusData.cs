/*
 * Holds the whole job table in one static list and answers the lookups the scheduler makes. Rows
 * with a blank GroupCode are top-level jobs. Rows whose GroupCode equals a top-level JobCode are
 * that job's children. Jobs enter through AddJob and are read by GetJob and both GetJobs
 * overloads. Their schedule fields are overwritten in place through UpdateTimeState, so every
 * caller shares the same mutable objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrera.Dispatcher
{
    /// <summary>
    /// 总线数据
    /// </summary>
    public class CyreraBusData
    {

        /// <summary>
        /// Shared by every caller for the life of the process. This class only adds entries and
        /// never removes them.
        /// </summary>
        public static List<CyreraJobInfo> JobList = new List<CyreraJobInfo>();

        public static CyreraJobInfo GetJob(string jobCode,bool isRoot) {
            // With isRoot true it finds the schedulable form of a top-level job: enabled,
            // ungrouped, and with either a cron string or an interval above one second, so
            // IntervalSeconds 1 does not qualify. With isRoot false it finds the executable form:
            // enabled, ungrouped and with a non-blank ExecuteParam. It returns null when no row
            // matches, and the first row in list order wins among duplicates.
            if (isRoot)
                return JobList.FirstOrDefault(x => x.JobCode == jobCode && string.IsNullOrWhiteSpace(x.GroupCode) && (x.IntervalSeconds>1||!string.IsNullOrWhiteSpace(x.CronStr)) && x.StatusFlag>0);
            else
                return JobList.FirstOrDefault(x => x.JobCode == jobCode && string.IsNullOrWhiteSpace(x.GroupCode) && !string.IsNullOrWhiteSpace(x.ExecuteParam) && x.StatusFlag > 0);
        }
        /// <summary>
        /// Enabled children of a group (StatusFlag above zero), in JobIndex order.
        /// </summary>
        public static CyreraJobInfo[] GetJobs(string groupCode) {
            // Rows without an ExecuteParam are left out too. groupCode is matched by exact
            // equality, so a null argument matches only rows whose GroupCode is null.
            return JobList.Where(x => x.GroupCode == groupCode && !string.IsNullOrWhiteSpace(x.ExecuteParam) && x.StatusFlag > 0).OrderBy(x=>x.JobIndex).ToArray();
        }
        /// <summary>
        /// 获取全部
        /// </summary>
        /// <returns></returns>
        public static CyreraJobInfo[] GetJobs() {
            // Unlike the group overload, this keeps rows that have no ExecuteParam or no schedule,
            // and it does not sort.
            return JobList.Where(x => string.IsNullOrWhiteSpace(x.GroupCode) && x.StatusFlag > 0).ToArray();
        }
        public static void AddJob(CyreraJobInfo job) {
            // The message is written even when the job turns out to be a duplicate and is not
            // added.
            Console.WriteLine("添加任务" + job.JobCode);
            // Duplicates are judged by the JobCode and GroupCode pair, so one code may appear once
            // top-level and once inside a group. A repeat keeps the first object.
            if (!JobList.Any(x => x.JobCode == job.JobCode && x.GroupCode == job.GroupCode))
                JobList.Add(job);

        }

        /// <summary>
        /// 更新状态数据
        /// </summary>
        /// <param name="jobCode"></param>
        /// <param name="nextTime"></param>
        /// <param name="lastTime"></param>
        /// <param name="realStatus"></param>
        public static void UpdateTimeState(string jobCode,string groupCode, DateTime? nextTime, DateTime? lastTime, short? realStatus) {
            // Group-wide mode runs only when groupCode is set and jobCode is blank, and it updates
            // every row in that group. A null argument leaves its field untouched.
            if (!string.IsNullOrWhiteSpace(groupCode) && string.IsNullOrWhiteSpace(jobCode)) {
                for (int i = 0; i < JobList.Count; i++) {
                    if (JobList[i].GroupCode == groupCode) {
                        if (nextTime.HasValue)
                            JobList[i].NextExecutTime = nextTime.Value;
                        if (lastTime.HasValue)
                            JobList[i].LastExecutTime = lastTime.Value;
                        if (realStatus.HasValue)
                            JobList[i].RealStatus = realStatus.Value;
                    }
                }
            } else if (string.IsNullOrWhiteSpace(groupCode)) {
                // Job mode: with a blank groupCode, every row whose JobCode matches is updated,
                // including grouped rows that share that code. When both codes are non-blank,
                // neither branch runs and nothing changes.
                for (int i = 0; i < JobList.Count; i++) {
                    if (JobList[i].JobCode == jobCode) {
                        if (nextTime.HasValue)
                            JobList[i].NextExecutTime = nextTime.Value;
                        if (lastTime.HasValue)
                            JobList[i].LastExecutTime = lastTime.Value;
                        if (realStatus.HasValue)
                            JobList[i].RealStatus = realStatus.Value;
                    }
                }
            }
        }
    }




    /// <summary>
    /// 任务实体
    /// </summary>
    public class CyreraJobInfo {
        /// <summary>
        /// 任务组
        /// </summary>
        public string GroupCode { get; set; }
        /// <summary>
        /// 任务编码
        /// </summary>
        public string JobCode { get; set; }
        /// <summary>
        /// 任务名称
        /// </summary>
        public string JobName { get; set; }
        /// <summary>
        /// 任务索引
        /// </summary>
        public short JobIndex { get; set; }
        /// <summary>
        /// 客户端类型
        /// </summary>
        public CyreraClientType ClientType { get; set; }
        /// <summary>
        /// 系统参数
        /// </summary>
        public string SysParam { get; set; }

        /// <summary>
        /// 执行参数
        /// </summary>
        public string ExecuteParam { get; set; }

        /// <summary>
        /// cron表达示
        /// </summary>
        public string CronStr { get; set; }
        /// <summary>
        /// 间隔秒数
        /// </summary>
        public int IntervalSeconds { get; set; }
        /// <summary>
        /// 实体状态
        /// </summary>
        public short RealStatus { get; set; }
        /// <summary>
        /// 最后执行时间
        /// </summary>
        public DateTime LastExecutTime { get; set; }

        /// <summary>
        /// 下次执行时间
        /// </summary>
        public DateTime NextExecutTime { get; set; }
        /// <summary>
        /// 状态标记
        /// </summary>
        public short StatusFlag { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdateTime { get; set; }

    }


    /// <summary>
    /// 系统参数 json体
    /// </summary>
    public class SysParamInfo {
        public string SqlType { get; set; }
    }
}
