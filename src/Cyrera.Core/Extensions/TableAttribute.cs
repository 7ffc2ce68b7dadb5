/*
 * Attributes that DapperExtensions reads to find an entity's table name and the key column used by
 * GetByID, Update and Delete.
 */
using System;

namespace Cyrera.Core.Extensions
{
    /// <summary>
    /// 实体对应的表名
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }
        public string Name { get; }
    }

    /// <summary>
    /// 主键列
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }
}
