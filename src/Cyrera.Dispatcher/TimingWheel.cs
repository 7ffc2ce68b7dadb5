/*
 * Schedules in-memory jobs on an 86,400-slot wheel, one slot per second of the day, and runs them
 * through the executors. RunConfig seeds the wheel from CyreraBusData's enabled ungrouped jobs and
 * starts a ten-minute refresh. RunJob starts the once-per-second poller. The poller hands a due
 * slot to publishTask, which drains it, expands each job into its group's children plus its own
 * executable row, runs them, and calls madeJobParm to compute the next time and enqueue the job
 * again. QueueJob records which jobs currently sit on the wheel so the refresh loop does not
 * enqueue them twice.
 */
using Cyrera.Core;
using Cyrera.Core.CronExpressions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrera.Dispatcher
{
    [InjectionService(Lifetime = ServiceLifetime.Singleton)]
    public class TimingWheel
    {
        //1天86400秒，每秒一个刻度
        private uint maxScaleTime = 86400;

        /// <summary>
        /// 定时器结构
        /// </summary>
        public Dictionary<uint,ConcurrentQueue<TimingExample>> JobScaleQueue { get; set; }

        /// <summary>
        /// 任务标记
        /// </summary>
        public ConcurrentDictionary<string, bool> QueueJob { get; set; }

        /// <summary>
        /// Pre-creates a queue for every slot, so any value time2Scale returns is already a key and
        /// the indexers below never hit a missing key.
        /// </summary>
        public TimingWheel()
        {
            JobScaleQueue = new Dictionary<uint, ConcurrentQueue<TimingExample>>();
            QueueJob = new ConcurrentDictionary<string, bool>();
            //初始化时间轮结构
            for (uint i = 0; i < maxScaleTime; i++)
            {
                JobScaleQueue.Add(i, new ConcurrentQueue<TimingExample>());
            }
        }

        /// <summary>
        /// 加载job
        /// </summary>
        /// <param name="intervalSeconds"></param>
        public void RunConfig(int intervalSeconds = 60) {
            var jobs= CyreraBusData.GetJobs();

            if (jobs != null && jobs.Any()) {
                foreach (var item in jobs) {
                    // An enabled ungrouped job is seeded only when SecondsSubtract of now and its
                    // NextExecutTime exceeds 600.
                    if (DateTimeHelper.SecondsSubtract(DateTime.Now, item.NextExecutTime) > 600) {
                        madeJobParm(item);
                    }
                }
            }
            //开始任务刷新 十分钟刷新一次
            Task.Run(() => {
                while (true) {
                    // The loop sleeps before its first pass, so the first refresh comes ten
                    // minutes after RunConfig, and it never ends.
                    System.Threading.Thread.Sleep(600 * 1000);

                    // Skips only jobs that wait on the wheel (entry true). A job whose entry is false,
                    // such as a daily job parked one hour ahead, is picked up again by this loop.
                    jobs = CyreraBusData.GetJobs()?.Where(x => !QueueJob.TryGetValue(x.JobCode, out bool queued) || !queued).ToArray();
                    if (jobs != null && jobs.Any()) {
                            foreach (var item in jobs) {
                            if (DateTimeHelper.SecondsSubtract(DateTime.Now, item.NextExecutTime) > 600) {
                                madeJobParm(item);
                            }
                        }
                    }
                }
            });

        }


        /// <summary>
        /// 开启轮詢
        /// </summary>
        public void RunJob() {
            // Samples the wheel once per second. A second skipped by sleep drift is published on
            // the next tick, before clearQueue wipes the previous 59 slots.
            Thread checkThread = new Thread(() => {
                // Starting from the current slot means the first iteration finds no skipped
                // seconds.
                uint lastTime = time2Scale(DateTime.Now);
                while (true) {
                    try {
                        //计算当前时分秒对应还有多少秒
                        uint time = time2Scale(DateTime.Now);
                        // Slot distance since the previous iteration, wrapping at midnight. With
                        // lastTime 100 and time 102, gap is 2 and slot 101 is published below.
                        // With lastTime 86399 and time 0, gap is 1 and there is nothing to replay.
                        // A gap above 60 replays nothing, and a gap of 0 just rechecks the current
                        // slot.
                        uint gap = (time + maxScaleTime - lastTime) % maxScaleTime;
                        for (uint i = 1; i < gap && gap <= 60; i++) {
                            uint skipped = (lastTime + i) % maxScaleTime;
                            // Skipped slots are published synchronously on the poller thread,
                            // unlike the current slot.
                            if (!JobScaleQueue[skipped].IsEmpty)
                                publishTask(skipped);
                        }
                        lastTime = time;
                        if (JobScaleQueue.ContainsKey(time)) {
                            if (JobScaleQueue[time].IsEmpty) {
                                // continue still runs the finally block, so an empty slot also
                                // waits one second.
                                continue;
                            }
                            // publishTask runs as a separate task while clearQueue replaces the
                            // earlier slots. The current slot itself is emptied only by
                            // publishTask's dequeues.
                            Task.Factory.StartNew(publishTask, time);
                            clearQueue(time);
                        }
                    } finally {
                        System.Threading.Thread.Sleep(1000);
                    }
                    
                }
            });
            // A background thread does not keep the process alive on its own.
            checkThread.IsBackground = true;
            checkThread.Start();
        }

        /// <summary>
        /// 清理之前的任务
        /// </summary>
        /// <param name="scaleTime"></param>
        /// <param name="num"></param>
        private void clearQueue(uint scaleTime,uint num=59) { 
            // Each earlier slot is replaced by a fresh queue, and whatever it held is discarded.
            // For scaleTime 100 and num 59, that is slots 99 down to 41.
            for (uint i = 1; i <= num; i++) {
                var preTime = maxScaleTime - i;
                if (scaleTime >= i)
                    preTime = scaleTime - i;
                if (!JobScaleQueue[preTime].IsEmpty) {
                    Console.WriteLine("清理了刻度" + preTime + "的任务");                    
                }
                JobScaleQueue[preTime] = new ConcurrentQueue<TimingExample>();
            }
        }


        /// <summary>
        /// 发布任务
        /// </summary>
        /// <param name="scaleTimeParam">时间刻度</param>
        private void publishTask(object scaleTimeParam) {
            var scaleTime = (uint)scaleTimeParam;
            // Keyed by JobCode, so a job enqueued more than once in this slot runs once, and the
            // first entry dequeued is kept.
            Dictionary<string, TimingExample> _mapJob = new Dictionary<string, TimingExample>();
            while (true) {
                if (JobScaleQueue[scaleTime].IsEmpty)
                    break;
                TimingExample curJobModel;               
                // A failed dequeue or a null entry ends the drain.
                if (!JobScaleQueue[scaleTime].TryDequeue(out curJobModel) || curJobModel == null) {
                    break;
                }

                if (!_mapJob.ContainsKey(curJobModel.JobCode))
                    _mapJob.Add(curJobModel.JobCode, curJobModel);
                else
                    if (_mapJob[curJobModel.JobCode] == null)
                    _mapJob[curJobModel.JobCode] = curJobModel;
                //队列数据可能会有重复数据，由于是异步执行，执行中间会计算下次执行时间放到时间轮上，有可能执行还没结束重复pull了。
            }
            // Runs the jobs off the poller's task, so a long Execute never holds up the dequeue.
            // An actuator's exception is written out, and the batch goes on and requeues its jobs.
            Task.Run(() => {
                foreach (var curJobCode in _mapJob.Keys) {
                    var curJobItem = _mapJob[curJobCode];
                    if (curJobItem == null) {
                        continue;
                    }
                    List<CyreraJobInfo> workJobs = new List<CyreraJobInfo>();
                    //如果是父任主组，同时把子任务也执行了
                    if (string.IsNullOrEmpty(curJobItem.GroupCode)) {
                        // Children are the enabled rows with an ExecuteParam whose GroupCode
                        // equals this job's code, taken in JobIndex order. They are added first,
                        // so they run before the job's own row.
                        var _childs = CyreraBusData.GetJobs(curJobItem.JobCode);
                        if (_childs != null&&_childs.Any())
                            workJobs.AddRange(_childs);
                    }
                    // The job's own row runs only if it is ungrouped, enabled and has an
                    // ExecuteParam. Without one, a parent only drives its children.
                    var _rootItem= CyreraBusData.GetJob(curJobItem.JobCode, false);
                    if (_rootItem!=null)
                        workJobs.Add(_rootItem);

                    //分解了所有任务
                    if (workJobs.Count<1) {
                        // With nothing to run, the job also skips the QueueJob reset and requeue
                        // below.
                        continue;
                    }
                    //执行任务
                    foreach (var curItem in workJobs) {
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "正在执行 " + curItem.JobCode);
                        IBusActuator actuator = null;
                        // Executors are resolved by registration name for each item. A ClientType
                        // outside the three cases leaves actuator null, and the item is skipped.
                        switch (curItem.ClientType) {
                            case CyreraClientType.Job:
                                 actuator = AutoFacManager.Resolve<IBusActuator>("JobActuator");                                
                                break;
                            case CyreraClientType.Sql:
                                actuator = AutoFacManager.Resolve<IBusActuator>("SqlActuator");
                                break;
                            case CyreraClientType.Http:
                                actuator = AutoFacManager.Resolve<IBusActuator>("HttpActuator");
                                break;
                        }
                        if (actuator == null)
                            continue;

                        try {
                            // Execute's short result is not used.
                            actuator.Execute(curItem);
                        } catch (Exception ex) {
                            Console.WriteLine(curItem.JobCode + "执行异常:" + ex.Message);
                        }
                    }

                    //把当前任务重新放入时间轮
                    QueueJob[curJobCode]=false;
                    madeJobParm(curJobCode);

                }
            });
        }

        /// <summary>
        /// 不管在队列中与否，强制覆盖下次执行时间
        /// </summary>
        /// <param name="jobCode"></param>
        private void madeJobParm(string jobCode) {
            // Reloads the root row by code, so a job disabled or stripped of its schedule since it
            // was queued is not requeued.
            var job =CyreraBusData.GetJob(jobCode, true);
            if (job == null)
                return;
            madeJobParm(job);
        }

        /// <summary>
        /// 根据不同种类任务，计算出下次的执行时间，放入轮詢
        /// </summary>
        /// <param name="job"></param>
        private void madeJobParm(CyreraJobInfo job) {
            // Only ungrouped rows are scheduled. Grouped rows run through their parent.
            if (!string.IsNullOrWhiteSpace(job.GroupCode))
                return;
            
            var nextDate = DateTime.Now;
            // A job whose stored NextExecutTime is more than a second ahead is left alone, so a
            // job parked an hour ahead is not requeued until that time has passed.
            if (DateTimeHelper.SecondsSubtract(job.NextExecutTime, nextDate) > 1) {
                Console.WriteLine(job.JobCode+"@NextExecutTime比现在晚，不能计算下次执行时间");
                return;
            }

            // A job with both a cron string and an interval uses only the cron.
            if (!string.IsNullOrWhiteSpace(job.CronStr)) {
                using (var expression = new CronExpression(job.CronStr)) {
                    nextDate = expression.GetNextDateTime(nextDate.AddSeconds(1));
                }
            }
            else if (job.IntervalSeconds > 0) {
                // Example: IntervalSeconds 30 at 10:00:00 gives 10:00:30, which is slot 36030. A
                // job with neither a cron nor a positive interval keeps nextDate at the earlier
                // Now, and the check below rejects it.
                nextDate = nextDate.AddSeconds(job.IntervalSeconds);
            }
            //如果计算出来时间不晚于现在时间，则不放入时间轮
            if (DateTime.Compare(nextDate, DateTime.Now) <= 0) {
                Console.WriteLine("计算下次执行时间异常 next:{0}  ,@{1}", nextDate.ToString("HH:mm:ss"), DateTime.Now.ToString("HH:mm:ss"));
                return;
            } else if ((nextDate - DateTime.Now).TotalHours > 22) {//如果比当前时间晚22小时以上，暂定1小时后再计算
                Console.WriteLine("计算下次执行时间太久了，抛弃 next:{0}  ,@{1}", nextDate.ToString("HH:mm:ss"), DateTime.Now.ToString("HH:mm:ss"));
                nextDate = DateTime.Now.AddHours(1);
                CyreraBusData.UpdateTimeState(job.JobCode, job.GroupCode, nextDate,null, null);
                return;
            }

            //扔进时间表
            JobScaleQueue[time2Scale(nextDate)].Enqueue(
                new TimingExample()
                {
                    JobCode = job.JobCode,
                    GroupCode = job.GroupCode,
                    CreateTime = DateTime.Now,
                    ExpectExecutTime = nextDate,
                    ParentInfo = ""
                }
                );
            // Marks the job as on the wheel, which the refresh loop in RunConfig uses to skip it.
            if (!QueueJob.ContainsKey(job.JobCode))
                QueueJob.TryAdd(job.JobCode, true);
            else
                QueueJob[job.JobCode] = true;
            
            // The job's GroupCode is blank here, so UpdateTimeState takes its job branch and
            // stores the new time on every row with this JobCode.
            CyreraBusData.UpdateTimeState(job.JobCode, job.GroupCode, nextDate, null, null);

        }

        /// <summary>
        /// 时间转换时间刻度(以0点开始)
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private uint time2Scale(DateTime dt) {
            // Gives seconds since midnight, from 0 to 86399. For example, 01:02:03 becomes 3600 +
            // 120 + 3 = 3723.
            return (uint)dt.Hour * 60 * 60 + (uint)dt.Minute * 60 + (uint)dt.Second;
        }

    }


    /// <summary>
    /// 任务执行实体
    /// </summary>
    public class TimingExample
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public string JobCode { get; set; }
        /// <summary>
        /// 任务组名
        /// </summary>
        public string GroupCode { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 期望执行时间
        /// </summary>
        public DateTime ExpectExecutTime { get; set; }

        /// <summary>
        /// 父子信息 ，{"JobCode":"PushShopOrder"} 当时添加时的父级任务信息
        /// </summary>
        public string ParentInfo { get; set; }
    }
}
