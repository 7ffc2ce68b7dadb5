/*
 * Hands out increasing long IDs made from the milliseconds since 2020 shifted left 12 bits. A call
 * in the same millisecond, or after the clock goes back, gets the previous ID plus one.
 */
using System;

namespace Cyrera.Core
{
    /// <summary>
    /// 生成随时间递增的唯一ID：毫秒时间戳左移12位加序号
    /// </summary>
    public class IDGenerator
    {
        private static readonly DateTime _epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object _lock = new object();
        private static long _lastId;

        public static long NextId()
        {
            lock (_lock)
            {
                long id = (long)(DateTime.UtcNow - _epoch).TotalMilliseconds << 12;
                _lastId = id > _lastId ? id : _lastId + 1;
                return _lastId;
            }
        }
    }
}
