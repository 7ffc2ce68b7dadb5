using System;

namespace Cyrera.Core
{
    public class DateTimeHelper
    {
        /// <summary>
        /// SQL Server datetime 的最小日期，不大于它的日期视为未设置
        /// </summary>
        public static readonly DateTime MinDate = new DateTime(1753, 1, 1);

        /// <summary>
        /// a - b 的秒数
        /// </summary>
        public static double SecondsSubtract(DateTime a, DateTime b)
        {
            return (a - b).TotalSeconds;
        }
    }
}
