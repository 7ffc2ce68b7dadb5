/*
 * Evaluates seven-field cron expressions that include seconds and an optional year. Cronos
 * evaluates the first six fields in local time, and the year field is checked here. When an
 * occurrence falls in a year that does not match, GetNextDateTime restarts the search at January 1
 * of the following year, trying at most 1000 times before giving DateTime.MinValue.
 */
using System;
using System.Linq;

namespace Cyrera.Core.CronExpressions
{
    /// <summary>
    /// 七段cron：秒 分 时 日 月 周 [年]，支持 * ? 数字 范围 列表 起始/步长。
    /// 前六段交给 Cronos 计算，年段在这里筛选。
    /// </summary>
    public class CronExpression : IDisposable
    {
        private readonly Cronos.CronExpression _expression;
        private readonly string _year;

        public CronExpression(string cron)
        {
            var fields = cron.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 6 || fields.Length > 7)
                throw new FormatException("cron表达式应为6或7段: " + cron);
            _year = fields.Length == 7 ? fields[6] : "*";
            _expression = Cronos.CronExpression.Parse(string.Join(" ", fields.Take(6)), Cronos.CronFormat.IncludeSeconds);
        }

        /// <summary>
        /// 不早于 time 的下一个执行时间（本地时间），没有则返回 DateTime.MinValue
        /// </summary>
        public DateTime GetNextDateTime(DateTime time)
        {
            var from = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            for (int i = 0; i < 1000; i++)
            {
                // The start is passed in UTC, and the true argument lets an occurrence equal to
                // time itself count.
                var next = _expression.GetNextOccurrence(from, TimeZoneInfo.Local, true);
                if (next == null)
                    break;
                var local = next.Value.ToLocalTime();
                if (yearMatch(local.Year))
                    return local;
                // Example: with year field 2030 and a match found in 2025, the search jumps to
                // 2026-01-01, then to 2027, and so on until 2030.
                from = new DateTime(local.Year + 1, 1, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
            }
            return DateTime.MinValue;
        }

        private bool yearMatch(int year)
        {
            if (_year == "*" || _year == "?")
                return true;
            foreach (var part in _year.Split(','))
            {
                var stepParts = part.Split('/');
                var range = stepParts[0].Split('-');
                int start = range[0] == "*" ? 1970 : int.Parse(range[0]);
                int end = range.Length > 1 ? int.Parse(range[1]) : (stepParts.Length > 1 ? 2099 : start);
                int step = stepParts.Length > 1 ? int.Parse(stepParts[1]) : 1;
                if (year >= start && year <= end && (year - start) % step == 0)
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
